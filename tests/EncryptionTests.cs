/*
 * Tests EncryptionOld end to end on real files. One test makes a round trip through an encrypted
 * file; the other checks for a false result when the input is missing or the encryptor can't be
 * found from the working directory.
 */
using System;
using System.IO;
using Xunit;

namespace Fendavia.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void EncryptedFileDecryptsToItsOriginalBytes()
        {
            var folder = Dcmtk.NewFolder();
            // The space in the file name checks that such a path goes through encryption and
            // decryption.
            var plain = Path.Combine(folder, "plain file.txt");
            File.WriteAllText(plain, "Muster^Erika 19800315");
            // The encryptor is looked up from the working directory, which is set here to the test
            // binaries' folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            Assert.True(EncryptionOld.EncryptFile(plain, Path.Combine(folder, "crypt")));
            EncryptionOld.DecryptFile(Path.Combine(folder, "crypt"), Path.Combine(folder, "back"));

            Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(Path.Combine(folder, "crypt")));
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(Path.Combine(folder, "back")));
        }

        [Fact]
        public void EncryptFileFailsWhenTheEncryptorFailsOrIsMissingFromTheWorkingDirectory()
        {
            var folder = Dcmtk.NewFolder();
            File.WriteAllText(Path.Combine(folder, "plain"), "x");
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Assert.False(EncryptionOld.EncryptFile(Path.Combine(folder, "missing"), Path.Combine(folder, "crypt")));
            // The new temporary folder holds no encryptor, so this call must fail even though its
            // input exists.
            Directory.SetCurrentDirectory(folder);
            try
            {
                Assert.False(EncryptionOld.EncryptFile(Path.Combine(folder, "plain"), Path.Combine(folder, "crypt")));
            }
            finally
            {
                // The working directory is set back so that later tests resolving files from it
                // still find them.
                Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            }
        }
    }
}
