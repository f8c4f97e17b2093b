/*
 * Unit tests for Dataplane that feed hand-built Ethernet frames into its non-public static Handle
 * method through reflection and collect whatever it sends through the TestSend hook. Each test
 * first installs a network plan the way the web page does, through Plcsim.Command, then checks ARP
 * answers, gateway pings, inter-VLAN routing, firewall rules with stateful return traffic, static
 * routes across switches and NAT. Frames are checked byte by byte at fixed Ethernet, IPv4 and
 * TCP/UDP/ICMP offsets, including their checksums.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SecNetLabor;
using Xunit;

namespace SecNetLabor.Tests
{
    public class DataplaneTests
    {
        /// <summary>
        /// Looked up once per class; Invoke with a null target works because Handle is static, and
        /// any exception it throws arrives wrapped in TargetInvocationException.
        /// </summary>
        static readonly MethodInfo handle = typeof(Dataplane).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// xUnit builds a new test-class instance for every test, so each test starts with an empty
        /// capture list that Plan's lambda then fills.
        /// </summary>
        readonly List<byte[]> sent = new List<byte[]>();

        const string TwoVlans = "{\"id\":10,\"ip\":\"10.0.1.1\",\"mask\":\"255.255.255.0\"},{\"id\":20,\"ip\":\"10.0.2.1\",\"mask\":\"255.255.255.0\"}";
        /// <summary>
        /// h1 and h2 sit in the subnets of their planned VLANs; hx uses a VLAN 10 address but is
        /// planned in VLAN 20, which is what the planned-place check must catch.
        /// </summary>
        const string Hosts = "{\"ip\":\"10.0.1.10\",\"name\":\"h1\",\"sw\":\"sw1\",\"vlan\":10},{\"ip\":\"10.0.2.10\",\"name\":\"h2\",\"sw\":\"sw1\",\"vlan\":20}," +
            "{\"ip\":\"10.0.1.20\",\"name\":\"hx\",\"sw\":\"sw1\",\"vlan\":20}";
        /// <summary>
        /// Host MACs 0A:00:00:00:00:01, :02 and :03.
        /// </summary>
        static readonly byte[] H1 = Mac(1), H2 = Mac(2), HX = Mac(3);

        // Der Plan wie ihn die Seite sendet: /api/cmd {type:"config", net} über Plcsim.Command an
        // Dataplane.Configure (ohne plcsim-bridge.exe meldet Command das, der Plan gilt trotzdem)
        void Plan(string switches, string hosts)
        {
            // The plan goes in first and Dataplane.ResetForTest runs after it, with the capture
            // hook assigned last.
            Plcsim.Command("{\"type\":\"config\",\"net\":{\"switches\":[" + switches + "],\"hosts\":[" + hosts + "]}}");
            Dataplane.ResetForTest();
            Dataplane.TestSend = f => sent.Add(f);
        }

        /// <summary>
        /// The extra text is spliced in right after the vlans array, so it must begin with a comma,
        /// as every caller does.
        /// </summary>
        static string Switch(string extra, string vlans = TwoVlans)
        {
            return "{\"id\":\"sw1\",\"name\":\"S1\",\"routing\":true,\"stateful\":true,\"vlans\":[" + vlans + "]" + extra + "}";
        }

        void In(byte[] f) { handle.Invoke(null, new object[] { f }); }

        // Die Hosts melden sich per ARP; danach ist nichts mehr gesendet.
        void Learn(params object[] macIp)
        {
            for (int i = 0; i < macIp.Length; i += 2) In(Arp(2, (byte[])macIp[i], (string)macIp[i + 1], "0.0.0.0"));
            sent.Clear();
        }

        // ---- Frames ----
        static byte[] Mac(int n) { return new byte[] { 0x0A, 0, 0, 0, 0, (byte)n }; }
        /// <summary>
        /// The MAC the tests expect on a switch's VLAN interface: 02:5E:5C, the switch's position
        /// in the plan, then the VLAN id in two bytes; Svi(0, 10) is 02:5E:5C:00:00:0A and Svi(1,
        /// 30) is 02:5E:5C:01:00:1E.
        /// </summary>
        static byte[] Svi(int sw, int vlan) { return new byte[] { 2, 0x5E, 0x5C, (byte)sw, (byte)(vlan >> 8), (byte)vlan }; }
        static uint A(string ip) { uint v; Ip4.TryParse(ip, out v); return v; }

        /// <summary>
        /// 42 bytes = 14 Ethernet + 28 ARP, broadcast destination, EtherType 0x0806, hardware type
        /// 1, protocol 0x0800, sizes 6 and 4, opcode at byte 21; the target MAC at 32–37 stays
        /// zero.
        /// </summary>
        static byte[] Arp(int op, byte[] sha, string spa, string tpa)
        {
            var f = new byte[42];
            for (int i = 0; i < 6; i++) f[i] = 0xFF;
            Array.Copy(sha, 0, f, 6, 6);
            f[12] = 8; f[13] = 6; f[15] = 1; f[16] = 8; f[18] = 6; f[19] = 4; f[21] = (byte)op;
            Array.Copy(sha, 0, f, 22, 6);
            Ip4.Write(f, 28, A(spa));
            Ip4.Write(f, 38, A(tpa));
            return f;
        }

        /// <summary>
        /// l4 is the transport header (TCP 20, UDP and ICMP 8) plus 4 payload bytes, tot the IPv4
        /// total length; for TCP, l4 = 24, tot = 44 and the frame is 58 bytes.
        /// </summary>
        static byte[] Ip(byte[] dstMac, byte[] srcMac, string src, string dst, int proto, int sport, int dport)
        {
            int l4 = (proto == 6 ? 20 : 8) + 4, tot = 20 + l4;
            var f = new byte[14 + tot];
            Array.Copy(dstMac, 0, f, 0, 6); Array.Copy(srcMac, 0, f, 6, 6);
            // 0x45 means IPv4 with a 20-byte header and TTL is 64; the header checksum is computed
            // while bytes 24–25 are still zero.
            f[12] = 8; f[14] = 0x45; f[16] = (byte)(tot >> 8); f[17] = (byte)tot; f[22] = 64; f[23] = (byte)proto;
            Ip4.Write(f, 26, A(src)); Ip4.Write(f, 30, A(dst));
            int cs = Ip4.Checksum(f, 14, 20); f[24] = (byte)(cs >> 8); f[25] = (byte)cs;
            // For ICMP, byte 34 = 8 makes an echo request and sport becomes the identifier at
            // 38–39; dport is ignored.
            if (proto == 1) { f[34] = 8; f[38] = (byte)(sport >> 8); f[39] = (byte)sport; }
            else { f[34] = (byte)(sport >> 8); f[35] = (byte)sport; f[36] = (byte)(dport >> 8); f[37] = (byte)dport; }
            // TCP data offset 5 words and the SYN flag.
            if (proto == 6) { f[46] = 0x50; f[47] = 2; }
            // UDP length field: 8 header bytes plus 4 payload bytes, so 12.
            if (proto == 17) { f[38] = 0; f[39] = (byte)l4; }
            // Fills only the 4 payload bytes, since tot + 10 = 14 + 20 + transport header; each
            // byte gets its own index.
            for (int i = tot + 10; i < f.Length; i++) f[i] = (byte)i;
            // The checksum goes to byte 36 for ICMP, 50 for TCP and 40 for UDP; ICMP sums only its
            // own bytes, while TCP and UDP include the pseudo-header.
            int off = proto == 1 ? 36 : proto == 6 ? 50 : 40;
            cs = proto == 1 ? Ip4.Checksum(f, 34, l4) : L4Sum(f);
            f[off] = (byte)(cs >> 8); f[off + 1] = (byte)cs;
            return f;
        }

        // Prüfsumme über Pseudo-Header und TCP/UDP-Segment; 0 bei einer gültigen Summe
        static int L4Sum(byte[] f)
        {
            // Takes the segment length as total length minus a fixed 20-byte IP header; for UDP,
            // tot = 32 gives len = 12 and a 24-byte buffer (12 pseudo-header bytes, with byte 8
            // left zero).
            int tot = (f[16] << 8) | f[17], len = tot - 20;
            var p = new byte[12 + len];
            Array.Copy(f, 26, p, 0, 8); p[9] = f[23]; p[10] = (byte)(len >> 8); p[11] = (byte)len;
            Array.Copy(f, 34, p, 12, len);
            return Ip4.Checksum(p, 0, p.Length);
        }

        /// <summary>
        /// ICMP is not covered here; the ping test checks its checksum separately.
        /// </summary>
        static void ValidIp(byte[] f)
        {
            Assert.Equal(0, Ip4.Checksum(f, 14, 20));
            if (f[23] == 6 || f[23] == 17) Assert.Equal(0, L4Sum(f));
        }

        static string Src(byte[] f) { return Ip4.Str(Ip4.Read(f, 26)); }
        static string Dst(byte[] f) { return Ip4.Str(Ip4.Read(f, 30)); }
        /// <summary>
        /// o = 0 reads the source port, o = 2 the destination port.
        /// </summary>
        static int Port(byte[] f, int o) { return (f[34 + o] << 8) | f[35 + o]; }

        [Fact]
        public void ArpAndPingForTheVlanGateway()
        {
            Plan(Switch(""), Hosts);
            // ARP request from h1 for its own gateway: exactly one reply is expected, with the
            // VLAN 10 interface MAC as sender, opcode 2, and h1 as target.
            In(Arp(1, H1, "10.0.1.10", "10.0.1.1"));
            var r = Assert.Single(sent);
            Assert.Equal(Svi(0, 10), Sub(r, 6, 6));
            Assert.Equal(2, r[21]);
            Assert.Equal(Svi(0, 10), Sub(r, 22, 6));
            Assert.Equal("10.0.1.1", Ip4.Str(Ip4.Read(r, 28)));
            Assert.Equal(H1, Sub(r, 32, 6));
            // h2 liegt laut Planung in VLAN 20: keine Antwort für das Gateway von VLAN 10
            sent.Clear();
            In(Arp(1, H2, "10.0.2.10", "10.0.1.1"));
            Assert.Empty(sent);

            // Ping to the gateway: the echo reply has type 0 at byte 34, swapped addresses and an
            // ICMP checksum over 8 header plus 4 payload bytes.
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.1.1", 1, 7, 0));
            var e = Assert.Single(sent);
            Assert.Equal(H1, Sub(e, 0, 6));
            Assert.Equal("10.0.1.10", Dst(e));
            Assert.Equal("10.0.1.1", Src(e));
            Assert.Equal(0, e[34]);
            ValidIp(e);
            Assert.Equal(0, Ip4.Checksum(e, 34, 12));
        }

        [Fact]
        public void RoutesBetweenVlansOnceTheTargetAnswersArp()
        {
            Plan(Switch(",\"policy\":\"allow\""), Hosts);
            // No host was learned, so the first packet yields only an ARP request from the VLAN 20
            // interface for 10.0.2.10.
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.2.10", 1, 9, 0));
            var ask = Assert.Single(sent);
            Assert.Equal(1, ask[21]);
            Assert.Equal(Svi(0, 20), Sub(ask, 6, 6));
            Assert.Equal("10.0.2.10", Ip4.Str(Ip4.Read(ask, 38)));
            sent.Clear();
            // h2's ARP reply releases the held packet toward h2, with TTL 64 lowered to 63 and the
            // checksums still valid.
            In(Arp(2, H2, "10.0.2.10", "10.0.2.1"));
            var f = Assert.Single(sent);
            Assert.Equal(H2, Sub(f, 0, 6));
            Assert.Equal(Svi(0, 20), Sub(f, 6, 6));
            Assert.Equal(63, f[22]);
            ValidIp(f);
        }

        [Fact]
        public void FirewallFirstRuleThenPolicyAndStatefulReturn()
        {
            Plan(Switch(",\"policy\":\"drop\",\"rules\":[" +
                "{\"on\":true,\"log\":true,\"action\":\"drop\",\"from\":\"10\",\"to\":\"20\",\"src\":\"any\",\"dst\":\"any\",\"proto\":\"tcp\",\"port\":\"80\"}," +
                "{\"on\":true,\"log\":false,\"action\":\"allow\",\"from\":\"10\",\"to\":\"any\",\"src\":\"10.0.1.0/24\",\"dst\":\"any\",\"proto\":\"tcp\"}]"), Hosts);
            Learn(H1, "10.0.1.10", H2, "10.0.2.10");
            // Ready runs before the packet so the logged pkt event is not broadcast before this
            // reader is registered.
            using (var ev = new Events().Ready())
            {
                In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.2.10", 6, 1111, 80));
                Assert.Empty(sent);
                var pkt = ev.Wait("pkt", m => (string)m["dst"] == "10.0.2.10");
                Assert.False((bool)pkt["ok"]);
                Assert.Equal("#1", pkt["rule"]);
                Assert.Equal(80, pkt["dport"]);
            }
            // Port 443 misses rule #1 and hits rule #2, so it is forwarded to h2.
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.2.10", 6, 2222, 443));
            Assert.Equal(H2, Sub(Assert.Single(sent), 0, 6));
            // Antwort des erlaubten Flusses kommt trotz Standardrichtlinie „Verwerfen“ zurück
            sent.Clear();
            In(Ip(Svi(0, 20), H2, "10.0.2.10", "10.0.1.10", 6, 443, 2222));
            Assert.Equal(H1, Sub(Assert.Single(sent), 0, 6));
            // ein neuer Fluss aus VLAN 20 trifft keine Regel: Standardrichtlinie
            sent.Clear();
            // UDP from VLAN 20 matches neither rule, so the drop policy applies.
            In(Ip(Svi(0, 20), H2, "10.0.2.10", "10.0.1.10", 17, 5000, 53));
            Assert.Empty(sent);
        }

        [Fact]
        public void DropsWithoutRoutingRouteOrPlannedPlace()
        {
            Plan(Switch(",\"policy\":\"allow\""), Hosts);
            Learn(H1, "10.0.1.10", H2, "10.0.2.10", HX, "10.0.1.20");
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.9.9", 1, 1, 0));      // keine Route
            In(Ip(Svi(0, 10), HX, "10.0.1.20", "10.0.2.10", 1, 2, 0));     // hx gehört in VLAN 20
            Assert.Empty(sent);
            // The second plan turns routing off; the hosts are learned again, and even the planned
            // h1-to-h2 flow is no longer forwarded.
            Plan(Switch("").Replace("\"routing\":true", "\"routing\":false"), Hosts);
            Learn(H1, "10.0.1.10", H2, "10.0.2.10");
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.2.10", 1, 3, 0));
            Assert.Empty(sent);
        }

        [Fact]
        public void StaticRouteHandsOverToTheNextSwitch()
        {
            string sw2 = ",{\"id\":\"sw2\",\"name\":\"S2\",\"routing\":true,\"stateful\":true,\"policy\":\"allow\",\"vlans\":[{\"id\":99,\"ip\":\"10.9.9.2\",\"mask\":\"255.255.255.0\"},{\"id\":30,\"ip\":\"10.0.3.1\",\"mask\":\"255.255.255.0\"}]}";
            string sw1 = Switch(",\"policy\":\"allow\",\"routes\":[{\"net\":\"10.0.3.0\",\"mask\":\"255.255.255.0\",\"via\":\"10.9.9.2\"}]",
                "{\"id\":10,\"ip\":\"10.0.1.1\",\"mask\":\"255.255.255.0\"},{\"id\":99,\"ip\":\"10.9.9.1\",\"mask\":\"255.255.255.0\"}");
            const string hosts = "{\"ip\":\"10.0.1.10\",\"name\":\"h1\",\"sw\":\"sw1\",\"vlan\":10},{\"ip\":\"10.0.3.10\",\"name\":\"h3\",\"sw\":\"sw2\",\"vlan\":30}";
            Plan(sw1 + sw2, hosts);
            Learn(Mac(3), "10.0.3.10");
            // One Handle call carries the packet through both switches: the frame leaves from
            // sw2's VLAN 30 interface, Svi(1, 30), toward h3.
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.3.10", 1, 4, 0));
            var f = Assert.Single(sent);
            Assert.Equal(Mac(3), Sub(f, 0, 6));
            Assert.Equal(Svi(1, 30), Sub(f, 6, 6));
            ValidIp(f);
            // S1 lässt den Fluss zu, S2 verwirft ihn nach seiner eigenen Standardrichtlinie
            Plan(sw1 + sw2.Replace("\"policy\":\"allow\"", "\"policy\":\"drop\""), hosts);
            Learn(Mac(3), "10.0.3.10");
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.3.10", 1, 4, 0));
            Assert.Empty(sent);
        }

        [Fact]
        public void NatRewritesAndTranslatesRepliesBack()
        {
            Plan(Switch(",\"policy\":\"allow\",\"nat\":{\"d\":[" +
                "{\"from\":\"10.0.2.100/32\",\"to\":\"10.0.1.10/32\",\"zone\":\"20\",\"src\":\"any\"}," +
                "{\"napt\":true,\"proto\":\"tcp\",\"eport\":8080,\"to\":\"10.0.1.10\",\"iport\":80,\"zone\":\"20\",\"src\":\"any\"}]," +
                "\"s\":[{\"masq\":true,\"zone\":\"20\",\"from\":\"10.0.1.0/24\"}]}"), Hosts);
            // Proxy-ARP für die öffentliche /32-Adresse
            In(Arp(1, H2, "10.0.2.10", "10.0.2.100"));
            // The /32 public address is answered with the VLAN 20 interface MAC even though no
            // interface owns it.
            Assert.Equal(Svi(0, 20), Sub(Assert.Single(sent), 22, 6));
            Learn(H1, "10.0.1.10", H2, "10.0.2.10");

            // DNAT 1:1 (UDP) und die Antwort zurück
            In(Ip(Svi(0, 20), H2, "10.0.2.10", "10.0.2.100", 17, 5000, 53));
            var f = Assert.Single(sent);
            Assert.Equal("10.0.1.10", Dst(f)); ValidIp(f);
            sent.Clear();
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.2.10", 17, 53, 5000));
            f = Assert.Single(sent);
            Assert.Equal("10.0.2.100", Src(f)); Assert.Equal("10.0.2.10", Dst(f)); ValidIp(f);

            // Portfreigabe 10.0.2.1:8080 → 10.0.1.10:80 und die Antwort zurück
            sent.Clear();
            In(Ip(Svi(0, 20), H2, "10.0.2.10", "10.0.2.1", 6, 40000, 8080));
            f = Assert.Single(sent);
            Assert.Equal("10.0.1.10", Dst(f)); Assert.Equal(80, Port(f, 2)); ValidIp(f);
            sent.Clear();
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.2.10", 6, 80, 40000));
            f = Assert.Single(sent);
            Assert.Equal("10.0.2.1", Src(f)); Assert.Equal(8080, Port(f, 0)); ValidIp(f);

            // Masquerade nach VLAN 20 und die Antwort zurück an h1
            sent.Clear();
            In(Ip(Svi(0, 10), H1, "10.0.1.10", "10.0.2.10", 6, 1234, 22));
            f = Assert.Single(sent);
            Assert.Equal("10.0.2.1", Src(f)); Assert.Equal(1234, Port(f, 0)); ValidIp(f);
            sent.Clear();
            In(Ip(Svi(0, 20), H2, "10.0.2.10", "10.0.2.1", 6, 22, 1234));
            f = Assert.Single(sent);
            Assert.Equal("10.0.1.10", Dst(f)); Assert.Equal(H1, Sub(f, 0, 6)); ValidIp(f);
        }

        static byte[] Sub(byte[] f, int o, int n) { var b = new byte[n]; Array.Copy(f, o, b, 0, n); return b; }
    }
}
