using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;
using psnpn1117r2_test;

namespace Tests
{
    // The mesh stand-in (stubs/mesh), started once for the tests that run Program.exe.
    public sealed class MeshStandIn : IDisposable
    {
        /// <summary>
        /// Base directory of the test run, where mesh.exe, Program.exe and key.pub are looked up.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process mesh = Start("mesh.exe", new Dictionary<string, string>());

        public MeshStandIn() { Assert.Equal("ready", mesh.StandardOutput.ReadLine()); }

        public static Process Start(string exe, Dictionary<string, string> environment)
        {
            // The path is quoted so a directory with spaces stays one argument; standard output is
            // redirected so callers can read the labelled lines.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // A null value removes the variable from the inherited environment instead of setting
            // it empty; Run(null) relies on this so Program.exe gets no server key at all.
            foreach (var pair in environment)
                if (pair.Value == null) info.EnvironmentVariables.Remove(pair.Key);
                else info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        public void Dispose() { mesh.Kill(); mesh.WaitForExit(); }
    }

    public class ReachTests : IClassFixture<MeshStandIn>
    {
        private static string[] Run(string serverKey, out int code)
        {
            using (var program = MeshStandIn.Start("Program.exe", new Dictionary<string, string>
            {
                { "psnpn1117r2_API1", "http://127.0.0.1:18080/API1/" }, { "psnpn1117r2_server_key", serverKey }
            }))
            {
                // All output is read before WaitForExit, so a child that fills the pipe cannot
                // block both processes.
                var lines = program.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                program.WaitForExit();
                code = program.ExitCode;
                return lines;
            }
        }

        [Fact]
        public void Reach_through_the_stand_ins_is_yes_and_seen_is_the_public_endpoint()
        {
            int code;
            var lines = Run(File.ReadAllText(Path.Combine(MeshStandIn.Dir, "key.pub")).Trim(), out code);
            Assert.Equal(new[] { "stun", "public", "reach", "seen", "is_yes" }, lines.Select(l => l.Split(' ')[0]));
            Assert.Equal("stun    127.0.0.1:13478  127.0.0.1:13479", lines[0]);
            Assert.Equal("reach   127.0.0.1:14433", lines[2]);
            // Substring(8) drops the 8-character label column, as in "stun    ", so the value
            // after "public" must equal the value after "seen".
            Assert.Equal(lines[1].Substring(8), lines[3].Substring(8));
            Assert.Equal("is_yes  yes", lines[4]);
            Assert.Equal(0, code);
        }

        [Fact]
        public void A_statement_not_signed_with_the_pinned_key_ends_in_seen()
        {
            int code;
            // With no server key, the run must print a "seen" line with no value, then "is_yes
            // no", and exit with 1.
            var lines = Run(null, out code);
            Assert.Equal(new[] { "stun", "public", "reach" }, lines.Take(3).Select(l => l.Split(' ')[0]));
            Assert.Equal(new[] { "seen", "is_yes  no" }, lines.Skip(3));
            Assert.Equal(1, code);
        }
    }

    public class StunTests
    {
        // Header of a binding success response with the given transaction id, then the attributes.
        private static byte[] Reply(byte[] txid, params byte[][] attributes)
        {
            var body = attributes.SelectMany(a => a).ToArray();
            // Binding success type 0x0101, the attribute length in byte 3 alone (so bodies under
            // 256 bytes), then the magic cookie and the 12-byte id.
            var header = new byte[] { 0x01, 0x01, 0, (byte)body.Length, 0x21, 0x12, 0xA4, 0x42 };
            return header.Concat(txid).Concat(body).ToArray();
        }

        // A responder of the test's own answers each request with what answer makes of its
        // transaction id.
        private static IPEndPoint Ask(int requests, Func<byte[], byte[]> answer)
        {
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Bounds each wait for a reply at 3000 ms, so a try with an unusable reply cannot
                // hang the test.
                client.Client.ReceiveTimeout = 3000;
                var responder = Task.Run(() =>
                {
                    for (int i = 0; i < requests; i++)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        var request = server.Receive(ref from);
                        // Bytes 8 to 19 of a request are its transaction id.
                        var reply = answer(request.Skip(8).Take(12).ToArray());
                        server.Send(reply, reply.Length, from);
                    }
                });
                var got = psnpn1117r2_stun.Ask(client, "127.0.0.1:" + ((IPEndPoint)server.Client.LocalEndPoint).Port);
                // Wait returning true shows the responder saw exactly the given number of requests
                // within a second.
                Assert.True(responder.Wait(1000));
                return got;
            }
        }

