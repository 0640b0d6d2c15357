/*
 * Tests run against the in-process gateway. They cover token login, TLS when a certificate is set,
 * store listing with op 13, certificate info with op 14, and dropping the connection on unknown
 * opcodes. Each test calls Start with its own ini settings before it connects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text;
using Xunit;

namespace SSLGateNet.Tests
{
    public class GatewayTests : Gateway
    {
        [Fact]
        public void TokenIsAcceptedOrTheConnectionIsClosed()
        {
            // The token setting is the lower-case hex SHA-256 of "client:secret". Before the
            // request, the client sends the user and the password as two string fields.
            string token = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("client:secret"))).Replace("-", "");
            Start("token=" + token.ToLower() + "\n");

            Stream accepted = Connect();
            WriteString(accepted, "client");
            WriteString(accepted, "secret");
            // The request uses the already authenticated stream.
            Assert.Null(Crypto(13, "1", new byte[0], out _, stream: accepted));

            // A wrong password followed by an opcode must end with the connection closed, with no
            // reply byte.
            Stream refused = Connect();
            WriteString(refused, "client");
            WriteString(refused, "wrong");
            refused.WriteByte(13);
            AssertClosed(refused);
        }

        [Fact]
        public void ClientsSpeakTlsWhenTheGatewayHasACertificate()
        {
            Start("certificate=" + GatewayCertificate + "\n");
            // The callback accepts any server certificate. The test checks the gateway's identity
            // by its serial instead.
            SslStream tls = new SslStream(Connect(), false, (sender, certificate, chain, errors) => true);
            // Uses TLS 1.2 with no revocation check.
            tls.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
            Assert.Equal(GatewayCertificate, tls.RemoteCertificate.GetSerialNumberString());
            // The request is sent over the TLS stream exactly as it would be over plain TCP.
            Assert.Null(Crypto(13, "1", new byte[0], out byte[] list, stream: tls));
            Assert.Contains(User1, Encoding.UTF8.GetString(list));
        }

        [Fact]
        public void ListsTheSerialsOfMyAndRoot()
        {
            Start();
            // The reply is a tab-separated list of serials. The three given serials must all be in
            // store 1.
            Assert.Subset(new HashSet<string>(CryptoText(13, "1", "").Split('\t')), new HashSet<string> { User1, User2, GatewayCertificate });
            Assert.Contains(TestCa, CryptoText(13, "2", "").Split('\t'));
            // Only stores 1 and 2 are listed. Store 3 gets an error.
            Assert.Contains("invalid store type: 3", Crypto(13, "3", new byte[0], out _));
        }

        [Fact]
        public void GivesInfoOnAKnownSerialAndZeroOnAnUnknownOne()
        {
            Start();
            // The param is "store;serial". The serial here contains a space, and info[1] must
            // still equal User1. The reply fields are store, serial, issuer, subject, a date, and
            // the key-usage end.
            string[] info = CryptoText(14, "1;5A00 0011", "").Split('\t');
            // The expected key-usage end is the certificate's UTC value converted to local time,
            // so the test holds in any time zone.
            string keyUsageEnd = new DateTime(2036, 12, 31, 23, 59, 59, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
            Assert.Equal(new[] { "1", User1, "CN=SSLGateNet Test CA" }, new[] { info[0], info[1], info[2] });
            Assert.Contains("CN=SSLGateNet Test User One", info[3]);
            Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d$", info[4]);
            Assert.Equal(keyUsageEnd, info[5]);
            // An unknown serial gets "0" rather than an error.
            Assert.Equal("0", CryptoText(14, "1;DEADBEEF", ""));
            // A param without the "store;" part is rejected.
            Assert.Contains("Invalid certificate number", Crypto(14, User1, new byte[0], out _));
        }

        [Theory]
        [InlineData(22)]
        [InlineData(99)]
        public void AnUnknownOperationClosesTheConnection(byte operation)
        {
            Start();
            Stream stream = Connect();
            stream.WriteByte(operation);
            AssertClosed(stream);
        }
    }
}
