/*
 * Serializable study record that links back to its patient; every property is virtual, with a
 * plain getter and setter.
 */
using System;

namespace Fendavia.Model
{
    [Serializable]
    public class tblStudy
    {
        public virtual string AccessionNumber { get; set; }

        public virtual string Anamnesis { get; set; }

        public virtual tblPatient Patient { get; set; }

        public virtual string StudyInstanceUID { get; set; }

        public virtual DateTime StudyDate { get; set; }
    }
}
