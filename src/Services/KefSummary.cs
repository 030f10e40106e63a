/*
 * Holds a KEF file's CRC and identifier; ToString returns a fixed status text.
 */
namespace TallaNor.Services
{
    public sealed class KefSummary
    {
        public uint Crc { get; internal set; }
        public string Id { get; internal set; }
        public override string ToString() { return "校验通过"; }
    }
}
