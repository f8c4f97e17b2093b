/*
 * Defines the data model of a simulated network: firewall rules, gateway interfaces, static
 * routes, NAT rules and NAT state, per-device and per-host configuration, and a parsed IPv4
 * packet. Ip4 helpers work on addresses held as uint values with the first octet in the high byte.
 * Most classes are plain field holders; behaviour lives in Ip4 and in a few computed members such
 * as NatD.Map, SwCfg.HasNat and Pkt's keys.
 */
using System;
using System.Collections.Generic;

namespace SecNetLabor
{
    // ---- Firewall: Policy-Regeln -----------------------------------------
    internal class FwRule
    {
        public bool On, Log, Allow;
        public string From, To, Src, Dst, Proto;
        public string Port, SPort;
    }

    // ---- VLAN-Gateway (SVI) / Routed Port --------------------------------
    internal class Svi
    {
        public string Sw;
        public int Vlan, Pre;
        public uint Ip;
        public byte[] Mac;
    }

    // ---- statische Route --------------------------------------------------
    internal class StaticRoute
    {
        public uint Net;
        public int Pre;
        public uint Via;
    }

    // ---- NAT-Regeln je Gerät ---------------------------------------------
    internal class NatD                       // DNAT: PAT + Portfreigabe
    {
        public string Zone, Src;
        public uint FromBase, ToBase;          // Basisadressen der Netze
        public int Pre;
        public bool IsNapt;
        public int Proto, EPort, IPort;
        public uint Map(uint ip) { return (ToBase + (ip & ~Ip4.Mask(Pre))); }
    }
    internal class NatS                        // SNAT + Masquerade
    {
        public string Zone, FromSpec;
        public uint FromBase, ToBase;
        public int Pre;
        public bool Masq;
    }
    internal class NatFlow
    {
        public uint Src0, Dst0;
        public int DPort0;
        public DateTime Seen;
    }

    // ---- Geräte-OS -------------------------------------------------------
    internal class SwCfg
    {
        public string Id, Name;
        public bool Routing, Stateful, PolicyAllow;
        public List<FwRule> Rules = new List<FwRule>();
        public List<StaticRoute> Routes = new List<StaticRoute>();
        public List<Svi> Svis = new List<Svi>();
        public List<NatD> DNat = new List<NatD>();
        public List<NatS> SNat = new List<NatS>();
        /// <summary>
        /// True when the device has at least one DNAT or SNAT rule.
        /// </summary>
        public bool HasNat { get { return DNat.Count + SNat.Count > 0; } }
    }
    internal class HostCfg
    {
        public uint Ip;
        public string Name, Sw;
        public int Vlan;
        public bool Down;
    }
    internal class NetCfg
    {
        public List<SwCfg> Switches = new List<SwCfg>();
        /// <summary>
        /// Keyed by the host's IPv4 address, so there is one entry per address.
        /// </summary>
        public Dictionary<uint, HostCfg> Hosts = new Dictionary<uint, HostCfg>();
        public List<Svi> AllSvis = new List<Svi>();
    }

    // ---- der geparste IPv4-Frame -----------------------------------------
    internal class Pkt
    {
        public uint Src, Dst;
        public int Proto, Sport, Dport, Ihl;
        public string NatNote = "";
        /// <summary>
        /// Flow key built from protocol, source and destination with their ports, with addresses
        /// written as decimal uint values. RevKey swaps the endpoints, so a reply packet's Key
        /// equals the request's RevKey.
        /// </summary>
        public string Key { get { return Proto + "|" + Src + "|" + Sport + "|" + Dst + "|" + Dport; } }
        public string RevKey { get { return Proto + "|" + Dst + "|" + Dport + "|" + Src + "|" + Sport; } }
        public string ProtoName
        {
            get
            {
                switch (Proto)
                {
                    case 6: return "TCP"; case 17: return "UDP"; case 1: return "ICMP";
                    // Protocols other than TCP, UDP and ICMP are shown by number, for example "IP
                    // 47".
                    default: return "IP " + Proto;
                }
            }
        }
    }

    // ---- IPv4-Helfer ------------------------------------------------------
    internal static class Ip4
    {
        public static bool TryParse(string s, out uint ip)
        {
            ip = 0;
            if (s == null) return false;
            var p = s.Trim().Split('.');
            if (p.Length != 4) return false;
            for (var i = 0; i < 4; i++)
            {
                int v;
                if (!int.TryParse(p[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out v) || v > 255) return false;
                ip = (ip << 8) | (uint)v;
            }
            return true;
        }
        /// <summary>
        /// Prefix 0 is handled separately because C# treats a uint shift by 32 as a shift by 0,
        /// which would give an all-ones mask.
        /// </summary>
        public static uint Mask(int p) { return p == 0 ? 0u : (uint.MaxValue << (32 - p)); }
        public static int MaskToPrefix(string s)
        {
            uint m;
            if (!TryParse(s, out m)) return -1;
            int p = 0;
            while (p < 32 && (m & (0x80000000u >> p)) != 0) p++;
            return Mask(p) == m ? p : -1;
        }
        public static bool Same(uint a, uint b, int p) { return (a & Mask(p)) == (b & Mask(p)); }
        public static string Str(uint ip)
        {
            return (ip >> 24) + "." + ((ip >> 16) & 255) + "." + ((ip >> 8) & 255) + "." + (ip & 255);
        }
        // "any" | einzelne IP | CIDR
        public static bool Match(string spec, uint ip)
        {
            spec = (spec ?? "").Trim();
            // An empty, null or "any" spec matches every address. A malformed address, or a prefix
            // outside 0..32, matches none.
            if (spec.Length == 0 || spec == "any") return true;
            var sl = spec.IndexOf('/');
            uint net;
            if (sl >= 0)
            {
                int p;
                if (!TryParse(spec.Substring(0, sl), out net)) return false;
                if (!int.TryParse(spec.Substring(sl + 1), out p) || p < 0 || p > 32) return false;
                return Same(net, ip, p);
            }
            return TryParse(spec, out net) && net == ip;
        }
        /// <summary>
        /// Reads four bytes at offset o as a big-endian address, the byte order IPv4 headers use;
        /// Write below is its inverse.
        /// </summary>
        public static uint Read(byte[] f, int o)
        {
            return ((uint)f[o] << 24) | ((uint)f[o + 1] << 16) | ((uint)f[o + 2] << 8) | f[o + 3];
        }
        public static void Write(byte[] f, int o, uint v)
        {
            f[o] = (byte)(v >> 24); f[o + 1] = (byte)(v >> 16); f[o + 2] = (byte)(v >> 8); f[o + 3] = (byte)v;
        }
        // Ones'-complement-Checksumme über len Bytes ab off.
        public static int Checksum(byte[] b, int off, int len)
        {
            long sum = 0;
            // Sums 16-bit big-endian words, padding an odd final byte with zero, folds carries
            // back into the low 16 bits and returns the complement. Over a header whose checksum
            // field is already correct, the result is 0.
            for (var i = 0; i < len; i += 2)
                sum += (b[off + i] << 8) | (i + 1 < len ? b[off + i + 1] : 0);
            while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
            return (int)(~sum & 0xFFFF);
        }
    }
}
