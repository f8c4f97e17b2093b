/*
 * Parses a bit address into an area, a byte offset and a bit number, and maps that area onto the
 * matching input, output or marker image of an instance. The address is an area letter E, A or M,
 * an offset of up to three digits and a bit from 0 to 7.
 */
using System.Text.RegularExpressions;
using Siemens.Simatic.Simulation.Runtime;

namespace PlcsimBridge
{
    // "E0.0" / "A12.5" / "M3.7" -> Instanz-Bitbereich
    class Addr
    {
        static readonly Regex Pattern =
            new Regex(@"^([EAM])(\d{1,3})\.([0-7])$", RegexOptions.IgnoreCase);

        public string Text;
        public EArea Area;
        public uint Offset;
        public byte Bit;

        public static bool TryParse(string text, out Addr addr)
        {
            addr = null;
            Match m = Pattern.Match(text);
            if (!m.Success) return false;
            char a = char.ToUpperInvariant(m.Groups[1].Value[0]);
            addr = new Addr
            {
                Area = a == 'E' ? EArea.Input : a == 'A' ? EArea.Output : EArea.Marker,
                Offset = uint.Parse(m.Groups[2].Value),
                Bit = byte.Parse(m.Groups[3].Value),
                Text = a + m.Groups[2].Value + "." + m.Groups[3].Value
            };
            return true;
        }

        public IIOArea AreaOf(IInstance inst)
        {
            if (Area == EArea.Input) return inst.InputArea;
            if (Area == EArea.Output) return inst.OutputArea;
            return inst.MarkerArea;
        }
    }
}
