// Stand-in for the servers the tool talks to, bound to 127.0.0.1 only: the mesh API
// (http://127.0.0.1:18080/API1/), two STUN servers (UDP 13478 and 13479) and the entry point
// (UDP 14433), which speaks the wire of the msquic stand-in (stubs/msquic.c) and signs with the
// key in stubs/mesh/key (Base64 of the private scalar); its public point is stubs/mesh/key.pub.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace psnpn1117r2_mesh
{
    internal static class mesh
    {
        const int ApiPort = 18080, StunPort1 = 13478, StunPort2 = 13479, EntryPort = 14433;
        static readonly byte[] Cookie = { 0x21, 0x12, 0xA4, 0x42 };
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static void Main()
        {
            var d = Convert.FromBase64String(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "key")).Trim());
            var key = new ECPrivateKeyParameters(new BigInteger(1, d), new ECDomainParameters(NistNamedCurves.GetByName("P-256")));
            foreach (var port in new[] { StunPort1, StunPort2 })
            {
                var stun = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                new Thread(() => Stun(stun)) { IsBackground = true }.Start();
            }
            var entry = new UdpClient(new IPEndPoint(IPAddress.Loopback, EntryPort));
            new Thread(() => Entry(entry, key)) { IsBackground = true }.Start();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + ApiPort + "/API1/");
            http.Start();
            Console.WriteLine("ready");
            while (true) Api(http.GetContext());
        }

        // GET mesh/reach.php names the two STUN servers; a POST of address and port names the
        // entry point.
        static void Api(HttpListenerContext context)
        {
            Dictionary<string, object> answer = null;
            var request = context.Request;
            bool reach = request.Url.AbsolutePath == "/API1/mesh/reach.php";
            if (reach && request.HttpMethod == "GET")
                answer = new Dictionary<string, object> { { "stun", new[] { "127.0.0.1:" + StunPort1, "127.0.0.1:" + StunPort2 } } };
            else if (reach && request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                if (form["address"] != null && form["port"] != null)
                    answer = new Dictionary<string, object> { { "address", "127.0.0.1" }, { "port", EntryPort } };
            }
            var bytes = Encoding.UTF8.GetBytes(answer == null ? "{}" : Json.Serialize(answer));
            context.Response.StatusCode = answer == null ? 400 : 200;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // A binding request gets a binding success response with its transaction id and an
        // XOR-MAPPED-ADDRESS of its source.
        static void Stun(UdpClient udp)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var request = udp.Receive(ref from);
                if (request.Length < 20 || request[0] != 0 || request[1] != 1 || !request.Skip(4).Take(4).SequenceEqual(Cookie)) continue;
                var reply = new byte[32];
                reply[0] = 0x01; reply[1] = 0x01; reply[3] = 12;
                Buffer.BlockCopy(request, 4, reply, 4, 16);
                reply[21] = 0x20; reply[23] = 8; reply[25] = 0x01;
                int port = from.Port ^ 0x2112;
                reply[26] = (byte)(port >> 8); reply[27] = (byte)port;
                var ip = from.Address.GetAddressBytes();
                for (int i = 0; i < 4; i++) reply[28 + i] = (byte)(ip[i] ^ Cookie[i]);
                udp.Send(reply, reply.Length, from);
            }
        }

        // Accepts a hello that offers "pronal1", gathers each peer's stream bytes, and answers each
        // whole type 15 frame.
        static void Entry(UdpClient udp, ECPrivateKeyParameters key)
        {
            var streams = new Dictionary<IPEndPoint, MemoryStream>();
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var message = udp.Receive(ref from);
                MemoryStream stream;
                if (message.Length == 0) continue;
                if (message[0] == 'H' && Offers(message, "pronal1"))
                {
                    if (!streams.ContainsKey(from)) streams[from] = new MemoryStream();
                    udp.Send(new[] { (byte)'A' }, 1, from);
                }
                else if (message[0] == 'C') streams.Remove(from);
                else if (message[0] == 'D' && streams.TryGetValue(from, out stream))
                {
                    stream.Write(message, 1, message.Length - 1);
                    var buffered = stream.ToArray();
                    int at = 0;
                    // A frame is a type byte, a 4-byte big-endian length, then the body.
                    while (buffered.Length - at >= 5)
                    {
                        int length = (buffered[at + 1] << 24) | (buffered[at + 2] << 16) | (buffered[at + 3] << 8) | buffered[at + 4];
                        if (length < 0 || buffered.Length - at - 5 < length) break;
                        var body = new byte[length];
                        Buffer.BlockCopy(buffered, at + 5, body, 0, length);
                        // A question that is not {"fresh": ...} gets no answer.
                        if (buffered[at] == 15) try { Send(udp, from, Frame(15, Answer(body, from, key))); } catch (Exception) { }
                        at += 5 + length;
                    }
                    stream.SetLength(0);
                    stream.Write(buffered, at, buffered.Length - at);
                }
            }
        }

        static bool Offers(byte[] hello, string alpn)
        {
            for (int at = 1; at < hello.Length; at += 1 + hello[at])
                if (at + 1 + hello[at] <= hello.Length && Encoding.ASCII.GetString(hello, at + 1, hello[at]) == alpn) return true;
            return false;
        }

        // {"fresh"} gets {"signed", "sig"}: the inner statement of kind "reach" with the fresh value
        // and the endpoint seen, signed ECDSA P-256 with SHA-256, the signature r then s.
        static byte[] Answer(byte[] body, IPEndPoint seen, ECPrivateKeyParameters key)
        {
            var question = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(body));
            var inner = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
            {
                { "kind", "reach" }, { "fresh", question["fresh"] }, { "seen", seen.ToString() }
            }));
            var signer = new DsaDigestSigner(new ECDsaSigner(), new Sha256Digest(), PlainDsaEncoding.Instance);
            signer.Init(true, key);
            signer.BlockUpdate(inner, 0, inner.Length);
            return Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
            {
                { "signed", Convert.ToBase64String(inner) }, { "sig", Convert.ToBase64String(signer.GenerateSignature()) }
            }));
        }

        static byte[] Frame(int type, byte[] body)
        {
            var framed = new byte[5 + body.Length];
            framed[0] = (byte)type;
            framed[1] = (byte)(body.Length >> 24); framed[2] = (byte)(body.Length >> 16);
            framed[3] = (byte)(body.Length >> 8); framed[4] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, framed, 5, body.Length);
            return framed;
        }

        // Stream bytes go out as 'D' datagrams of at most 1200 bytes.
        static void Send(UdpClient udp, IPEndPoint to, byte[] bytes)
        {
            for (int at = 0; at < bytes.Length; at += 1200)
            {
                int n = Math.Min(1200, bytes.Length - at);
                var datagram = new byte[1 + n];
                datagram[0] = (byte)'D';
                Buffer.BlockCopy(bytes, at, datagram, 1, n);
                udp.Send(datagram, datagram.Length, to);
            }
        }
    }
}
