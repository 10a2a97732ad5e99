/*
 * Lazily turns every file in a folder into a worklist entry by GDT parsing, one entry per file,
 * with no extension filter. A missing folder yields nothing, and each file is parsed only when the
 * caller advances.
 */
using Dicom;
using Dicom.IO;
using System.Collections.Generic;
using System.IO;

namespace Fendavia.Model
{
    class AppointmentFactory
    {
        public static IEnumerable<tblWorklist> CreateAppointments(string folder, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            if (!Directory.Exists(folder)) yield break;

            var dirInfo = new DirectoryInfo(folder);
            foreach (var file in dirInfo.GetFiles("*.*", searchOption))
            {
                yield return file.FullName.FromGDTFile();
            }
        }

     }
}
