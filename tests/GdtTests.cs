/*
 * Writes a worklist entry as GDT text and reads the folder back through AppointmentFactory. The
 * test checks that the patient and order fields survive the round trip and that the text keeps the
 * GDT line and record length rules.
 */
using Fendavia.Model;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Fendavia.Tests
{
    public class GdtTests
    {
        [Fact]
        public void WorklistEntryWrittenAsGdtComesBackAsAppointment()
        {
            var folder = Dcmtk.NewFolder();
            var wl = new tblWorklist()
            {
                RequestedProcedureID = "RP1",
                RequestedProcedureDescr = "Thorax",
                AppDateTime = new DateTime(2026, 12, 14, 10, 15, 30),
                Modality = "CR",
                Study = new tblStudy() { AccessionNumber = "ACC1", Anamnesis = "" },
                Patient = new tblPatient() { PatID = "P1", Lastname = "Müller", Firstname = "Jörg", Birthdate = new DateTime(1980, 3, 15), Sex = "M" }
            };
            var file = Path.Combine(folder, "1.gdt");
            File.WriteAllText(file, wl.ToGDT(), Encoding.Latin1);
            // These lines follow the record, and one is too short to hold a length and a field
            // number; the record must still parse.
            File.AppendAllText(file, "0129999abc\r\nxx\r\n0123103abc\r\n", Encoding.Latin1);
            // A file that isn't GDT yields a null entry rather than stopping the whole read.
            File.WriteAllText(Path.Combine(folder, "2.gdt"), "no GDT\r\n");

            var appointments = AppointmentFactory.CreateAppointments(folder).ToList();

            Assert.Contains(null, appointments);
            var a = appointments.Single(x => x != null);
            Assert.Equal(("P1", "Müller", "Jörg", new DateTime(1980, 3, 15), "M"), (a.Patient.PatID, a.Patient.Lastname, a.Patient.Firstname, a.Patient.Birthdate, a.Patient.Sex));
            // The seconds of AppDateTime survive the round trip.
            Assert.Equal(("ACC1", "CR", "RP1", "Thorax", wl.AppDateTime), (a.Study.AccessionNumber, a.Modality, a.RequestedProcedureID, a.RequestedProcedureDescr, a.AppDateTime));
            var text = wl.ToGDT();
            var lines = text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            // Each line starts with three digits giving its Latin1 byte count plus 2 for the CRLF.
            // For example, "0129999abc" has 10 bytes, so it starts with 12.
            Assert.All(lines, x => Assert.Equal(int.Parse(x[..3]), Encoding.Latin1.GetByteCount(x) + 2));
            Assert.Equal(("8000", "6302", "8100"), (lines[0][3..7], lines[0][7..], lines[1][3..7]));
            Assert.Equal(Encoding.Latin1.GetByteCount(text), int.Parse(lines[1][7..]));
            Assert.DoesNotContain(lines, x => x[3..7] == "6227");
        }
    }
}