        [Fact]
        public void Stun_replies_are_read_by_the_rules()
        {
            var endpoint = new IPEndPoint(IPAddress.Parse("192.0.2.33"), 40000);
            // SOFTWARE, 5 bytes padded to 8, then XOR-MAPPED-ADDRESS of 192.0.2.33:40000.
            var software = new byte[] { 0x80, 0x22, 0, 5, (byte)'s', (byte)'t', (byte)'u', (byte)'n', (byte)'!', 0, 0, 0 };
            // 40000 is 0x9C40, which XOR 0x2112 gives 0xBD52; the address bytes C0 00 02 21 XOR
            // the cookie 21 12 A4 42 give E1 12 A6 63.
            var xorMapped = new byte[] { 0, 0x20, 0, 8, 0, 0x01, 0xBD, 0x52, 0xE1, 0x12, 0xA6, 0x63 };
            Assert.Equal(endpoint, Ask(1, txid => Reply(txid, software, xorMapped)));

            // Plain MAPPED-ADDRESS (type 0x0001) carries the same endpoint without XOR: 0x9C40 and
            // C0 00 02 21.
            var mapped = new byte[] { 0, 0x01, 0, 8, 0, 0x01, 0x9C, 0x40, 0xC0, 0x00, 0x02, 0x21 };
            Assert.Equal(endpoint, Ask(1, txid => Reply(txid, mapped)));

            // Each of the three tries gets a reply with another transaction id.
            Assert.Null(Ask(3, txid => Reply(txid.Select(b => (byte)~b).ToArray(), xorMapped)));
        }
    }

    public class StatementTests
    {
        private static readonly SecureRandom Random = new SecureRandom();

        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, Random));
            return generator.GenerateKeyPair();
        }

        private static Dictionary<string, object> Signed(string inner, AsymmetricCipherKeyPair key)
        {
            var bytes = Encoding.UTF8.GetBytes(inner);
            var signer = new DsaDigestSigner(new ECDsaSigner(), new Sha256Digest(), PlainDsaEncoding.Instance);
            signer.Init(true, key.Private);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return new Dictionary<string, object> { { "signed", Convert.ToBase64String(bytes) }, { "sig", Convert.ToBase64String(signer.GenerateSignature()) } };
        }

        // psnpn1117r2_open_statement as Main calls it.
        private static Dictionary<string, object> Open(Dictionary<string, object> statement, AsymmetricCipherKeyPair pinned)
        {
            var open = typeof(psnpn1117r2_test.psnpn1117r2_test).GetMethod("psnpn1117r2_open_statement", BindingFlags.NonPublic | BindingFlags.Static);
            // The pinned key goes in as the uncompressed point encoding, a 0x04 byte then X and Y,
            // and "reach" is the kind asked for.
            return (Dictionary<string, object>)open.Invoke(null, new object[] { statement, "reach", ((ECPublicKeyParameters)pinned.Public).Q.GetEncoded(false) });
        }

        [Fact]
        public void Only_a_statement_of_the_kind_signed_with_the_pinned_key_opens()
        {
            var key = NewKey();
            const string reach = "{\"kind\":\"reach\",\"fresh\":\"f\",\"seen\":\"127.0.0.1:5\"}";
            Assert.Equal("127.0.0.1:5", Open(Signed(reach, key), key)["seen"]);

            // A signature by another key, a statement of another kind and a signature with one
            // extra zero byte each make it return null.
            Assert.Null(Open(Signed(reach, NewKey()), key));
            Assert.Null(Open(Signed("{\"kind\":\"other\",\"fresh\":\"f\"}", key), key));
            var longer = Signed(reach, key);
            longer["sig"] = Convert.ToBase64String(Convert.FromBase64String((string)longer["sig"]).Concat(new byte[1]).ToArray());
            Assert.Null(Open(longer, key));
        }
    }
}
