/*
 * Parses byte, word and double-word addresses, written as an area letter, a size letter B, W or D
 * and an offset, together with a data type. The result is an area, an offset and a length in
 * bytes. The type must match the size letter: byte needs B, int needs W, and dint, real and time
 * need D, so MW4 as real is rejected. Key joins address and type, and the bridge uses it to track
 * and report each watched word.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Siemens.Simatic.Simulation.Runtime;

namespace PlcsimBridge
{
    // "MW0" / "EW2" / "AD4" -> Instanz-Bytebereich
    class WordAddr
    {
        static readonly Regex Pattern =
            new Regex(@"^([EAM])([BWD])(\d{1,3})$", RegexOptions.IgnoreCase);
        static readonly Dictionary<string, int> SizeBytes = new Dictionary<string, int>
        {
            { "B", 1 }, { "W", 2 }, { "D", 4 }
        };
        static readonly Dictionary<string, string> DtypeSuffix = new Dictionary<string, string>
        {
            { "byte", "B" }, { "int", "W" }, { "dint", "D" }, { "real", "D" }, { "time", "D" }
        };

        public string Text;
        public string Dtype;
        public EArea Area;
        public uint Offset;
        public int Bytes;

        /// <summary>
        /// Same form as a watch token, for example "MD4:real".
        /// </summary>
        public string Key { get { return Text + ":" + Dtype; } }

        public static bool TryParse(string addrText, string dtype, out WordAddr addr)
        {
            addr = null;
            string want;
            if (dtype == null || !DtypeSuffix.TryGetValue(dtype.ToLowerInvariant(), out want))
                return false;
            Match m = Pattern.Match(addrText ?? "");
            if (!m.Success) return false;
            string suffix = m.Groups[2].Value.ToUpperInvariant();
            if (suffix != want) return false;
            addr = new WordAddr();
            addr.Dtype = dtype.ToLowerInvariant();
            char a = char.ToUpperInvariant(m.Groups[1].Value[0]);
            addr.Area = a == 'E' ? EArea.Input : a == 'A' ? EArea.Output : EArea.Marker;
            addr.Offset = uint.Parse(m.Groups[3].Value);
            addr.Bytes = SizeBytes[suffix];
            // Both letters are stored upper-case, so "mw4" and "MW4" give the same text.
            addr.Text = a + suffix + m.Groups[3].Value;
            return true;
        }

        public static bool TryParseToken(string token, out WordAddr addr)
        {
            addr = null;
            int idx = token.IndexOf(':');
            if (idx < 0) return false;
            // Splits at the first colon: "MW4:int" gives address "MW4" and type "int"; a token
            // without a colon fails.
            return TryParse(token.Substring(0, idx), token.Substring(idx + 1), out addr);
        }

        public IIOArea AreaOf(IInstance inst)
        {
            if (Area == EArea.Input) return inst.InputArea;
            if (Area == EArea.Output) return inst.OutputArea;
            return inst.MarkerArea;
        }
    }
}
