/*
 * Starts the dcmtk command-line tools that act as DICOM peers in the tests, and builds DICOM files
 * from text dumps. Image writes the dump text, Dicom turns it into a file with dump2dcm, and Serve
 * starts a listening tool on a port from FreePort.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Config is static: no test runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fendavia.Tests
{
    /// <summary>
    /// Starts Debian's dcmtk programs, the real peers of the DICOM traffic, and makes files with dump2dcm.
    /// </summary>
    static class Dcmtk
    {
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused loopback port; the listener is stopped again so
            // the tool or receiver under test can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static int Run(string program, string args)
        {
            using (var p = Process.Start(program, args))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static Process Serve(int port, string program, string args)
        {
            // The port is passed as the last argument. Each try opens and drops a TCP connection,
            // and the loop's step sleeps 100 ms after a refused try. That gives about 5 seconds in
            // all, after which the process is returned even if it never listened.
            var p = Process.Start(program, args + " " + port);
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return p;
                }
                catch (SocketException)
                {
                }
            }
            return p;
        }

        public static string Dicom(string path, string dump)
        {
            // Latin1 keeps characters such as umlauts in the patient name as single bytes for
            // dump2dcm.
            File.WriteAllText(path + ".dump", dump, System.Text.Encoding.Latin1);
            Run("dump2dcm", "-q \"" + path + ".dump\" \"" + path + "\"");
            File.Delete(path + ".dump");
            return path;
        }

        public static string Image(string uid, string modality, string patID)
        {
            // SR selects a comprehensive structured report storage class and any other modality
            // selects secondary capture; study UID, dates and patient name are the same in every
            // file.
            return string.Format("(0008,0016) UI ={0}\n(0008,0018) UI [{1}]\n(0008,0020) DA [20261201]\n(0008,0060) CS [{2}]\n" +
                "(0010,0010) PN [Müller^Erika]\n(0010,0020) LO [{3}]\n(0010,0030) DA [19800315]\n(0020,000d) UI [1.2.3.9]\n",
                modality == "SR" ? "ComprehensiveSRStorage" : "SecondaryCaptureImageStorage", uid, modality, patID);
        }
    }
}
