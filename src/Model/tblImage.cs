/*
 * Serializable image record with the file location, SOP Instance UID, owning study and a status
 * flag.
 */
using System;

namespace Fendavia.Model
{
    [Serializable]
    public class tblImage
    {
        public virtual int ID { get; set; }

        public virtual string SOPInstanceUID { get; set; }

        public virtual string Location { get; set; }

        public virtual tblStudy Study { get; set; }

        /// <summary>
        /// CommonDicom.SendImages sets this to 1 after a successful store.
        /// </summary>
        public virtual int Status { get; set; }
    }
}
