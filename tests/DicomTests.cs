/*
 * Runs the program's DICOM code against dcmtk tools over loopback. The tests cover reading a
 * folder into image records, receiving stores by called AE title, sending with status, progress
 * and cleanup, and querying a worklist server by date. Each test uses fresh temporary folders and,
 * where a peer runs, a free port.
 */
using Fendavia.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Fendavia.Tests
{
    public class DicomTests
    {
        public DicomTests()
        {
            // Loads the static settings before each test, so that AE titles, ports and folders
            // have values.
            Config.GetConfig();
        }

        [Fact]
        public void ImageFactoryBuildsRecordsOfTheDicomFilesOnly()
        {
            var folder = Dcmtk.NewFolder();
            // b.dcm is written before a.dcm, so the order check below does not simply follow
            // creation order.
            Dcmtk.Dicom(Path.Combine(folder, "b.dcm"), Dcmtk.Image("1.2.3.9.2", "OT", "P2"));
            Dcmtk.Dicom(Path.Combine(folder, "a.dcm"), Dcmtk.Image("1.2.3.9.1", "OT", "P1"));
            File.WriteAllText(Path.Combine(folder, "note.txt"), "no DICOM");

            // The text file is in the same folder and must not produce a record.
            var images = ImageFactory.CreateImagesParallel(folder);

            Assert.Equal(new[] { "1.2.3.9.1", "1.2.3.9.2" }, images.Select(x => x.SOPInstanceUID));
            // images[1] is the record of b.dcm. The name "Last^First" splits at the caret, and the
            // DA value 19800315 becomes 1980-03-15.
            var p = images[1].Study.Patient;
            Assert.Equal(("P2", "Müller", "Erika", new DateTime(1980, 3, 15)), (p.PatID, p.Lastname, p.Firstname, p.Birthdate));
            Assert.Equal(("1.2.3.9", new DateTime(2026, 12, 1)), (images[1].Study.StudyInstanceUID, images[1].Study.StudyDate));
            Assert.Equal(Path.Combine(folder, "b.dcm"), images[1].Location);
        }

        [Fact]
        public void ReceiverStoresImagesSentToItsAETitleOnly()
        {
            var files = Dcmtk.NewFolder();
            // The receive folder is a new subfolder, so its parent can be checked afterwards for
            // files that got outside it.
            Config.DCMFolder = Path.Combine(Dcmtk.NewFolder(), "DCM");
            Config.StoreSCPPort = Dcmtk.FreePort();
            CommonDicom.StartStoreSCP();
            var image = Dcmtk.Dicom(Path.Combine(files, "a.dcm"), Dcmtk.Image("1.2.3.9.1", "OT", "P1"));
            var report = Dcmtk.Dicom(Path.Combine(files, "b.dcm"), Dcmtk.Image("1.2.3.9.2", "SR", "P1"));
            // If this SOP instance UID were used as a file name, it would point into the parent of
            // the receive folder.
            var escape = Dcmtk.Dicom(Path.Combine(files, "c.dcm"), Dcmtk.Image("../c", "OT", "P1"));
            // Host and port end in a space so file paths can be appended.
            var target = "127.0.0.1 " + Config.StoreSCPPort + " ";

            Assert.Equal(0, Dcmtk.Run("echoscu", "-aec CALRATRO " + target));
            // A store to any other called AE title must fail and must leave the receive folder
            // empty.
            Assert.NotEqual(0, Dcmtk.Run("storescu", "-aec OTHER " + target + image));
            Assert.Empty(Directory.GetFiles(Common.DCMFolder));
            Dcmtk.Run("storescu", "-aec CALRATRO " + target + image + " " + report + " " + escape);

            // The image is kept as <UID>.dcm and the report as <UID>.sr. The "../c" object is
            // found neither in the folder nor as a .dcm next to it.
            Assert.Equal(new[] { "1.2.3.9.1.dcm", "1.2.3.9.2.sr" }, Directory.GetFiles(Config.DCMFolder).Select(Path.GetFileName).OrderBy(x => x));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Config.DCMFolder), "*.dcm"));
            // The stored .sr file still parses as DICOM and keeps its patient.
            Assert.Equal("P1", ImageFactory.CreateImage(new FileInfo(Path.Combine(Config.DCMFolder, "1.2.3.9.2.sr"))).Study.Patient.PatID);
        }

        [Fact]
        public void SendImagesStoresMarksAndDeletesSkippingMissingAndBusyFiles()
        {
            var folder = Dcmtk.NewFolder();
            var archive = Dcmtk.NewFolder();
            Dcmtk.Dicom(Path.Combine(folder, "a.dcm"), Dcmtk.Image("1.2.3.9.1", "OT", "P1"));
            Dcmtk.Dicom(Path.Combine(folder, "b.dcm"), Dcmtk.Image("1.2.3.9.2", "SR", "P1"));
            // Below, this file is held open with read sharing only, so it can't be deleted while
            // SendImages runs.
            var busy = Dcmtk.Dicom(Path.Combine(folder, "c.dcm"), Dcmtk.Image("1.2.3.9.3", "OT", "P1"));
            var images = ImageFactory.CreateImagesParallel(folder);
            // This record points to a file that does not exist.
            images.Add(new tblImage() { SOPInstanceUID = "1.2.3.9.4", Location = Path.Combine(folder, "gone.dcm") });
            var port = Dcmtk.FreePort();
            var progress = new List<(int, string)>();

            using (var storescp = Dcmtk.Serve(port, "storescp", "-aet ARCHIVE -od " + archive))
            using (File.Open(busy, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Arguments are the called AE title, host, port, progress callback and calling AE
                // title.
                CommonDicom.SendImages(images, "ARCHIVE", "127.0.0.1", port, (p, m) => progress.Add((p, m)), "CALRATRO");
                storescp.Kill();
            }

            // storescp names each file by a class prefix plus the SOP instance UID. Only the two
            // free files arrived; the busy and missing ones were never sent.
            Assert.Equal(new[] { "SC.1.2.3.9.1", "SRc.1.2.3.9.2" }, Directory.GetFiles(archive).Select(Path.GetFileName).OrderBy(x => x));
            // In list order a, b, c, gone, status 1 marks the sent records and 0 marks the busy
            // and missing ones.
            Assert.Equal(new[] { 1, 1, 0, 0 }, images.Select(x => x.Status));
            // Sent files are deleted from the source folder, so only the busy one remains.
            Assert.Equal(new[] { busy }, Directory.GetFiles(folder));
            // Progress is the sent count times 100 over the list size: 1 of 4 gives 25 and 2 of 4
            // gives 50. A final (0, "") resets it.
            Assert.Equal(new[] { (25, "Image(s) sent 1/4"), (50, "Image(s) sent 2/4"), (0, "") }, progress);
        }

        [Fact]
        public void QueryWorklistGivesTheEntriesOfTheDateRange()
        {
            var folder = Dcmtk.NewFolder();
            // wlmscpfs finds the called AE title as a subfolder of its data folder and needs a
            // lockfile there.
            Directory.CreateDirectory(Path.Combine(folder, "WORKLIST"));
            File.WriteAllText(Path.Combine(folder, "WORKLIST", "lockfile"), "");
            // One entry falls on the 14th, inside the queried range, and one on the 20th, outside
            // it.
            foreach (var (name, date) in new[] { ("1", "20261214"), ("2", "20261220") })
                Dcmtk.Dicom(Path.Combine(folder, "WORKLIST", name + ".wl"), "(0008,0050) SH [ACC" + name + "]\n(0010,0010) PN [Muster^Erika]\n" +
                    "(0010,0020) LO [P1]\n(0010,0030) DA [19800315]\n(0010,0040) CS [F]\n(0020,000d) UI [1.2.3.9]\n(0032,1060) LO [Thorax]\n" +
                    "(0040,0100) SQ (Sequence with undefined length)\n(fffe,e000) na (Item with undefined length)\n(0008,0060) CS [CR]\n" +
                    "(0040,0001) AE [CALRATRO]\n(0040,0002) DA [" + date + "]\n(0040,0003) TM [101500]\n(0040,0007) LO [Thorax pa]\n" +
                    "(0040,0009) SH [SPS1]\n(fffe,e00d) na\n(fffe,e0dd) na\n(0040,1001) SH [RP1]\n");
            var port = Dcmtk.FreePort();

            List<tblWorklist> entries;
            using (var wlmscpfs = Dcmtk.Serve(port, "wlmscpfs", "-dfp " + folder))
            {
                entries = CommonDicom.QueryWorklist("WORKLIST", "127.0.0.1", port, new DateTime(2026, 12, 13), new DateTime(2026, 12, 15)).ToList();
                wlmscpfs.Kill();
            }

            var wl = Assert.Single(entries);
            Assert.Equal(("P1", "Muster", "Erika", new DateTime(1980, 3, 15), "F"), (wl.Patient.PatID, wl.Patient.Lastname, wl.Patient.Firstname, wl.Patient.Birthdate, wl.Patient.Sex));
            Assert.Equal(("ACC1", "CR", "RP1", "Thorax"), (wl.Study.AccessionNumber, wl.Modality, wl.RequestedProcedureID, wl.RequestedProcedureDescr));
            // The scheduled date 20261214 and time 101500 combine into 10:15:00 on that day.
            Assert.Equal(("SPS1", "Thorax pa", new DateTime(2026, 12, 14, 10, 15, 0)), (wl.ScheduledProcedureStepID, wl.ScheduledProcedureStepDescr, wl.AppDateTime));
        }
    }
}
