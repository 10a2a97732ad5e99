/*
 * Encrypts or decrypts a file by running an external executable from the current working
 * directory. The mode letter, input path, output path and key are passed as one
 * semicolon-separated argument string. Both methods wait up to six minutes and kill the process if
 * it is still running; only EncryptFile reports an outcome.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Fendavia
{
    static class EncryptionOld
    {
        /// <summary>
        /// Appended after the prefix in both the encrypt and decrypt arguments.
        /// </summary>
        private const string key = "<ENCRYPTION_KEY>";

        public static bool EncryptFile(string inputFile, string cryptFile)
        {
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.Arguments =
                    "E;" +
                    inputFile +
                    ";" +
                    cryptFile +
                    ";" +
                    "<ENCRYPTION_KEY_PREFIX>" +
                    key;
                // Resolved against the working directory at call time, not the application base
                // directory.
                processStartInfo.FileName = Path.Combine(Directory.GetCurrentDirectory(), "CalratroEnc.exe");
                using Process EncProcess = new Process();
                EncProcess.StartInfo = processStartInfo;
                EncProcess.Start();
                // 360000 ms is six minutes.
                EncProcess.WaitForExit(360000);
                if (!EncProcess.HasExited)
                {
                    EncProcess.Kill();
                }

                // True only when the process has exited with code 0. Any exception, such as a
                // missing executable, gives false.
                return EncProcess.HasExited && EncProcess.ExitCode == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns nothing and swallows every error, so callers must check the output file
        /// themselves.
        /// </summary>
        public static void DecryptFile(string inputFile, string decryptedFile)
        {
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.Arguments =
                    "D;" +
                    inputFile +
                    ";" +
                    decryptedFile +
                    ";" +
                    "<ENCRYPTION_KEY_PREFIX>" +
                    key;
                processStartInfo.FileName = Path.Combine(Directory.GetCurrentDirectory(), "CalratroEnc.exe");
                using Process EncProcess = new Process();
                EncProcess.StartInfo = processStartInfo;
                EncProcess.Start();
                EncProcess.WaitForExit(360000);
                if (!EncProcess.HasExited)
                {
                    EncProcess.Kill();
                }
            }
            catch
            {
            }
        }
    }
}
