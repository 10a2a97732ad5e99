/*
 * Small extension helpers. They load the DICOM dataset behind an image record, convert worklist
 * entries to and from GDT through Common, and parse date strings with fallbacks.
 */
using Dicom;
using Dicom.Network;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Fendavia
{
    static class Extensions
    {
        /// <summary>
        /// Returns null when the file is missing or has no valid DICOM header. It opens the file on
        /// every call.
        /// </summary>
        public static DicomDataset GetDataset(this Model.tblImage image)
        {
            if (File.Exists(image.Location))
            {
                if (DicomFile.HasValidHeader(image.Location))
                    return DicomFile.Open(image.Location).Dataset;
            }
            return null;
        }
        public static string ToGDT(this Model.tblWorklist wkl)
        {
            return Common.Worklist2GDT(wkl);
        }

        public static Model.tblWorklist FromGDTFile(this string gdt)
        {
            return Common.Gdt2Worklist(gdt);
        }
        /// <summary>
        /// Tries the exact format with invariant culture first, then a general parse in the current
        /// culture. If both fail, the result is DateTime.MinValue. For example, "19800215" with
        /// "yyyyMMdd" gives 15 February 1980, and "" gives MinValue.
        /// </summary>
        public static DateTime ResolveDate(this string s, string format)
        {
            if (DateTime.TryParseExact(s, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime)) return dateTime;

            DateTime.TryParse(s, out dateTime);
            return dateTime;
        }
        public static void AppendLineEx(this StringBuilder sb, string line)
        {
            // Null or empty lines are dropped, so no blank lines are added.
            if (string.IsNullOrEmpty(line))
                return;
            sb.AppendLine(line);
        }
        /// <summary>
        /// With null formats, it uses the current culture's patterns but still parses with
        /// invariant culture. Unlike ResolveDate, the final fallback Convert.ToDateTime throws on
        /// text it cannot parse.
        /// </summary>
        public static DateTime ToDate(this string dateTimeStr, string[] dateFmt)
        {
           if(dateFmt == null)
            {
                var dfi = Thread.CurrentThread.CurrentCulture.DateTimeFormat;
                dateFmt = dfi.GetAllDateTimePatterns();
            }
            if (DateTime.TryParseExact(dateTimeStr, dateFmt, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dateValue))
                return dateValue;
            return Convert.ToDateTime(dateTimeStr);
        }
    }
}
