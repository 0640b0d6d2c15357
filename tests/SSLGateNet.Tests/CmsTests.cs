/*
 * Tests the gateway's CMS operations through the Gateway base class. Its Crypto method sends an
 * operation number, a parameter and data. It gives null on success, with the result in its out
 * argument, or an error text on failure. As the test names pair them, 3 and 4 sign and verify, 5
 * and 6 encrypt and decrypt, and 7 and 8 sign and verify a detached signature. Each theory runs
 * once with 100 bytes and once with 1.5 MiB, and the large run also sends lengths as longs.
 * Damaged input, untrusted signers and bad parameters must each give an error text.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SSLGateNet.Tests
{
    // Small data goes through SignedCms/EnvelopedCms, data above 1 MiB (sent with long lengths, op + 100) through LargeCMS.
    public class CmsTests : Gateway
    {
        public CmsTests()
        {
            // xUnit builds a new instance for every test case, so Start runs before each one.
            Start();
        }

        private static byte[] Data(bool large)
        {
            // 3 * 1024 * 1024 / 2 is 1,572,864 bytes (1.5 MiB), which is above the 1 MiB line,
            // against 100 bytes for the small case. The fixed seeds 1 and 2 give the same bytes on
            // every run.
            byte[] data = new byte[large ? 3 * 1024 * 1024 / 2 : 100];
            new Random(large ? 1 : 2).NextBytes(data);
            return data;
        }

        private byte[] Call(int operation, string param, byte[] data, bool longTypes)
        {
            // Call is only for steps that must succeed: a non-null error text fails the test at
            // once.
            Assert.Null(Crypto(operation, param, data, out byte[] result, longTypes));
            return result;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignThenVerify(bool large)
        {
            byte[] data = Data(large);
            byte[] signed = Call(3, User1, data, large);
            // Verifying with an empty parameter must give back exactly the content that was
            // signed.
            Assert.Equal(data, Call(4, "", signed, large));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EncryptForSenderAndRecipientThenDecrypt(bool large)
        {
            byte[] data = Data(large);
            // Two certificate numbers joined by ';' name the sender and the recipient. The last
            // check in BadInputGivesTheErrorReply shows that a single number is refused.
            byte[] encrypted = Call(5, User1 + ";" + User2, data, large);
            Assert.NotEqual(data, encrypted);
            // Decrypting takes an empty parameter, so the gateway finds the certificate to decrypt
            // with on its own.
            Assert.Equal(data, Call(6, "", encrypted, large));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignDetachedThenVerifyDetached(bool large)
        {
            byte[] data = Data(large);
            byte[] signature = Call(7, User2, data, large);
            // The detached signature stays under 4 KiB even for 1.5 MiB of data, which shows the
            // content is not embedded in it.
            Assert.True(signature.Length < 4096);
            // Detached verification answers with the signer's certificate number as ASCII text,
            // which must be User2, the number that signed.
            Assert.Equal(User2, Encoding.ASCII.GetString(Call(8, "", DetachedRequest(data, signature, large), large)));
        }

        /// <summary>
        /// Builds the detached verification input: a length as an int or a long, then the data,
        /// then the signature. The length tells the gateway where the data ends and the signature
        /// begins; for the small case that is 100 bytes of data after the prefix.
        /// </summary>
        private static byte[] DetachedRequest(byte[] data, byte[] signature, bool longTypes)
        {
            MemoryStream request = new MemoryStream();
            DataOutputStream output = new DataOutputStream(request);
            if (longTypes)
            {
                output.WriteLong(data.Length);
            }
            else
            {
                output.WriteInt(data.Length);
            }
            output.Write(data);
            output.Write(signature);
            return request.ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BadInputGivesTheErrorReply(bool large)
        {
            byte[] data = Data(large);
            byte[] signed = Call(3, User1, data, large);
            int contentAt = FindContent(signed, data);
            // Flips one bit ten bytes into the content embedded in the signed message, so the
            // signature no longer matches and verifying must fail.
            signed[contentAt + 10] ^= 1;
            Assert.NotNull(Crypto(4, "", signed, out _, large));

            byte[] signature = Call(7, User1, data, large);
            // The signature was made before this bit was flipped, so the data sent for detached
            // verification no longer matches it.
            data[10] ^= 1;
            Assert.NotNull(Crypto(8, "", DetachedRequest(data, signature, large), out _, large));
            // Signatures made with the Untrusted certificate are intact but must still be refused,
            // both embedded and detached.
            Assert.NotNull(Crypto(4, "", Call(3, Untrusted, data, large), out _, large));
            Assert.NotNull(Crypto(8, "", DetachedRequest(data, Call(7, Untrusted, data, large), large), out _, large));

            // The number is sent as "DEAD BEEF" but the error names "DEADBEEF", so the gateway
            // drops the space before it searches.
            Assert.Contains("Certificate is not found: DEADBEEF", Crypto(3, "DEAD BEEF", data, out _, large));
            Assert.Contains("two certificate numbers", Crypto(5, User1, data, out _, large));
        }

        /// <summary>
        /// Matches only the first four bytes of the content, so it gives the first position where
        /// those four bytes occur in the message, and throws InvalidDataException if they occur
        /// nowhere.
        /// </summary>
        private static int FindContent(byte[] message, byte[] content)
        {
            for (int i = 0; i < message.Length; i++)
            {
                if (message[i] == content[0] && message[i + 1] == content[1] && message[i + 2] == content[2] && message[i + 3] == content[3])
                {
                    return i;
                }
            }
            throw new InvalidDataException("content not found in the message");
        }
    }
}
