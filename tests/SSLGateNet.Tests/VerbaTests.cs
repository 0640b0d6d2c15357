/*
 * Op 9 turns a named file into an ARJ archive whose content does not appear in clear, and op 10
 * restores the original bytes. Both run through the arj and scsignex commands set in the [CKKI]
 * section. xUnit creates a new instance for each test, so the constructor writes the ini and
 * starts the Listener before every test.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace SSLGateNet.Tests
{
    // Ops 9 and 10 with Debian's arj and the scsignex stand-in.
    public class VerbaTests : Gateway
    {
        public VerbaTests()
        {
            // The scsignex path is taken from the test output folder, and arj is found on the
            // PATH.
            Start("[CKKI]\narj=arj\nscsignex=" + Path.Combine(BaseDir, "scsignex") + "\ncmd_timeout=60000\nsleep_time=0\n");
        }

        [Fact]
        public void SignAndEncryptThenDecryptAndVerify()
        {
            byte[] text = Encoding.UTF8.GetBytes("платёжный документ 1\n");
            // The param is the file name used inside the archive.
            Assert.Null(Crypto(9, "doc1.txt", text, out byte[] archive));
            // The reply must begin with the ARJ header bytes.
            Assert.Equal(new byte[] { 0x60, 0xEA }, new[] { archive[0], archive[1] });
            Assert.Contains("doc1.txt", Encoding.ASCII.GetString(archive));
            // The file name is readable in the archive, but the text's "1\n" ending is not, so the
            // content is not stored in clear.
            Assert.Equal(-1, Encoding.ASCII.GetString(archive).IndexOf("1\n"));

            // Decrypting with the same name must give back the exact input bytes.
            Assert.Null(Crypto(10, "doc1.txt", archive, out byte[] original));
            Assert.Equal(text, original);
        }

        [Fact]
        public void FailuresGiveTheErrorReply()
        {
            string folder = Path.Combine(Path.GetTempPath(), "verba-plain");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "doc1.txt"), "not encrypted");
            // Deletes the old archive first so that arj's "a" command does not add to an earlier
            // run's file.
            File.Delete(Path.Combine(folder, "plain.arj"));
            Process.Start(new ProcessStartInfo("arj", "a -e plain.arj doc1.txt") { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
            byte[] plainArchive = File.ReadAllBytes(Path.Combine(folder, "plain.arj"));
            // An archive that was never encrypted makes scsignex exit with code 29, and its
            // message is passed back.
            Assert.StartsWith("SCSign exit code(29): Попытка расшифровать", Crypto(10, "doc1.txt", plainArchive, out _));

            // A name containing a path part is rejected before any work is done.
            Assert.StartsWith("invalid file name", Crypto(9, "../doc1.txt", new byte[10], out _));
            // A 2 MiB payload is refused with this message.
            Assert.Equal("Attempt to load a file into memory", Crypto(9, "doc1.txt", new byte[2 * 1024 * 1024], out _));
        }
    }
}
