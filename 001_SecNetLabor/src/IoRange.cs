/*
 * Plain data record for one range entry, without any behavior.
 */
namespace SecNetLabor
{
    internal class IoRange
    {
        public string Id;
        public string Plc;
        public string OkBit;
        public int InStart;
        public int InLen;
        public bool Active;
    }
}
