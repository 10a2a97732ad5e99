/*
 * Serializable patient record, filled from DICOM image datasets or worklist responses.
 */
using Dicom;
using System;

namespace Fendavia.Model
{
    [Serializable]
    public class tblPatient
    {
        public virtual int ID { get; set; }

        public virtual String Lastname { get; set; }

        public virtual String Firstname { get; set; }

        public virtual String PatID { get; set; }

        /// <summary>
        /// Filled from the first OtherPatientIDs item of a worklist response, or empty.
        /// </summary>
        public virtual String OtherPatID { get; set; }

        /// <summary>
        /// Holds DateTime.MinValue when the source had no usable date.
        /// </summary>
        public virtual DateTime Birthdate { get; set; }

        public virtual String Sex { get; set; }
    }
}
