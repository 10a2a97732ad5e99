/*
 * Converts worklist entries to and from GDT text, and provides two small file-system helpers.
 * Worklist2GDT turns each non-empty field into a line made of a three-digit byte length, a
 * four-digit field code and the value. It then puts the record type line and the total byte length
 * in front. Gdt2Worklist reads such lines back by character position into new patient and study
 * objects, and returns the result only for record type 6302.
 */
using Fendavia.Model;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Fendavia
{
    /// <summary>
    /// Static helpers shared across the program: the receiver's folder, busy files and the GDT 2.1
    /// form of worklist entries (record 6302, ISO-8859-1, CR LF).
    /// </summary>
    public class Common
    {
        private static readonly string[] GdtDate = { "ddMMyyyy" };
        private static readonly string[] GdtTime = { "HHmmss" };

        public static string DCMFolder
        {
            get
            {
                // The folder is created on every read, so callers can write into the returned path
                // at once. CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Config.DCMFolder);
                return Config.DCMFolder;
            }
        }

        /// <summary>
        /// Tries an exclusive read open. Any IOException counts as in use, and that includes a
        /// missing file, because FileNotFoundException derives from IOException. Other exceptions,
        /// such as access denied, are not caught.
        /// </summary>
        public static bool IsFileInUse(string path)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        public static string Worklist2GDT(tblWorklist wl)
        {
            var p = wl.Patient;
            // Sex M becomes 1 and F becomes 2. Any other value gives an empty string, and GdtLine
            // reduces an empty or null value to an empty string, so that field yields no field
            // text. Unset dates give no field text for the same reason.
            var fields = new[]
            {
                ("9218", "02.10"), ("3000", p.PatID), ("3101", p.Lastname), ("3102", p.Firstname), ("3103", Format(p.Birthdate, GdtDate[0])),
                ("3110", p.Sex == "M" ? "1" : p.Sex == "F" ? "2" : ""), ("8310", wl.Study.AccessionNumber), ("8402", wl.Modality),
                ("6200", Format(wl.AppDateTime, GdtDate[0])), ("6201", Format(wl.AppDateTime, GdtTime[0])),
                ("8410", wl.RequestedProcedureID), ("8411", wl.RequestedProcedureDescr), ("6227", wl.Study.Anamnesis)
            };
            var sb = new StringBuilder();
            foreach (var (field, value) in fields)
                sb.AppendLineEx(GdtLine(field, value));
            // Turns every platform newline into CR LF, so the byte count taken next matches the
            // text returned.
            var body = sb.ToString().Replace(Environment.NewLine, "\r\n");
            // The 8000 line takes 13 bytes and the 8100 line 14.
            var length = 27 + Encoding.Latin1.GetByteCount(body);
            return GdtLine("8000", "6302") + "\r\n" + GdtLine("8100", length.ToString("00000")) + "\r\n" + body;
        }

        /// <summary>
        /// Takes the field code from characters 3 to 6 and the value from character 7 on, and never
        /// checks the length prefix. If a line is shorter than 7 characters, or throws any other
        /// exception, it is logged at debug level and skipped. The result is null unless the last
        /// 8000 line read carries 6302.
        /// </summary>
        public static tblWorklist Gdt2Worklist(string path)
        {
            var wl = new tblWorklist() { Patient = new tblPatient(), Study = new tblStudy() };
            var record = "";
            foreach (var line in File.ReadAllLines(path, Encoding.Latin1))
            {
                try
                {
                    var value = line.Substring(7);
                    switch (line.Substring(3, 4))
                    {
                        case "8000": record = value; break;
                        case "3000": wl.Patient.PatID = value; break;
                        case "3101": wl.Patient.Lastname = value; break;
                        case "3102": wl.Patient.Firstname = value; break;
                        case "3103": wl.Patient.Birthdate = value.ToDate(GdtDate); break;
                        case "3110": wl.Patient.Sex = value == "1" ? "M" : value == "2" ? "F" : "O"; break;
                        case "8310": wl.Study.AccessionNumber = value; break;
                        case "8402": wl.Modality = value; break;
                        // Date and time may arrive in either order. 6200 keeps the time of day
                        // already held and 6201 keeps the date, so both lines combine into one
                        // value.
                        case "6200": wl.AppDateTime = value.ToDate(GdtDate) + wl.AppDateTime.TimeOfDay; break;
                        case "6201": wl.AppDateTime = wl.AppDateTime.Date + value.ToDate(GdtTime).TimeOfDay; break;
                        case "8410": wl.RequestedProcedureID = value; break;
                        case "8411": wl.RequestedProcedureDescr = value; break;
                        case "6227": wl.Study.Anamnesis = value; break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug(path + ": " + e.Message);
                }
            }
            return record == "6302" ? wl : null;
        }

        private static string Format(DateTime date, string format)
        {
            // DateTime.MinValue stands for an unset date and yields an empty string, which GdtLine
            // then omits.
            return date == DateTime.MinValue ? "" : date.ToString(format, CultureInfo.InvariantCulture);
        }

        private static string GdtLine(string field, string value)
        {
            // The length counts the 3 prefix digits, the 4 code characters, the value's Latin-1
            // bytes and CR LF, which makes 9 plus the value. Example: field 3101 with a 5-byte
            // value gives 014, followed by 3101 and the value.
            return string.IsNullOrEmpty(value) ? "" : (9 + Encoding.Latin1.GetByteCount(value)).ToString("000") + field + value;
        }
    }
}
