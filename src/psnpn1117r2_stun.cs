/*
 * Resolves a host:port string to its first IPv4 address and sends a 20-byte binding request with a
 * random transaction id, trying up to three times. It returns the first IPv4 mapped-address
 * attribute found in a reply whose id matches.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace psnpn1117r2_test
{
    // STUN binding request over the given socket; returns the IPv4 endpoint the server saw,
    // or null. An XOR-MAPPED-ADDRESS is the source endpoint as the peer that replied saw it,
    // after translation.
    internal static class psnpn1117r2_stun
    {
        public static IPEndPoint Ask(UdpClient udp, string hostPort)
        {
            // The split is on the last colon; Parse throws on a non-numeric port, and First throws
            // when the host has no IPv4 address.
            int colon = hostPort.LastIndexOf(':');
            var endpoint = new IPEndPoint(Dns.GetHostAddresses(hostPort.Substring(0, colon))
                                             .First(a => a.AddressFamily == AddressFamily.InterNetwork),
                                          int.Parse(hostPort.Substring(colon + 1)));

            var txid = new byte[12];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(txid);

            // The header carries type 0x0001 in bytes 0-1 and a length of zero, because the
            // request has no attributes.
            var packet = new byte[20];
            packet[1] = 0x01;             // binding request
            packet[4] = 0x21; packet[5] = 0x12; packet[6] = 0xA4; packet[7] = 0x42; // magic cookie
            Buffer.BlockCopy(txid, 0, packet, 8, 12);

            // Each try sends the request again. A receive timeout raises SocketException, which is
            // caught, and a reply with the wrong id also uses up a try.
            for (int tries = 0; tries < 3; tries++)
            {
                udp.Send(packet, packet.Length, endpoint);
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = udp.Receive(ref from);
                    if (reply.Length < 20 || !reply.Skip(8).Take(12).SequenceEqual(txid)) continue;

                    // Walk the attributes: [16-bit type][16-bit length][value], padded to 4.
                    int at = 20;
                    while (at + 4 <= reply.Length)
                    {
                        int type = (reply[at] << 8) | reply[at + 1];
                        int size = (reply[at + 2] << 8) | reply[at + 3];
                        // Both the plain and the XOR form are accepted, but only with family byte
                        // 0x01 at offset 5 and at least 12 bytes in the attribute.
                        if ((type == 0x0020 || type == 0x0001) && at + 12 <= reply.Length && reply[at + 5] == 0x01)
                        {
                            int port = (reply[at + 6] << 8) | reply[at + 7];
                            var ip = reply.Skip(at + 8).Take(4).ToArray();
                            if (type == 0x0020) // XOR-MAPPED-ADDRESS
                            {
                                // The port is XORed with the top 16 bits of the magic cookie, and
                                // the address with all four cookie bytes.
                                port ^= 0x2112;
                                ip[0] ^= 0x21; ip[1] ^= 0x12; ip[2] ^= 0xA4; ip[3] ^= 0x42;
                            }
                            return new IPEndPoint(new IPAddress(ip), port);
                        }
                        // The value is padded to a multiple of four, so a size of 5 advances at by
                        // 4 + 8 = 12.
                        at += 4 + ((size + 3) & ~3);
                    }
                }
                catch (SocketException) { }
            }
            return null;
        }
    }
}
