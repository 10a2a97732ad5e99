/*
 * Command-line entry point that loads configuration and then runs one verb chosen by the first
 * argument. With no argument it starts the DICOM storage receiver and blocks. "send" pushes images
 * built from the DCM folder to the remote node and prints progress. "worklist" queries a date
 * range, prints each entry and saves it as a GDT file. "appointments" prints entries built from
 * the GDT folder.
 */
using Fendavia.Model;
using Fendavia.ViewModel;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Fendavia
{
    class Program
    {
        static void Main(string[] args)
        {
            Config.GetConfig();
            Config.SetConfig();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "":
                    CommonDicom.StartStoreSCP();
                    Console.WriteLine("Receiving as {0} on port {1} into {2}", Config.MyAET, Config.StoreSCPPort, Common.DCMFolder);
                    // Blocks the main thread indefinitely, so the process keeps serving incoming
                    // connections until it is killed.
                    Thread.Sleep(Timeout.Infinite);
                    break;
                case "send":
                    CommonDicom.SendImages(ImageFactory.CreateImagesParallel(Config.DCMFolder), Config.RemoteAET, Config.RemoteHost, Config.RemotePort,
                        (percent, message) => Console.WriteLine("{0}% {1}", percent, message), Config.MyAET);
                    break;
                case "worklist":
                    // FROM defaults to today and TO defaults to FROM, so a single date argument
                    // queries one day.
                    var from = args.Length > 1 ? args[1].ResolveDate(Config.DateFormat) : DateTime.Today;
                    var to = args.Length > 2 ? args[2].ResolveDate(Config.DateFormat) : from;
                    Directory.CreateDirectory(Config.GDTFolder);
                    var n = 0;
                    foreach (var wl in CommonDicom.QueryWorklist(Config.RemoteAET_WL, Config.RemoteHost_WL, Config.RemotePort_WL, from, to, Config.MyAET_WL))
                    {
                        Print(wl);
                        // File names use the current time to the second plus a running counter, so
                        // entries written within the same second still get distinct files, such as
                        // _1.gdt and _2.gdt.
                        File.WriteAllText(Path.Combine(Config.GDTFolder, string.Format("{0:yyyyMMddHHmmss}_{1}.gdt", DateTime.Now, ++n)), wl.ToGDT(), Encoding.Latin1);
                    }
                    break;
                case "appointments":
                    foreach (var wl in AppointmentFactory.CreateAppointments(Config.GDTFolder))
                        if (wl != null)
                            Print(wl);
                    break;
                case "encrypt":
                    // Exit code is 0 on success and 1 on failure. A missing IN or OUT argument
                    // throws IndexOutOfRangeException.
                    Environment.ExitCode = EncryptionOld.EncryptFile(args[1], args[2]) ? 0 : 1;
                    break;
                case "decrypt":
                    EncryptionOld.DecryptFile(args[1], args[2]);
                    break;
                default:
                    Console.WriteLine("Verbs: (none), send, worklist [FROM [TO]], appointments, encrypt IN OUT, decrypt IN OUT");
                    break;
            }
        }

        /// <summary>
        /// Prints one tab-separated line per entry, with dates in the configured formats. A null
        /// Patient or Study throws NullReferenceException.
        /// </summary>
        static void Print(tblWorklist wl)
        {
            var e = new ListEntry()
            {
                PatID = wl.Patient.PatID,
                Lastname = wl.Patient.Lastname,
                Firstname = wl.Patient.Firstname,
                OtherPatID = wl.Patient.OtherPatID,
                Birthdate = wl.Patient.Birthdate,
                ExamdateTime = wl.AppDateTime,
                Sex = wl.Patient.Sex,
                StudyInstanceUID = wl.Study.StudyInstanceUID
            };
            Console.WriteLine(string.Join("\t", e.PatID, e.Lastname, e.Firstname, e.OtherPatID, e.Birthdate.ToString(Config.DateFormat),
                e.ExamdateTime.ToString(Config.DateFormat + " " + Config.TimeFormat), e.Sex, e.StudyInstanceUID));
        }
    }
}
