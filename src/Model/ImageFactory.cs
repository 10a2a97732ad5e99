/*
 * Builds tblImage records, with nested study and patient, from DICOM files: singly, lazily for a
 * folder, or in parallel for a folder.
 */
using Dicom;
using Dicom.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Fendavia.Model
{
    public class ImageFactory
    {
        /// <summary>
        /// Passed to DicomFile.Open as the fallback character set for text values.
        /// </summary>
        private static System.Text.Encoding encoding = DicomEncoding.GetEncoding("ISO_IR 101");

        public static tblImage CreateImage(FileInfo fi)
        {
            // Sleeps half a second, then refreshes the cached FileInfo so Exists reflects the file
            // now. Each call therefore costs at least 500 ms.
            Thread.Sleep(500);
            fi.Refresh();
            if (!fi.Exists)
            {
                Logger.Debug(fi.FullName);
                return null;
            }
            if (!DicomFile.HasValidHeader(fi.FullName))
            {
                Logger.Debug("No valid Header");
                return null;
            }

            var dataset = DicomFile.Open(fi.FullName, encoding).Dataset;

            var patname = new DicomPersonName(DicomTag.PatientName, dataset.GetSingleValueOrDefault(DicomTag.PatientName, ""));
            // Missing tags become empty strings. Empty dates go through ResolveDate and end up as
            // DateTime.MinValue.
            return new tblImage()
            {
                SOPInstanceUID = dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, ""),
                Location = fi.FullName,
                Study = new tblStudy()
                {
                    Patient = new tblPatient()
                    {
                        Birthdate = dataset.GetSingleValueOrDefault(DicomTag.PatientBirthDate, "").ResolveDate(Config.DateFormat),
                        Firstname = patname.First,
                        Lastname = patname.Last,
                        PatID = dataset.GetSingleValueOrDefault(DicomTag.PatientID, "")
                    },
                    StudyInstanceUID = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, ""),
                    StudyDate = dataset.GetSingleValueOrDefault(DicomTag.StudyDate, "").ResolveDate(Config.DateFormat)
                }
            };
        }
        /// <summary>
        /// Yields null for files that are gone or lack a valid header, so callers must skip nulls.
        /// </summary>
        public static IEnumerable<tblImage> CreateImages(string folder, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            if (!Directory.Exists(folder)) yield break;

            var dirInfo = new DirectoryInfo(folder);
            foreach (var file in dirInfo.GetFiles("*.*", searchOption))
            {
                yield return CreateImage(file);
            }
        }
        public static List<tblImage> CreateImagesParallel(string folder, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            var bag = new ConcurrentBag<tblImage>();
            // A missing folder gives an empty list.
            if (!Directory.Exists(folder)) return bag.ToList();

            var dirInfo = new DirectoryInfo(folder);
            // Files are processed concurrently, so their 500 ms sleeps overlap; the bag collects
            // results in no fixed order.
            Parallel.ForEach(dirInfo.GetFiles("*.*", searchOption), (file) =>
            {
                bag.Add(CreateImage(file));
            });
            // Nulls are removed, and sorting by SOP Instance UID gives a repeatable order.
            return bag.Where(x => x != null).OrderBy(x => x.SOPInstanceUID).ToList();
        }
    }
}
