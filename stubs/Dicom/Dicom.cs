// Stand-in for fo-dicom 4 (namespace Dicom), which no registry serves: own code after PS3.5, with only
// the members that Fendavia calls.
using Dicom.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Dicom
{
    public sealed class DicomTag
    {
        internal static readonly HashSet<uint> Sequences = new HashSet<uint>();
        internal readonly uint Tag;

        internal DicomTag(uint tag, bool sequence = false)
        {
            Tag = tag;
            if (sequence)
                Sequences.Add(tag);
        }

        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x00080018), StudyDate = new DicomTag(0x00080020),
            AccessionNumber = new DicomTag(0x00080050), Modality = new DicomTag(0x00080060), StudyDescription = new DicomTag(0x00081030),
            PatientName = new DicomTag(0x00100010), PatientID = new DicomTag(0x00100020), PatientBirthDate = new DicomTag(0x00100030),
            PatientSex = new DicomTag(0x00100040), OtherPatientIDsSequence = new DicomTag(0x00101002, true),
            BodyPartExamined = new DicomTag(0x00180015), StudyInstanceUID = new DicomTag(0x0020000D),
            RequestedProcedureDescription = new DicomTag(0x00321060),
            ScheduledProcedureStepStartDate = new DicomTag(0x00400002), ScheduledProcedureStepStartTime = new DicomTag(0x00400003),
            ScheduledProcedureStepDescription = new DicomTag(0x00400007), ScheduledProcedureStepID = new DicomTag(0x00400009),
            ScheduledProcedureStepSequence = new DicomTag(0x00400100, true), RequestedProcedureID = new DicomTag(0x00401001);

        internal static readonly DicomTag ScheduledStationAETitle = new DicomTag(0x00400001), ScheduledStationName = new DicomTag(0x00400010);

        public override string ToString()
        {
            return string.Format("({0:X4},{1:X4})", Tag >> 16, Tag & 0xFFFF);
        }
    }

    public class DicomDataset
    {
        internal readonly SortedDictionary<uint, object> Items = new SortedDictionary<uint, object>();
        internal Encoding Encoding = Encoding.Latin1;
        internal byte[] Raw;
        internal DicomTransferSyntax Syntax;

        internal DicomDataset Add(DicomTag tag, object value)
        {
            return Add(tag.Tag, value);
        }

        internal DicomDataset Add(uint tag, object value)
        {
            if (value is ushort u)
                value = BitConverter.GetBytes(u);
            else if (value is string || value == null)
            {
                var b = Encoding.GetBytes((string)value ?? "");
                value = b.Length % 2 == 0 ? b : [.. b, (byte)' '];
            }
            Items[tag] = value;
            return this;
        }

        internal ushort Number(uint tag)
        {
            return BitConverter.ToUInt16((byte[])Items[tag]);
        }

        internal string Text(uint tag)
        {
            return Items.TryGetValue(tag, out var v) && v is byte[] b ? Encoding.GetString(b).Trim(' ', '\0') : null;
        }

        public string GetString(DicomTag tag)
        {
            return Text(tag.Tag) ?? throw new KeyNotFoundException("No element " + tag);
        }

        public T GetSingleValue<T>(DicomTag tag)
        {
            if (string.IsNullOrEmpty(Text(tag.Tag)))
                throw new KeyNotFoundException("No value in " + tag);
            return GetSingleValueOrDefault<T>(tag, default);
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
        {
            var s = Text(tag.Tag)?.Split('\\')[0];
            if (string.IsNullOrEmpty(s))
                return defaultValue;
            // Converts only to DateTime or string. Any other T throws InvalidCastException in this
            // stub, whereas fo-dicom also converts to numeric and other value types.
            return (T)(typeof(T) == typeof(DateTime) ? ToDateTime(s, "") : (object)s);
        }

        public DateTime GetDateTime(DicomTag date, DicomTag time)
        {
            return ToDateTime(GetString(date), Text(time.Tag) ?? "");
        }

        public DicomSequence GetSequence(DicomTag tag)
        {
            return Items.TryGetValue(tag.Tag, out var v) ? v as DicomSequence : null;
        }

        public bool TryGetSequence(DicomTag tag, out DicomSequence sequence)
        {
            return (sequence = GetSequence(tag)) != null;
        }

        private static DateTime ToDateTime(string date, string time)
        {
            time = time.Replace(":", "").Split('.')[0].PadRight(6, '0');
            return DateTime.ParseExact(date.Replace(".", "").Substring(0, 8) + time.Substring(0, 6), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }

    public class DicomSequence : IEnumerable<DicomDataset>
    {
        public List<DicomDataset> Items { get; } = new List<DicomDataset>();

        internal DicomSequence(params DicomDataset[] items)
        {
            Items.AddRange(items);
        }

        public IEnumerator<DicomDataset> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DicomPersonName
    {
        public string Last { get; }

        public string First { get; }

        public DicomPersonName(DicomTag tag, string value)
        {
            var parts = (value ?? "").Split('=')[0].Split('^');
            Last = parts[0];
            First = parts.Length > 1 ? parts[1] : "";
        }
    }

    public class DicomDateRange
    {
        internal readonly string Value;

        public DicomDateRange(DateTime start, DateTime end)
        {
            Value = start.ToString("yyyyMMdd") + "-" + end.ToString("yyyyMMdd");
        }
    }

    public enum DicomStorageCategory
    {
        None,
        Image
    }

    public sealed record DicomUID
    {
        public string UID { get; }

        internal DicomUID(string uid)
        {
            UID = uid;
        }

        public static readonly DicomUID Verification = new DicomUID("1.2.840.10008.1.1");

        public DicomStorageCategory StorageCategory
        {
            // Every UID under this storage prefix counts as Image here, including structured
            // reports and presentation states, which fo-dicom places in separate storage
            // categories.
            get { return UID.StartsWith("1.2.840.10008.5.1.4.1.1.") ? DicomStorageCategory.Image : DicomStorageCategory.None; }
        }
    }

    public sealed record DicomTransferSyntax
    {
        internal readonly string UID;

        internal DicomTransferSyntax(string uid)
        {
            UID = uid;
        }

        internal bool IsImplicit
        {
            get { return UID == ImplicitVRLittleEndian.UID; }
        }

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2"),
            ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1"), ExplicitVRBigEndian = new DicomTransferSyntax("1.2.840.10008.1.2.2"),
            JPEGProcess1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.50"), JPEGProcess2_4 = new DicomTransferSyntax("1.2.840.10008.1.2.4.51"),
            JPEGProcess14 = new DicomTransferSyntax("1.2.840.10008.1.2.4.57"), JPEGProcess14SV1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.70"),
            JPEGLSLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.80"), JPEGLSNearLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.81"),
            JPEG2000Lossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.90"), JPEG2000Lossy = new DicomTransferSyntax("1.2.840.10008.1.2.4.91"),
            RLELossless = new DicomTransferSyntax("1.2.840.10008.1.2.5");
    }

    public static class DicomEncoding
    {
        private static readonly Dictionary<string, int> Parts = new Dictionary<string, int>
        {
            ["100"] = 1, ["101"] = 2, ["109"] = 3, ["110"] = 4, ["144"] = 5, ["127"] = 6, ["126"] = 7, ["138"] = 8, ["148"] = 9
        };

        public static Encoding GetEncoding(string charset)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var term = charset.Trim().Split('\\').Last();
            var ir = term.StartsWith("ISO_IR ") || term.StartsWith("ISO 2022 IR ") ? term.Split(' ').Last() : "";
            return ir == "192" ? Encoding.UTF8 : Parts.TryGetValue(ir, out var part) ? Encoding.GetEncoding("iso-8859-" + part) : Encoding.ASCII;
        }
    }

    public class DicomFile
    {
        public DicomDataset Dataset { get; }

        internal readonly string SOPClass, SOPInstance;

        internal DicomFile(string sopClass, string sopInstance, DicomDataset dataset)
        {
            SOPClass = sopClass;
            SOPInstance = sopInstance;
            Dataset = dataset;
        }

        public static bool HasValidHeader(string path)
        {
            var b = new byte[132];
            using (var f = File.OpenRead(path))
                return f.ReadAtLeast(b, 132, false) == 132 && Encoding.ASCII.GetString(b, 128, 4) == "DICM";
        }

        public static DicomFile Open(string path)
        {
            return Open(path, Encoding.Latin1);
        }

        public static DicomFile Open(string path, Encoding fallbackEncoding)
        {
            var b = File.ReadAllBytes(path);
            int pos = 132, end = 144 + BitConverter.ToInt32(b, 140);
            var meta = DicomIO.Read(b, ref pos, end, false, Encoding.ASCII);
            var syntax = new DicomTransferSyntax(meta.Text(0x00020010));
            return new DicomFile(meta.Text(0x00020002), meta.Text(0x00020003), DicomIO.Parse(b[end..], syntax, fallbackEncoding));
        }

        /// <summary>
        /// Writes the dataset bytes captured when the file was opened, so elements changed
        /// afterwards are not saved, and a dataset without such bytes throws ArgumentNullException.
        /// fo-dicom instead serializes the dataset's current elements.
        /// </summary>
        public void Save(string path)
        {
            var meta = new MemoryStream();
            var w = new BinaryWriter(meta);
            DicomIO.WriteExplicit(w, 0x00020001, "OB", new byte[] { 0, 1 });
            DicomIO.WriteExplicit(w, 0x00020002, "UI", DicomIO.Uid(SOPClass));
            DicomIO.WriteExplicit(w, 0x00020003, "UI", DicomIO.Uid(SOPInstance));
            DicomIO.WriteExplicit(w, 0x00020010, "UI", DicomIO.Uid(Dataset.Syntax.UID));
            DicomIO.WriteExplicit(w, 0x00020012, "UI", DicomIO.Uid(DicomIO.ImplementationUID));
            using (var f = new BinaryWriter(File.Create(path)))
            {
                f.Write(new byte[128]);
                f.Write(Encoding.ASCII.GetBytes("DICM"));
                DicomIO.WriteExplicit(f, 0x00020000, "UL", BitConverter.GetBytes((uint)meta.Length));
                f.Write(meta.ToArray());
                f.Write(Dataset.Raw);
            }
        }
    }
}

namespace Dicom.Log
{
    /// <summary>
    /// Empty in this stub; fo-dicom's Logger is an abstract class with logging methods.
    /// </summary>
    public class Logger
    {
    }
}
