/*
 * Holds what was read from a firmware file; every property except Checksum and ChipModel can only
 * be set within this assembly.
 */
namespace TallaNor.Services
{
    public sealed class FirmwareFileInfo
    {
        public string Checksum { get; set; }
        public string ChipModel { get; set; }
        public FirmwareFormat Format { get; internal set; }
        public uint NativeChipId { get; internal set; }
        public FirmwareBinding Binding { get; internal set; }
        public ushort? KefCrc { get; internal set; }
    }
}
