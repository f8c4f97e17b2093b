/*
 * Captures Ethernet frames on the first Npcap adapter whose description contains "PLCSIM" and
 * routes them in software according to the plan last passed to Configure. Configure turns a
 * dictionary tree into a new NetCfg, publishes it in one reference swap and sets a flag that makes
 * the capture thread clear its flow tables. The capture thread in Run hands each frame to Handle.
 * Handle answers ARP requests itself and passes IPv4 frames addressed to an SVI MAC to HandleIp
 * and Forward: NAT reversal or destination NAT, then connected or static route lookup, Firewall
 * between VLANs, source NAT, and delivery either from the ARP cache or after queueing behind an
 * ARP request. The learned state (ARP cache, conntrack, NAT flows, pending frames, log throttle)
 * is aged by Purge every 30 seconds, and decisions and status go out through WebServer.Broadcast.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SecNetLabor
{
    // Datenebene: fängt PLCSIM-Ethernet über Npcap (WinPcap-API) und routet die
    // Pakete in Software anhand der zuletzt gesendeten Planung.
    internal static class Dataplane
    {
        /// <summary>
        /// Configure builds a whole new NetCfg and replaces this reference. Handle reads it once
        /// per frame, so every frame is routed against one consistent plan even while a new one
        /// arrives.
        /// </summary>
        private static volatile NetCfg cfg = new NetCfg();
        /// <summary>
        /// Opened by Run and used by Send unless TestSend is set.
        /// </summary>
        private static IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Set by Configure and consumed by the Run loop after each read. Only conntrack, natFlows,
        /// pending and logged are cleared; learned ARP entries survive a new plan.
        /// </summary>
        private static volatile bool resetState;
        /// <summary>
        /// Cleared by Stop; the loop notices on its next pass, which comes at least every read
        /// timeout.
        /// </summary>
        private static volatile bool running;
        private static bool ok;
        private static string status = "startet …";
        /// <summary>
        /// When non-null, Send hands it the padded frame and never touches pcap.
        /// </summary>
        internal static Action<byte[]> TestSend;  // Test-Hook: statt pcap_sendpacket
        /// <summary>
        /// Refilled to 20 by Log once a second has passed since logSecond, so at most 20 decisions
        /// are broadcast per second.
        /// </summary>
        private static int logBudget;             // Log-Meldungen pro Sekunde
        private static DateTime logSecond;
        /// <summary>
        /// IPv4 address to MAC, learned from the sender fields of every ARP packet with a nonzero
        /// sender address.
        /// </summary>
        private static readonly Dictionary<uint, byte[]> arp = new Dictionary<uint, byte[]>();
        /// <summary>
        /// Key is switch id plus flow key; value is the time the flow was last seen. Purge drops
        /// entries idle for more than 120 seconds.
        /// </summary>
        private static readonly Dictionary<string, DateTime> conntrack = new Dictionary<string, DateTime>();
        /// <summary>
        /// Holds the pre-NAT addresses of translated flows, stored under the switch id plus the
        /// translated packet's reverse key and looked up with a packet's forward key.
        /// </summary>
        private static readonly Dictionary<string, NatFlow> natFlows = new Dictionary<string, NatFlow>();
        /// <summary>
        /// Frames already rewritten for delivery and waiting for the next hop's MAC, at most 16 per
        /// address. Flush sends them when ARP answers; Purge or a reset discards them.
        /// </summary>
        private static readonly Dictionary<uint, List<byte[]>> pending = new Dictionary<uint, List<byte[]>>();
        /// <summary>
        /// Time of the last ARP request per address, so AskArp asks at most once per second.
        /// </summary>
        private static readonly Dictionary<uint, DateTime> arpAsked = new Dictionary<uint, DateTime>();
        /// <summary>
        /// Last broadcast time per flow key plus verdict, used by Log to suppress repeats.
        /// </summary>
        private static readonly Dictionary<string, DateTime> logged = new Dictionary<string, DateTime>();

        public static void Start()
        {
            running = true;
            // Background thread, so it does not keep the process alive on exit.
            new Thread(Run) { IsBackground = true }.Start();
        }

        public static void Stop() { running = false; }

        public static Dictionary<string, object> StatusMsg()
        {
            return new Dictionary<string, object>
            {
                { "type", "dataplane" },
                { "ok", ok },
                { "detail", status }
            };
        }

        /// <summary>
        /// Every status change is pushed to clients right away.
        /// </summary>
        private static void SetStatus(bool isOk, string text)
        {
            ok = isOk;
            status = text;
            WebServer.Broadcast(StatusMsg());
        }

        private static Dictionary<string, object> Dict(object o) { return o as Dictionary<string, object>; }
        /// <summary>
        /// Yields only the dictionary elements of a list-valued entry. A missing or null key, a
        /// string (which would otherwise enumerate as characters), or a non-enumerable value yields
        /// nothing, and non-dictionary elements are skipped.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> m, string k)
        {
            if (m == null) yield break;
            object l;
            if (!m.TryGetValue(k, out l) || l == null || l is string) yield break;
            var en = l as System.Collections.IEnumerable;
            if (en == null) yield break;
            foreach (object o in en)
            {
                var d = o as Dictionary<string, object>;
                if (d != null) yield return d;
            }
        }
        /// <summary>
        /// Missing or null values become "", so callers can compare and trim without null checks.
        /// </summary>
        private static string Str(Dictionary<string, object> m, string k)
        {
            object v;
            return m != null && m.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// Only a value whose invariant string form is exactly "True" counts, which is what a boxed
        /// boolean true converts to.
        /// </summary>
        private static bool Bool(Dictionary<string, object> m, string k) { return Str(m, k) == "True"; }

        // "10.0.0.0/24" oder "10.0.0.0" → Netzadresse (aufs Netz normiert) + Prefix
        private static bool ParseNet(string spec, out uint b, out int pre)
        {
            // A spec without a prefix yields prefix 32, so a bare address is treated as a single
            // host.
            b = 0; pre = 32;
            spec = (spec == null ? "" : spec).Trim();
            int i = spec.IndexOf('/');
            uint n;
            if (i >= 0)
            {
                // NumberStyles.None rejects signs and whitespace in the prefix, and a prefix
                // outside 0..32 fails the whole parse.
                if (!Ip4.TryParse(spec.Substring(0, i), out n) ||
                    !int.TryParse(spec.Substring(i + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out pre) ||
                    pre < 0 || pre > 32) return false;
            }
            else if (!Ip4.TryParse(spec, out n)) return false;
            b = n & Ip4.Mask(pre);
            return true;
        }

        /// <summary>
        /// Invalid entries are skipped one by one rather than rejecting the plan. The parsed result
        /// replaces the running configuration only at the end, so a half-built plan is never
        /// visible to the capture thread.
        /// </summary>
        public static void Configure(object netObj)
        {
            var net = Dict(netObj);
            if (net == null) return;
            var c = new NetCfg();
            int n = 0;
            foreach (var sw in Items(net, "switches"))
            {
                // At most 200 switches are taken. The counter n also becomes the fourth byte of
                // every SVI MAC of that switch.
                if (n >= 200) break;
                var s = new SwCfg();
                s.Id = Str(sw, "id");
                s.Name = Str(sw, "name");
                s.Routing = Bool(sw, "routing");
                s.Stateful = Bool(sw, "stateful");
                // Any policy other than "allow" makes the default verdict drop.
                s.PolicyAllow = Str(sw, "policy") == "allow";
                foreach (var r in Items(sw, "rules"))
                {
                    var rule = new FwRule();
                    rule.On = Bool(r, "on"); rule.Log = Bool(r, "log");
                    rule.Allow = Str(r, "action") == "allow";
                    rule.From = Str(r, "from"); rule.To = Str(r, "to");
                    rule.Src = Str(r, "src"); rule.Dst = Str(r, "dst");
                    rule.Proto = Str(r, "proto");
                    // Trimmed because Firewall compares ports as exact decimal strings; an empty
                    // string means any port.
                    rule.Port = Str(r, "port").Trim();
                    rule.SPort = Str(r, "sport").Trim();
                    s.Rules.Add(rule);
                }
                foreach (var rt in Items(sw, "routes"))
                {
                    var rr = new StaticRoute();
                    rr.Pre = Ip4.MaskToPrefix(Str(rt, "mask"));
                    // A route is dropped if its mask, network or gateway does not parse.
                    if (rr.Pre < 0 || !Ip4.TryParse(Str(rt, "net"), out rr.Net) || !Ip4.TryParse(Str(rt, "via"), out rr.Via)) continue;
                    s.Routes.Add(rr);
                }
                object natObj;
                var natMap = sw.TryGetValue("nat", out natObj) ? Dict(natObj) : null;
                foreach (var d in Items(natMap, "d"))
                {
                    // At most 64 destination NAT entries per switch; later ones are ignored.
                    if (s.DNat.Count >= 64) break;
                    var rr = new NatD();
                    // Port forwarding: the external port on the ingress SVI's own address maps to
                    // one internal host and port. Any protocol other than "udp" is stored as 6,
                    // the number Firewall treats as TCP.
                    if (Bool(d, "napt"))
                    {
                        rr.IsNapt = true;
                        rr.Proto = Str(d, "proto") == "udp" ? 17 : 6;
                        // A failed parse leaves 0, which the range check below rejects.
                        int.TryParse(Str(d, "eport"), out rr.EPort);
                        int.TryParse(Str(d, "iport"), out rr.IPort);
                        if (rr.EPort < 1 || rr.EPort > 65535 || rr.IPort < 1 || rr.IPort > 65535) continue;
                        uint ib; int ipre;
                        // The NAPT target must be a single host (prefix 32).
                        if (!ParseNet(Str(d, "to"), out ib, out ipre) || ipre != 32) continue;
                        rr.ToBase = ib; rr.Pre = 32;
                    }
                    else
                    {
                        int ipre; uint ib;
                        // 1:1 mapping needs equal prefix lengths on both sides so the host bits
                        // can be carried over.
                        if (!ParseNet(Str(d, "from"), out rr.FromBase, out ipre) ||
                            !ParseNet(Str(d, "to"), out ib, out int pre2) || pre2 != ipre) continue;
                        rr.Pre = ipre; rr.ToBase = ib;
                    }
                    rr.Zone = Str(d, "zone");
                    rr.Src = Str(d, "src");
                    s.DNat.Add(rr);
                }
                foreach (var x in Items(natMap, "s"))
                {
                    // At most 64 source NAT entries per switch. Masquerade entries keep only zone
                    // and source filter; the new address comes from the egress SVI at forwarding
                    // time.
                    if (s.SNat.Count >= 64) break;
                    var rr = new NatS();
                    rr.Masq = Bool(x, "masq");
                    rr.Zone = Str(x, "zone");
                    rr.FromSpec = Str(x, "from");
                    if (rr.Masq) { rr.Pre = 0; }
                    else
                    {
                        if (!ParseNet(rr.FromSpec, out rr.FromBase, out rr.Pre) ||
                            !ParseNet(Str(x, "to"), out uint tb, out int tp) || tp != rr.Pre) continue;
                        rr.ToBase = tb;
                    }
                    s.SNat.Add(rr);
                }
                foreach (var v in Items(sw, "vlans"))
                {
                    var sv = new Svi();
                    sv.Pre = Ip4.MaskToPrefix(Str(v, "mask"));
                    int vid;
                    if (!int.TryParse(Str(v, "id"), out vid) || vid < 1 || vid > 4094 ||
                        sv.Pre < 0 || !Ip4.TryParse(Str(v, "ip"), out sv.Ip)) continue;
                    sv.Sw = s.Id;
                    sv.Vlan = vid;
                    // Fixed three-byte prefix, then switch index, then VLAN id as two bytes.
                    // Example: switch index 1 and VLAN 10 give 02:5E:5C:01:00:0A. Ours recognises
                    // frames by this prefix.
                    sv.Mac = new byte[] { 0x02, 0x5E, 0x5C, (byte)n, (byte)(vid >> 8), (byte)vid };
                    s.Svis.Add(sv);
                    // Flat list across all switches, used for ingress lookup by MAC and for ARP
                    // answers.
                    c.AllSvis.Add(sv);
                }
                c.Switches.Add(s);
                n++;
            }
            // Hosts with an unparsable IP are skipped, an unparsable VLAN becomes 0, and for
            // duplicate IPs the first entry wins.
            foreach (var h in Items(net, "hosts"))
            {
                var hc = new HostCfg();
                if (!Ip4.TryParse(Str(h, "ip"), out hc.Ip)) continue;
                int.TryParse(Str(h, "vlan"), out hc.Vlan);
                hc.Name = Str(h, "name");
                hc.Sw = Str(h, "sw");
                hc.Down = Bool(h, "down");
                if (!c.Hosts.ContainsKey(hc.Ip)) c.Hosts[hc.Ip] = hc;
            }
            cfg = c;
            // Set after publishing, so the capture thread drops NAT and conntrack entries that
            // belonged to the previous plan.
            resetState = true;
        }

        private static void Run()
        {
            string dev = null, desc = null;
            try
            {
                // Points native DLL loading at the Npcap install folder so the pcap functions
                // resolve there.
                Pcap.SetDllDirectory(Environment.ExpandEnvironmentVariables(@"%WINDIR%\System32\Npcap"));
                var err = new StringBuilder(256);
                IntPtr list = IntPtr.Zero;
                if (Pcap.pcap_findalldevs(ref list, err) != 0) { SetStatus(false, "Npcap-Fehler: " + err); return; }
                // Walks the native linked list of adapters and keeps the first one whose
                // description contains PLCSIM, ignoring case.
                for (IntPtr a = list; a != IntPtr.Zero;)
                {
                    var it = (PcapIf)Marshal.PtrToStructure(a, typeof(PcapIf));
                    string d = it.description == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(it.description);
                    if (dev == null && d.IndexOf("PLCSIM", StringComparison.OrdinalIgnoreCase) >= 0)
                    { dev = Marshal.PtrToStringAnsi(it.name); desc = d; }
                    a = it.next;
                }
                // The device name was already copied to a managed string, so the list can be freed
                // before opening.
                Pcap.pcap_freealldevs(list);
                if (dev == null) { SetStatus(false, "PLCSIM-Adapter nicht gefunden"); return; }
                // Snapshot length 2048, promiscuous mode, and a 20 ms read timeout, so
                // pcap_next_ex returns regularly even without traffic and the loop can check
                // running, resetState and the purge timer.
                handle = Pcap.pcap_open_live(dev, 2048, 1, 20, err);
                if (handle == IntPtr.Zero) { SetStatus(false, "Adapter lässt sich nicht öffnen: " + err); return; }
            }
            catch (DllNotFoundException) { SetStatus(false, "Npcap ist nicht installiert"); return; }
            catch (Exception e) { SetStatus(false, e.Message); return; }

            SetStatus(true, "aktiv auf " + desc);
            // The first purge runs 30 seconds after start.
            DateTime lastPurge = DateTime.UtcNow.AddSeconds(30);
            while (running)
            {
                IntPtr hdr, data;
                int r = Pcap.pcap_next_ex(handle, out hdr, out data);
                // Clearing happens here, between two frames, on the same thread that uses these
                // tables in Handle.
                if (resetState) { resetState = false; conntrack.Clear(); natFlows.Clear(); pending.Clear(); logged.Clear(); }
                if (DateTime.UtcNow > lastPurge) { Purge(); lastPurge = DateTime.UtcNow.AddSeconds(30); }
                // A negative result ends the loop with an error status; the handle is still closed
                // below.
                if (r < 0) { SetStatus(false, "Lesefehler am Adapter"); break; }
                // 0 means the read timeout passed with no frame.
                if (r != 1) continue;
                // Reads the captured length from the packet header. Frames shorter than an
                // Ethernet header or longer than the snapshot length are skipped.
                int len = Marshal.ReadInt32(hdr, 8);
                if (len < 14 || len > 2048) continue;
                var f = new byte[len];
                Marshal.Copy(data, f, 0, len);
                // Any exception from one frame is swallowed so capture continues with the next.
                try { Handle(f); } catch { /* ein defektes Paket darf den Treiber nicht stören */ }
            }
            Pcap.pcap_close(handle);
        }

        /// <summary>
        /// True if the 6-byte MAC at offset o carries the prefix that Configure gives every SVI.
        /// </summary>
        private static bool Ours(byte[] f, int o)
        {
            return f[o] == 0x02 && f[o + 1] == 0x5E && f[o + 2] == 0x5C;
        }

        private static bool SameBytes(byte[] a, int o, byte[] b)
        {
            for (int i = 0; i < b.Length; i++) if (a[o + i] != b[i]) return false;
            return true;
        }

        private static void Handle(byte[] f)
        {
            // A frame whose source MAC is an SVI MAC, such as one this code sent, is not processed
            // again.
            if (Ours(f, 6)) return;
            var c = cfg;
            int et = (f[12] << 8) | f[13];
            // 42 bytes is an Ethernet header plus an IPv4 ARP body.
            if (et == 0x0806 && f.Length >= 42) { HandleArp(c, f); return; }
            // IPv4 is routed only when addressed to an SVI MAC; 34 bytes covers the minimum IP
            // header.
            if (et == 0x0800 && f.Length >= 34 && Ours(f, 0)) HandleIp(c, f);
        }

        // ============================== ARP ==============================

        private static bool Member(NetCfg c, uint ip, Svi s)
        {
            // A planned host belongs to an SVI only if it is up and planned on that switch and
            // VLAN. An unplanned address belongs if it lies in the SVI's subnet.
            HostCfg h;
            return c.Hosts.TryGetValue(ip, out h) ? (!h.Down && h.Sw == s.Sw && h.Vlan == s.Vlan)
                                                  : Ip4.Same(ip, s.Ip, s.Pre);
        }

        private static void HandleArp(NetCfg c, byte[] f)
        {
            // Accepts only Ethernet hardware type 1 with IPv4 protocol type.
            if (f[14] != 0 || f[15] != 1 || f[16] != 0x08 || f[17] != 0x00) return;
            int op = f[21];
            var sha = new byte[6];
            Array.Copy(f, 22, sha, 0, 6);
            uint spa = Ip4.Read(f, 28), tpa = Ip4.Read(f, 38);
            // Learning happens on requests and replies alike, then frames queued for that address
            // are sent. A zero sender address, as in an address probe, is not learned.
            if (spa != 0) { arp[spa] = sha; Flush(spa, sha); }
            // Only requests (op 1) are answered.
            if (op != 1) return;
            Svi s = null;
            foreach (var x in c.AllSvis)
                if (x.Ip == tpa && Member(c, spa, x)) { s = x; break; }
            if (s == null) s = ProxySvi(c, tpa, spa);   // Proxy-ARP für redirecte Ziele
            if (s == null) return;
            // A 60-byte buffer is the minimum Ethernet frame length, so no padding is needed.
            var rep = new byte[60];
            Array.Copy(sha, 0, rep, 0, 6);
            Array.Copy(s.Mac, 0, rep, 6, 6);
            rep[12] = 0x08; rep[13] = 0x06; rep[15] = 1;
            // Hardware type 1, protocol 0x0800, address lengths 6 and 4, opcode 2.
            rep[16] = 0x08; rep[18] = 6; rep[19] = 4; rep[21] = 2;  // Reply
            // The SVI MAC and the requested address become the sender; the requester becomes the
            // target.
            Array.Copy(s.Mac, 0, rep, 22, 6);
            Ip4.Write(rep, 28, tpa);
            Array.Copy(sha, 0, rep, 32, 6);
            Ip4.Write(rep, 38, spa);
            Send(rep);
        }

        private static bool ZoneOk(string zone, int vlan)
        {
            // "any" matches every VLAN; otherwise the zone must be the VLAN number as an exact
            // decimal string.
            return zone == "any" || zone == vlan.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Answers ARP for addresses that exist only as 1:1 host NAT entries: a destination NAT
        /// source address or a source NAT target address, both /32. The first pass finds a switch
        /// with such an entry. The second pass returns that switch's SVI the requester belongs to,
        /// provided the entry's zone allows that VLAN.
        /// </summary>
        private static Svi ProxySvi(NetCfg c, uint tip, uint sip)
        {
            // Proxy-ARP, wenn ein NAT-Ziel (nur Host-Einträge) redirected werden
            foreach (var sw in c.Switches)
            {
                bool hit = false;
                foreach (var d in sw.DNat) if (!d.IsNapt && d.Pre == 32 && d.FromBase == tip) { hit = true; break; }
                if (!hit) foreach (var sn in sw.SNat) if (!sn.Masq && sn.Pre == 32 && sn.ToBase == tip) { hit = true; break; }
                if (!hit) continue;
                foreach (var x in sw.Svis)
                {
                    if (!Member(c, sip, x)) continue;
                    foreach (var d in sw.DNat)
                        if (!d.IsNapt && d.Pre == 32 && d.FromBase == tip && ZoneOk(d.Zone, x.Vlan)) return x;
                    foreach (var sn in sw.SNat)
                        if (!sn.Masq && sn.Pre == 32 && sn.ToBase == tip && ZoneOk(sn.Zone, x.Vlan)) return x;
                }
            }
            return null;
        }

        /// <summary>
        /// First entry in list order wins. It must match the ingress VLAN zone and the source
        /// filter. NAPT also needs the same protocol, the packet addressed to the ingress SVI
        /// itself, and the external port; a 1:1 entry needs the destination inside its source
        /// network.
        /// </summary>
        private static NatD FindDnat(SwCfg sw, Svi vin, Pkt p)
        {
            foreach (var d in sw.DNat)
            {
                if (!ZoneOk(d.Zone, vin.Vlan) || !Ip4.Match(d.Src, p.Src)) continue;
                if (d.IsNapt) { if (p.Proto == d.Proto && p.Dst == vin.Ip && p.Dport == d.EPort) return d; }
                else if (Ip4.Same(p.Dst, d.FromBase, d.Pre)) return d;
            }
            return null;
        }

        private static uint FindSnat(SwCfg sw, Svi vout, Pkt p)
        {
            foreach (var s in sw.SNat)
            {
                if (!ZoneOk(s.Zone, vout.Vlan)) continue;
                if (s.Masq)
                {
                    if (!Ip4.Match(s.FromSpec, p.Src) || vout.Ip == p.Src) continue;
                    return vout.Ip;
                }
                if (!Ip4.Same(p.Src, s.FromBase, s.Pre)) continue;
                uint newSrc = s.ToBase + (p.Src & ~Ip4.Mask(s.Pre));
                if (newSrc != p.Src) return newSrc;
            }
            return 0;
        }

        /// <summary>
        /// Recomputes the TCP or UDP checksum from scratch over the pseudo-header and the whole
        /// segment. It returns false only when the IP total length is too short for the L4 header
        /// or longer than the frame, and callers then fall back to an incremental update. Other
        /// protocols and UDP without a checksum return true untouched.
        /// </summary>
        private static bool FullL4Checksum(byte[] f, Pkt p)
        {
            if (p.Proto != 6 && p.Proto != 17) return true;
            // Segment length comes from the IP total length, not the frame length, so Ethernet
            // padding is not summed.
            int ipOff = 14, total = (f[16] << 8) | f[17], l4 = ipOff + p.Ihl, l4len = total - p.Ihl;
            if (l4len < (p.Proto == 6 ? 20 : 8) || f.Length < ipOff + total) return false;
            int csumOff = p.Proto == 6 ? l4 + 16 : l4 + 6;
            if (p.Proto == 17 && ((f[csumOff] << 8) | f[csumOff + 1]) == 0) return true;
            f[csumOff] = 0; f[csumOff + 1] = 0;
            uint src = Ip4.Read(f, 26), dst = Ip4.Read(f, 30);
            // Pseudo-header: both addresses as 16-bit halves, protocol and segment length.
            long sum = (src >> 16) + (src & 0xFFFF) + (dst >> 16) + (dst & 0xFFFF) + p.Proto + l4len;
            for (int i = 0; i < l4len; i += 2)
                sum += (f[l4 + i] << 8) | (i + 1 < l4len ? f[l4 + i + 1] : 0);
            while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
            int cs = (int)(~sum & 0xFFFF);
            // A computed zero is sent as 0xFFFF, because zero in UDP means no checksum.
            if (p.Proto == 17 && cs == 0) cs = 0xFFFF;
            f[csumOff] = (byte)(cs >> 8); f[csumOff + 1] = (byte)cs;
            return true;
        }

        /// <summary>
        /// Writes a source port (offset 0) or destination port (offset 2) and keeps Pkt in step.
        /// The length check requires the frame to reach the checksum field: 18 bytes into TCP, 8
        /// into UDP.
        /// </summary>
        private static void SetPort(byte[] f, Pkt p, bool dst, int nv)
        {
            if (p.Proto != 6 && p.Proto != 17) return;
            int l4 = 14 + p.Ihl, off = l4 + (dst ? 2 : 0);
            if (f.Length < (p.Proto == 6 ? l4 + 18 : l4 + 8)) return;
            int old = (f[off] << 8) | f[off + 1];
            if (old == nv) return;
            f[off] = (byte)(nv >> 8); f[off + 1] = (byte)nv;
            if (dst) p.Dport = nv; else p.Sport = nv;
            if (FullL4Checksum(f, p)) return;   // Länge nicht prüfbar → Inkrement reicht
            int csumOff = p.Proto == 6 ? l4 + 16 : l4 + 6;
            int cs = (f[csumOff] << 8) | f[csumOff + 1];
            if (p.Proto == 17 && cs == 0) return;   // UDP ohne Prüfsumme
            // Incremental update: new checksum = ~(~old checksum + ~old value + new value), folded
            // to 16 bits.
            long sum = (~cs & 0xFFFF) + (~old & 0xFFFF) + nv;
            while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
            int ncs = (int)(~sum & 0xFFFF);
            if (p.Proto == 17 && ncs == 0) ncs = 0xFFFF;
            f[csumOff] = (byte)(ncs >> 8); f[csumOff + 1] = (byte)ncs;
        }

        // IP-Adresse + inkrementelle L4-Prüfsumme (RFC 1624) auf echter Netzadresse nachziehen
        private static void SetAddr(byte[] f, Pkt p, int off, uint nv)
        {
            uint old = Ip4.Read(f, off);
            if (old == nv) return;
            Ip4.Write(f, off, nv);
            if (off == 26) p.Src = nv; else p.Dst = nv;
            if (FullL4Checksum(f, p)) return;
            int csumOff = p.Proto == 6 ? 14 + p.Ihl + 16 :
                          p.Proto == 17 ? 14 + p.Ihl + 6 : -1;
            if (csumOff < 0 || f.Length < csumOff + 2) return;
            int cs = (f[csumOff] << 8) | f[csumOff + 1];
            if (p.Proto == 17 && cs == 0) return;   // UDP ohne Prüfsumme
            // The address enters the update as two 16-bit words, removing both old halves and
            // adding both new ones.
            long sum = (~cs & 0xFFFF) + (~(old >> 16) & 0xFFFF) + (~(old & 0xFFFF) & 0xFFFF)
                     + (nv >> 16) + (nv & 0xFFFF);
            while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
            int ncs = (int)(~sum & 0xFFFF);
            if (p.Proto == 17 && ncs == 0) ncs = 0xFFFF;
            f[csumOff] = (byte)(ncs >> 8); f[csumOff + 1] = (byte)ncs;
        }

        // ============================== Routing ==============================

        private static void HandleIp(NetCfg c, byte[] f)
        {
            // The destination MAC identifies the ingress SVI, and with it the switch and VLAN.
            Svi ingressSvi = null;
            foreach (var s in c.AllSvis) if (SameBytes(f, 0, s.Mac)) { ingressSvi = s; break; }
            if (ingressSvi == null) return;
            var sw = c.Switches.Find(x => x.Id == ingressSvi.Sw);
            if (sw == null) return;

            var p = new Pkt();
            // IHL counts 32-bit words, so 0x45 gives 20 bytes.
            p.Ihl = (f[14] & 0x0F) * 4;
            if (p.Ihl < 20 || f.Length < 14 + p.Ihl) return;
            p.Proto = f[23];
            p.Src = Ip4.Read(f, 26);
            p.Dst = Ip4.Read(f, 30);
            int l4 = 14 + p.Ihl;
            if ((p.Proto == 6 || p.Proto == 17) && f.Length >= l4 + 4)
            {
                p.Sport = (f[l4] << 8) | f[l4 + 1];
                p.Dport = (f[l4 + 2] << 8) | f[l4 + 3];
            }
            if (p.Proto == 1 && f.Length >= l4 + 8)
                p.Sport = p.Dport = (f[l4 + 4] << 8) | f[l4 + 5];

            // an die eigene Schnittstelle
            bool nat = sw.HasNat && (natFlows.ContainsKey(sw.Id + "|" + p.Key) || FindDnat(sw, ingressSvi, p) != null);
            if (!nat)
            {
                foreach (var si in sw.Svis)
                    if (si.Ip == p.Dst)
                    {
                        // Only echo requests (type 8) get an answer; other traffic to an SVI
                        // address is dropped without a log entry.
                        if (p.Proto == 1 && f.Length > l4 && f[l4] == 8) EchoReply(f, ingressSvi, p);
                        return;
                    }
            }

            // wer angekommen ist, muss dort laut Planung sein
            HostCfg src;
            // A planned source must arrive on exactly the switch and VLAN it is planned on;
            // otherwise the frame is logged and dropped.
            if (c.Hosts.TryGetValue(p.Src, out src) && (src.Down || src.Sw != ingressSvi.Sw || src.Vlan != ingressSvi.Vlan))
            {
                Log(p, false, src.Name + " liegt laut Planung nicht in VLAN " + ingressSvi.Vlan + " von " + sw.Name, "–");
                return;
            }
            Forward(c, sw, ingressSvi, f, p, 0);
        }

        /// <summary>
        /// Recursion depth counts switch-to-switch hops; beyond 4 the frame is dropped silently.
        /// </summary>
        private static void Forward(NetCfg c, SwCfg sw, Svi vin, byte[] f, Pkt p, int depth)
        {
            if (depth > 4) return;
            if (!sw.Routing) { Log(p, false, sw.Name + ": Routing zwischen VLANs ist ausgeschaltet", "–"); return; }
            // The originals are kept so NAT notes can show them and so a NAT flow is recorded only
            // when something changed.
            uint origSrc = p.Src, origDst = p.Dst;
            int origDport = p.Dport;

            // --- NAT: Antwort eines umgeschriebenen Flusses wird zurückübersetzt,
            //     sonst greift die erste passende Destination-NAT-Regel ---
            int newDport = 0;
            NatFlow flow = null;
            uint revDst = 0;
            bool applyRev = false;
            if (sw.HasNat)
            {
                NatFlow act;
                NatD hit;
                // A hit means a reply to a translated flow. The destination goes back to the
                // original sender at once. The source and source port are restored only after
                // routing and the firewall, so rules see the reply's real source.
                if (natFlows.TryGetValue(sw.Id + "|" + p.Key, out act))
                {
                    flow = act; act.Seen = DateTime.UtcNow;
                    if (p.Dst != act.Src0) SetAddr(f, p, 30, act.Src0);
                    if (p.Src != act.Dst0) { revDst = act.Dst0; applyRev = true; }
                    if (act.DPort0 != 0 && p.Sport != act.DPort0) newDport = act.DPort0;
                    p.NatNote = Program.L("Antwort, NAT zurück: ", "Reply, NAT reversed: ", "Risposta, NAT inverso: ") + Ip4.Str(origSrc) + " → " + Ip4.Str(act.Dst0) + (newDport != 0 ? ":" + newDport : "");
                }
                else if ((hit = FindDnat(sw, vin, p)) != null)
                {
                    // NAPT rewrites address and port before the route lookup, so routing and the
                    // firewall see the internal target.
                    if (hit.IsNapt)
                    {
                        SetAddr(f, p, 30, hit.ToBase);
                        SetPort(f, p, true, hit.IPort);
                        p.NatNote = "NAPT: " + Ip4.Str(origDst) + ":" + origDport + " → " + Ip4.Str(p.Dst) + ":" + p.Dport;
                    }
                    else
                    {
                        SetAddr(f, p, 30, hit.Map(p.Dst));
                        p.NatNote = Program.L("Ziel-NAT: ", "Destination NAT: ", "NAT di destinazione: ") + Ip4.Str(origDst) + " → " + Ip4.Str(p.Dst);
                    }
                }
            }

            // 1) direkt angeschlossen
            Svi eg = null;
            // Next hop: the destination itself when directly attached, otherwise the gateway of
            // the chosen route.
            uint ndst = p.Dst;
            foreach (var s in sw.Svis) if (Ip4.Same(p.Dst, s.Ip, s.Pre)) { eg = s; break; }
            // 2) statische Route (längstes Präfix gewinnt)
            if (eg == null)
            {
                StaticRoute best = null;
                foreach (var r in sw.Routes)
                    if (Ip4.Same(p.Dst, r.Net, r.Pre) && (best == null || r.Pre > best.Pre)) best = r;
                if (best != null)
                {
                    ndst = best.Via;
                    // The gateway must itself lie in an SVI subnet of this switch; routes are not
                    // resolved recursively.
                    foreach (var s in sw.Svis) if (Ip4.Same(ndst, s.Ip, s.Pre)) { eg = s; break; }
                }
            }
            if (eg == null) { Log(p, false, sw.Name + ": keine Route zu " + Ip4.Str(p.Dst), "–"); return; }
            // The firewall applies only between different VLANs of the switch.
            if (eg.Vlan != vin.Vlan && !Firewall(sw, vin, eg, p)) return;

            // 3) Source NAT (masquerade / 1:1) nach der Firewall, vor der Zustellung
            if (sw.HasNat)
            {
                // Reply path: apply the restore deferred above (source address back to Dst0,
                // source port back to DPort0).
                if (flow != null) { if (applyRev) SetAddr(f, p, 26, revDst); if (newDport != 0) SetPort(f, p, false, newDport); }
                else
                {
                    uint newSrc = FindSnat(sw, eg, p);
                    if (newSrc != 0) SetAddr(f, p, 26, newSrc);
                    if (p.Src != origSrc || p.Dst != origDst || p.Dport != origDport)
                        natFlows[sw.Id + "|" + p.RevKey] = new NatFlow { Src0 = origSrc, Dst0 = origDst, DPort0 = (p.Dport != origDport) ? origDport : 0, Seen = DateTime.UtcNow };
                }
            }

            // 4) ans Ziel zustellen
            foreach (var other in c.AllSvis)
                if (other.Ip == ndst && other.Sw != sw.Id)
                {
                    var otherSw = c.Switches.Find(x => x.Id == other.Sw);
                    // A next hop that is another switch's SVI recurses with that SVI as ingress.
                    // TTL and MAC rewriting happen only at the switch that delivers.
                    if (otherSw != null) { Forward(c, otherSw, other, f, p, depth + 1); return; }
                }
            HostCfg dst;
            // The planned-location check applies only when the destination is delivered directly,
            // not through a gateway.
            if (ndst == p.Dst && c.Hosts.TryGetValue(p.Dst, out dst) && (dst.Down || dst.Sw != sw.Id || dst.Vlan != eg.Vlan))
            {
                Log(p, false, dst.Name + " liegt laut Planung nicht in VLAN " + eg.Vlan + " von " + sw.Name, "–");
                return;
            }
            // A TTL of 0 or 1 drops the frame without any ICMP message.
            if (f[22] <= 1) return; // TTL
            f[22]--;
            // The checksum field must be zero while the header checksum is computed.
            f[24] = 0; f[25] = 0;
            // IHL aus dem IP-Header, nicht eine feste 20 Bytes: sonst Summe über die Optionen
            int hc = Ip4.Checksum(f, 14, p.Ihl);
            f[24] = (byte)(hc >> 8); f[25] = (byte)hc;
            // The egress SVI becomes the source MAC, so the receiver learns it as its gateway.
            Array.Copy(eg.Mac, 0, f, 6, 6);
            byte[] mac;
            if (arp.TryGetValue(ndst, out mac))
            { Array.Copy(mac, 0, f, 0, 6); Send(f); }
            else
            {
                List<byte[]> q;
                if (!pending.TryGetValue(ndst, out q)) { q = new List<byte[]>(); pending[ndst] = q; }
                // A queued frame is fully rewritten except for its destination MAC, which Flush
                // fills in. Frames beyond 16 per next hop are dropped.
                if (q.Count < 16) q.Add(f);
                AskArp(eg, ndst);
            }
        }

        // Firewall: erst Conntrack (bereits zugelassen), dann die erste passende
        // Regel der Richtung, sonst die Default-Policy. verworfene Pakete: kein RST.
        private static bool Firewall(SwCfg sw, Svi vin, Svi vout, Pkt p)
        {
            // A conntrack hit in either direction refreshes the entry and allows the packet
            // without a log entry. Only newly allowed packets add an entry, under their forward
            // key, so replies match through the reverse key.
            DateTime now = DateTime.UtcNow;
            // Conntrack is kept per switch, so a flow allowed by one switch still meets the rules
            // of the next.
            string key = sw.Id + "|" + p.Key, rev = sw.Id + "|" + p.RevKey;
            if (sw.Stateful)
            {
                if (conntrack.ContainsKey(key)) { conntrack[key] = now; return true; }
                if (conntrack.ContainsKey(rev)) { conntrack[rev] = now; return true; }
            }
            string proto = p.Proto == 6 ? "tcp" : p.Proto == 17 ? "udp" : p.Proto == 1 ? "icmp" : "?";
            FwRule hit = null; int hitNo = 0;
            for (int i = 0; i < sw.Rules.Count; i++)
            {
                var r = sw.Rules[i];
                if (!r.On) continue;
                // VLAN filters compare the decimal VLAN number as a string, or "any".
                if (r.From != "any" && r.From != vin.Vlan.ToString(System.Globalization.CultureInfo.InvariantCulture)) continue;
                if (r.To != "any" && r.To != vout.Vlan.ToString(System.Globalization.CultureInfo.InvariantCulture)) continue;
                if (!Ip4.Match(r.Src, p.Src) || !Ip4.Match(r.Dst, p.Dst)) continue;
                if (r.Proto != "any" && r.Proto != proto) continue;
                // A port filter never matches ICMP, and compares only the exact decimal port
                // string.
                if (r.Port.Length > 0 && (p.Proto == 1 ||
                    r.Port != p.Dport.ToString(System.Globalization.CultureInfo.InvariantCulture))) continue;
                if (r.SPort.Length > 0 && (p.Proto == 1 ||
                    r.SPort != p.Sport.ToString(System.Globalization.CultureInfo.InvariantCulture))) continue;
                // hitNo is 1-based for display.
                hit = r; hitNo = i + 1; break;
            }
            bool allow = hit != null ? hit.Allow : sw.PolicyAllow;
            // Default-policy verdicts are always logged; rule verdicts only when the rule asks for
            // it.
            bool doLog = hit == null || hit.Log;
            if (allow && sw.Stateful) conntrack[key] = now;
            if (doLog)
            {
                string rn = hit != null ? Program.L("Regel ", "Rule ", "Regola ") + hitNo + (allow ? Program.L(" erlaubt", " allows", " consente") : Program.L(" verwirft", " drops", " scarta"))
                                        : Program.L("Standardrichtlinie „", "Default policy “", "Politica predefinita «") + (allow ? Program.L("Erlauben", "Allow", "Consenti") : Program.L("Verwerfen", "Drop", "Scarta")) + Program.L("“", "”", "»");
                Log(p, allow, sw.Name + ": " + rn + " (VLAN " + vin.Vlan + " → " + vout.Vlan + ")" + (p.NatNote.Length > 0 ? " · " + p.NatNote : ""), hit != null ? "#" + hitNo : Program.L("Std.", "Def.", "Pred."));
            }
            return allow;
        }

        // ============================== ICMP ==============================

        private static void EchoReply(byte[] f, Svi gin, Pkt p)
        {
            // The reply needs an IP total length covering at least the header plus 8 ICMP bytes,
            // all within the captured frame.
            int tot = (f[16] << 8) | f[17];
            if (tot < p.Ihl + 8 || 14 + tot > f.Length) return;
            // The reply is padded with zeros to the 60-byte Ethernet minimum.
            byte[] r = new byte[Math.Max(60, 14 + tot)];
            Array.Copy(f, 0, r, 0, 14 + tot);
            // The request's source MAC becomes the destination, and the ingress SVI MAC becomes
            // the source.
            Array.Copy(f, 6, r, 0, 6);
            Array.Copy(gin.Mac, 0, r, 6, 6);
            // Addresses are swapped, TTL is reset to 64 and the IP header checksum is recomputed.
            Ip4.Write(r, 26, p.Dst);
            Ip4.Write(r, 30, p.Src);
            r[22] = 64;
            r[24] = 0; r[25] = 0;
            int cs = Ip4.Checksum(r, 14, p.Ihl);
            r[24] = (byte)(cs >> 8); r[25] = (byte)cs;
            int icmp = 14 + p.Ihl;
            // Type 0 (echo reply) and a zeroed checksum. The code byte, identifier, sequence and
            // data are kept and covered by the new ICMP checksum.
            r[icmp] = 0; r[icmp + 2] = 0; r[icmp + 3] = 0;
            cs = Ip4.Checksum(r, icmp, tot - p.Ihl);
            r[icmp + 2] = (byte)(cs >> 8); r[icmp + 3] = (byte)cs;
            Send(r);
        }

        // ============================== ARP ==============================

        private static void AskArp(Svi from, uint ip)
        {
            DateTime last;
            // Asks at most once per second per address; frames keep queuing in pending in the
            // meantime.
            if (arpAsked.TryGetValue(ip, out last) && (DateTime.UtcNow - last).TotalMilliseconds < 1000) return;
            arpAsked[ip] = DateTime.UtcNow;
            var req = new byte[60];
            // Broadcast destination. The sender is the SVI MAC and address, and the target MAC
            // stays zero.
            for (int i = 0; i < 6; i++) req[i] = 0xFF;
            Array.Copy(from.Mac, 0, req, 6, 6);
            req[12] = 0x08; req[13] = 0x06; req[15] = 1;
            req[16] = 0x08; req[18] = 6; req[19] = 4; req[21] = 1;  // Request
            Array.Copy(from.Mac, 0, req, 22, 6);
            Ip4.Write(req, 28, from.Ip);
            Ip4.Write(req, 38, ip);
            Send(req);
        }

        private static void Flush(uint ip, byte[] mac)
        {
            List<byte[]> q;
            // The queue is removed before sending, so each frame goes out once.
            if (!pending.TryGetValue(ip, out q)) return;
            pending.Remove(ip);
            foreach (var f in q)
            {
                Array.Copy(mac, 0, f, 0, 6);
                Send(f);
            }
        }

        // ============================== Senden / Log ==============================

        // Test-Hook: Routing-/NAT-Zustand ohne Npcap zurücksetzen.
        internal static void ResetForTest()
        {
            // Clears everything resetState clears and also the ARP cache and request times.
            conntrack.Clear();
            natFlows.Clear();
            pending.Clear();
            logged.Clear();
            arp.Clear();
            arpAsked.Clear();
        }

        private static void Send(byte[] f)
        {
            byte[] tx = f;
            // Shorter frames are copied into a zero-padded 60-byte buffer; longer ones are sent as
            // they are.
            if (f.Length < 60)
            {
                // Auffüllen auf die Ethernet-Mindestlänge, sonst wirft Npcap den Frame weg
                tx = new byte[60];
                Array.Copy(f, tx, f.Length);
            }
            if (TestSend != null) { TestSend(tx); return; }   // Selbsttest ohne Adapter
            Pcap.pcap_sendpacket(handle, tx, tx.Length);
        }

        // Entscheidungen der letzten Sekunden; ACKs/Flutsegmente desselben Flusses
        // würden das Log sonst unbrauchbar machen.
        private static void Log(Pkt p, bool allow, string reason, string rule)
        {
            // The same flow key with the same verdict is broadcast at most once every 5 seconds.
            // Messages suppressed by the per-second budget are not recorded, so they can appear in
            // a later second.
            DateTime now = DateTime.UtcNow;
            string k = p.Key + "|" + allow;
            DateTime last;
            if (logged.TryGetValue(k, out last) && (now - last).TotalSeconds < 5) return;
            if ((now - logSecond).TotalSeconds >= 1) { logSecond = now; logBudget = 20; }
            if (logBudget <= 0) return;
            logBudget--;
            logged[k] = now;
            WebServer.Broadcast(new Dictionary<string, object>
            {
                { "type", "pkt" },
                { "src", Ip4.Str(p.Src) },
                { "dst", Ip4.Str(p.Dst) },
                { "proto", p.ProtoName },
                { "dport", p.Proto == 1 ? 0 : p.Dport },
                { "ok", allow },
                { "reason", reason },
                { "rule", rule }
            });
        }

        private static void Purge()
        {
            DateTime now = DateTime.UtcNow;
            // Keys are copied first because entries are removed while iterating.
            foreach (var key in new List<string>(conntrack.Keys))
                if ((now - conntrack[key]).TotalSeconds > 120) conntrack.Remove(key);
            foreach (var key in new List<string>(natFlows.Keys))
                if ((now - natFlows[key].Seen).TotalSeconds > 120) natFlows.Remove(key);
            foreach (var key in new List<string>(logged.Keys))
                if ((now - logged[key]).TotalSeconds > 10) logged.Remove(key);
            foreach (var key in new List<uint>(arpAsked.Keys))
                if ((now - arpAsked[key]).TotalSeconds > 10) arpAsked.Remove(key);
            // Queued frames are dropped on every purge regardless of age, so an unanswered address
            // holds frames for at most about 30 seconds.
            pending.Clear();  // Host nicht erreichbar? Dann stecken die Pakete still fest
        }
    }
}
