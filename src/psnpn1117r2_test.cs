/*
 * Runs an end-to-end reachability check. It fetches the STUN server list from an HTTP API and
 * learns the public endpoint from two servers through one UDP socket. It then posts that endpoint
 * to get an entry point, sends a random challenge over QUIC from the same local port, and verifies
 * the signed reply. Each stage sets step before it runs, so on failure the name of the stage that
 * threw is printed. All HTTP replies go through Answer and Parse and come back as JSON object
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace psnpn1117r2_test
{
    // Checks that two STUN servers agree on this machine's public endpoint, reports that
    // endpoint to the entry point, and asks the entry point over QUIC for a signed statement
    // of what it sees.
    internal static class psnpn1117r2_test
    {
        /// <summary>
        /// The base URL and key can be overridden by environment variables. Paths are appended
        /// directly, so the base must end in a slash.
        /// </summary>
        static readonly string psnpn1117r2_API1 = Environment.GetEnvironmentVariable("psnpn1117r2_API1") ?? "https://mesh-api.example/API1/";
        static readonly string psnpn1117r2_server_key = Environment.GetEnvironmentVariable("psnpn1117r2_server_key") ?? "BN/VuTWK/9ELVBRLsUD0OJ5SodGEveLeoo17DgKqqg+FnxGH6HD4pdErsczR6GVAFvD3XLSRbO0oV2AG/ARnpRY=";
        /// <summary>
        /// This frame type is both sent with the question and expected in the reply.
        /// </summary>
        const int psnpn1117r2_reach_frame = 15;

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        // Exit 0 and "yes" on the last line: works.
        // Exit 1 and "no"  on the last line: a step, or an answer that does not match what the
        //   server published, failed.
        static int Main()
        {
            string step = "stun";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var servers = Get("mesh/reach.php");
                // The cast throws if the list is missing or holds non-strings, and fewer than two
                // servers fails the step.
                var stun = ((object[])servers["stun"]).Cast<string>().ToList();
                if (stun.Count < 2) throw new Exception();
                Line("stun", string.Join("  ", stun));

                step = "public";
                int localPort;
                IPEndPoint public_;
                // The socket binds any free port, and that port number is kept so the QUIC
                // connection can leave from it after this socket is disposed.
                using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    // The 3 s timeout makes Receive in the STUN code throw, which moves it on to
                    // its next try.
                    client.Client.ReceiveTimeout = 3000;
                    localPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;

                    // Two different servers, because one server giving one answer proves nothing
                    // the server could not forge about itself.
                    var first = psnpn1117r2_stun.Ask(client, stun[0]);
                    var second = psnpn1117r2_stun.Ask(client, stun[1]);
                    // IPEndPoint.Equals compares both address and port, so a different port
                    // mapping from each server fails this step.
                    if (first == null || second == null || !first.Equals(second)) throw new Exception();
                    public_ = first;
                }
                Line("public", public_.ToString());

                step = "reach";
                var entry = Post("mesh/reach.php", "address=" + public_.Address + "&port=" + public_.Port);
                var seen = new IPEndPoint(IPAddress.Parse((string)entry["address"]), Convert.ToInt32(entry["port"]));
                Line("reach", seen.ToString());

                step = "seen";
                // The 32 random bytes are sent base64-encoded and must come back inside the signed
                // statement, tying the reply to this run.
                var fresh = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(fresh);
                var question = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "fresh", Convert.ToBase64String(fresh) } }));

                var got = Parse(psnpn1117r2_quic.Ask(seen, localPort, psnpn1117r2_reach_frame, question));
                var statement = psnpn1117r2_open_statement(got, "reach", Convert.FromBase64String(psnpn1117r2_server_key));
                if (statement == null || (string)statement["fresh"] != Convert.ToBase64String(fresh)) throw new Exception();

                Line("seen", (string)statement["seen"]);
                Line("is_yes", "yes");
                return 0;
            }
            catch (Exception)
            {
                Console.WriteLine(step);
                Line("is_yes", "no");
                return 1;
            }
        }

        static void Line(string label, string value) { Console.WriteLine(label.PadRight(8) + value); }

        /// <summary>
        /// This returns null when the top-level JSON value is not an object.
        /// </summary>
        private static Dictionary<string, object> Parse(byte[] utf8)
        {
            return Json.DeserializeObject(Encoding.UTF8.GetString(utf8)) as Dictionary<string, object>;
        }

        private static Dictionary<string, object> Get(string path)
        {
            var req = (HttpWebRequest)WebRequest.Create(psnpn1117r2_API1 + path);
            return Answer(req);
        }

        private static Dictionary<string, object> Post(string path, string form)
        {
            var req = (HttpWebRequest)WebRequest.Create(psnpn1117r2_API1 + path);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            // Only Post sets a timeout; Get uses the request default.
            req.Timeout = 30000;
            var bytes = Encoding.ASCII.GetBytes(form);
            using (var stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            return Answer(req);
        }

        private static Dictionary<string, object> Answer(HttpWebRequest req)
        {
            using (var res = req.GetResponse())
            using (var stream = res.GetResponseStream())
            using (var buffer = new System.IO.MemoryStream())
            {
                stream.CopyTo(buffer);
                return Parse(buffer.ToArray());
            }
        }

        // Verifies the ECDSA P-256 signature over the signed bytes with the pinned public point,
        // then returns the inner statement if it is of the expected kind.
        private static Dictionary<string, object> psnpn1117r2_open_statement(Dictionary<string, object> statement, string kind, byte[] point)
        {
            // The pinned point must be an uncompressed 65-byte point: a 0x04 prefix, then 32 bytes
            // of X and 32 bytes of Y.
            if (statement == null || point.Length != 65 || point[0] != 0x04) return null;
            var signed = Convert.FromBase64String((string)statement["signed"]);
            var sig = Convert.FromBase64String((string)statement["sig"]);
            // The signature must be the fixed 64-byte r-then-s form that VerifyData expects by
            // default.
            if (sig.Length != 64) return null;
            var key = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = point.Skip(1).Take(32).ToArray(), Y = point.Skip(33).ToArray() }
            };
            using (var ecdsa = ECDsa.Create(key))
                if (!ecdsa.VerifyData(signed, sig, HashAlgorithmName.SHA256)) return null;
            // The inner statement is parsed only after the signature has verified, and it is
            // rejected unless its kind matches.
            var inner = Parse(signed);
            if (inner == null || (inner["kind"] as string) != kind) return null;
            return inner;
        }
    }
}
