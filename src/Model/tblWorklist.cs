/*
 * Serializable worklist entry for one scheduled procedure, linked to its study and patient; every
 * property is virtual.
 */
using System;

namespace Fendavia.Model
{
    [Serializable]
    public class tblWorklist
    {
        public virtual string RequestedProcedureID { get; set; }

        public virtual string RequestedProcedureDescr { get; set; }

        public virtual string ScheduledProcedureStepID { get; set; }

        public virtual string ScheduledProcedureStepDescr { get; set; }

        /// <summary>
        /// Common writes this value as separate GDT date and time fields and rebuilds it from both.
        /// </summary>
        public virtual DateTime AppDateTime { get; set; }

        public virtual string Modality { get; set; }

        public virtual string BodyPart { get; set; }

        public virtual tblStudy Study { get; set; }

        public virtual tblPatient Patient { get; set; }
    }
}
