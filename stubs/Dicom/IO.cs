// Stand-in for fo-dicom 4 (namespace Dicom.IO): the stand-in's own reading and writing of datasets in
// little endian, after PS3.5.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dicom.IO
{
    internal static class DicomIO
    {
        internal const string ImplementationUID = "2.25.302502651035472049914390316734069526311";
        private static readonly HashSet<string> LongVRs = new HashSet<string> { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "UC", "UN", "UR", "UT" };

        /// <summary>
        /// Decodes all values as little endian, including data in explicit VR big endian, which
        /// fo-dicom reads with byte swapping.
        /// </summary>
        internal static DicomDataset Read(byte[] b, ref int pos, int end, bool implicitVR, Encoding encoding)
        {
            var ds = new DicomDataset { Encoding = encoding };
            while (pos + 8 <= end)
            {
                var tag = (uint)BitConverter.ToUInt16(b, pos) << 16 | BitConverter.ToUInt16(b, pos + 2);
                var vr = implicitVR || tag >> 16 == 0xFFFE ? null : Encoding.ASCII.GetString(b, pos + 4, 2);
                uint len;
                if (vr == null)
                    len = BitConverter.ToUInt32(b, pos + 4);
                else if (LongVRs.Contains(vr))
                    len = BitConverter.ToUInt32(b, (pos += 4) + 4);
                else
                    len = BitConverter.ToUInt16(b, pos + 6);
                pos += 8;
                if (tag == 0xFFFEE00D)
                    break;
                if (vr == "SQ" || vr == null && (len == uint.MaxValue || DicomTag.Sequences.Contains(tag)))
                {
                    var seq = new DicomSequence();
                    var seqEnd = len == uint.MaxValue ? end : pos + (int)len;
                    while (pos + 8 <= seqEnd)
                    {
                        uint item = BitConverter.ToUInt32(b, pos), itemLen = BitConverter.ToUInt32(b, pos + 4);
                        pos += 8;
                        if (item == 0xE0DDFFFE)
                            break;
                        seq.Items.Add(Read(b, ref pos, itemLen == uint.MaxValue ? seqEnd : pos + (int)itemLen, implicitVR, ds.Encoding));
                    }
                    ds.Items[tag] = seq;
                }
                else if (len == uint.MaxValue)
                {
                    // Undefined-length elements that are not sequences, such as encapsulated pixel
                    // data, are skipped and not stored, whereas fo-dicom keeps them as fragment
                    // sequences.
                    while (BitConverter.ToUInt32(b, pos) != 0xE0DDFFFE)
                        pos += 8 + (int)BitConverter.ToUInt32(b, pos + 4);
                    pos += 8;
                }
                else
                {
                    ds.Items[tag] = b[pos..(pos += (int)len)];
                    if (tag == 0x00080005)
                        ds.Encoding = DicomEncoding.GetEncoding(ds.Text(tag));
                }
            }
            return ds;
        }

        internal static DicomDataset Parse(byte[] data, DicomTransferSyntax syntax, Encoding encoding)
        {
            int pos = 0;
            var ds = Read(data, ref pos, data.Length, syntax.IsImplicit, encoding);
            ds.Raw = data;
            ds.Syntax = syntax;
            return ds;
        }

        internal static byte[] Write(DicomDataset ds)
        {
            var m = new MemoryStream();
            Write(new BinaryWriter(m), ds);
            return m.ToArray();
        }

        private static void Write(BinaryWriter w, DicomDataset ds)
        {
            foreach (var e in ds.Items)
            {
                w.Write((ushort)(e.Key >> 16));
                w.Write((ushort)e.Key);
                if (e.Value is byte[] v)
                {
                    w.Write(v.Length);
                    w.Write(v);
                    continue;
                }
                w.Write(uint.MaxValue);
                foreach (var item in (DicomSequence)e.Value)
                {
                    w.Write(0xE000FFFE);
                    w.Write(uint.MaxValue);
                    Write(w, item);
                    w.Write(0xE00DFFFE);
                    w.Write(0);
                }
                w.Write(0xE0DDFFFE);
                w.Write(0);
            }
        }

        internal static void WriteExplicit(BinaryWriter w, uint tag, string vr, byte[] value)
        {
            w.Write((ushort)(tag >> 16));
            w.Write((ushort)tag);
            w.Write(Encoding.ASCII.GetBytes(vr));
            if (LongVRs.Contains(vr))
            {
                w.Write((ushort)0);
                w.Write(value.Length);
            }
            else
                w.Write((ushort)value.Length);
            w.Write(value);
        }

        internal static byte[] Uid(string uid)
        {
            return Encoding.ASCII.GetBytes(uid.Length % 2 == 0 ? uid : uid + "\0");
        }
    }
}
