/*
 * Flat serializable row that combines patient identity fields with an exam date-time and a study
 * instance UID.
 */
using Dicom;
using Fendavia.Model;
using System;

namespace Fendavia.ViewModel
{
    [Serializable]
    public class ListEntry
    {
        public virtual string PatID { get; set; }

        public virtual string Lastname { get; set; }

        public virtual string Firstname { get; set; }

        public virtual string OtherPatID { get; set; }

        public virtual DateTime Birthdate { get; set; }

        public virtual DateTime ExamdateTime { get; set; }

        public virtual string Sex { get; set; }

        public virtual string StudyInstanceUID { get; set; }
    }
}
