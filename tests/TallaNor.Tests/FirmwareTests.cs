/*
 * Checks firmware parsing and its rules in TallaNor.Services: the DLF checksum and header fields,
 * rejection of damaged DLF images, the two chip-model slots and how they are prepared for PRF,
 * operation error messages, and export file names. Each test builds its input with TestFiles
 * helpers, so the byte offsets used below (20, 28, 190, 200, 224, 300) are positions in the layout
 * that TestFiles.Dlf produces. Some edited images go through TestFiles.Seal before use and some
 * are used raw, and every one of them must still be rejected.
 */
using System;
using System.IO;
using System.Text;
using TallaNor.Services;
using Xunit;

namespace TallaNor.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void ChecksumReadsTheMainProgramOfADlf()
        {
            string folder = TestFiles.NewFolder();
            // The DLF holds the nine ASCII bytes 123456789 as its program, with native chip id
            // 0x12345678 and model TX221F2 in the header, and ReadInfo must return all three
            // unchanged.
            string path = TestFiles.Write(folder, "a.dlf", TestFiles.Dlf(Encoding.ASCII.GetBytes("123456789"), 0x12345678, "TX221F2"));
            // Pins the helper's CRC-16 of the same nine bytes to a fixed value first, so a fault
            // in TestFiles.Crc16 fails here and not as a puzzling parse error further down.
            Assert.Equal(0x4B37, TestFiles.Crc16(Encoding.ASCII.GetBytes("123456789"), 9));
            // 0xCBF43926 is the well-known CRC-32 check value of 123456789, so Read must hash only
            // the program bytes and not the header, and must format the result as 0x followed by
            // eight upper-case hex digits.
            Assert.Equal("0xCBF43926", FirmwareChecksum.Read(path));
            FirmwareFileInfo info = FirmwareChecksum.ReadInfo(path);
            Assert.Equal(FirmwareFormat.Dlf, info.Format);
            Assert.Equal(0x12345678u, info.NativeChipId);
            Assert.Equal("TX221F2", info.ChipModel);
            // A DLF reports no key binding; DefaultKey and CustomerKey appear only on exported PRF
            // files.
            Assert.Equal(FirmwareBinding.None, info.Binding);
        }

        [Fact]
        public void ChecksumRejectsBrokenFiles()
        {
            string folder = TestFiles.NewFolder();
            // One valid image with a 64-byte program is the base, and each case edits its own
            // clone, so one change never carries into the next.
            byte[] good = TestFiles.Dlf(TestFiles.Program(64));
            // The cases are a 255-byte all-zero file, a changed first byte, one flipped bit at
            // offset 20, two different values written with BitConverter at offset 28, and one
            // flipped bit at offset 300.
            var broken = new Func<byte[], byte[]>[]
            {
                f => new byte[255],
                f => { f[0] = (byte)'x'; return TestFiles.Seal(f); },
                f => { f[20] ^= 1; return f; },
                f => { BitConverter.GetBytes(0x5000FF00u).CopyTo(f, 28); return TestFiles.Seal(f); },
                f => { BitConverter.GetBytes(0x500000F0u).CopyTo(f, 28); return TestFiles.Seal(f); },
                f => { f[300] ^= 1; return f; },
            };
            // Every case writes to the same b.dlf, which replaces the previous damaged file before
            // ReadInfo reads it.
            foreach (var change in broken)
            {
                string path = TestFiles.Write(folder, "b.dlf", change((byte[])good.Clone()));
                Assert.Throws<InvalidDataException>(() => FirmwareChecksum.ReadInfo(path));
            }
        }

        [Fact]
        public void ChipModelComesFromEitherSlotAndMustAgree()
        {
            // The model may sit in the newer slot, the older slot, or both; Read returns the one
            // that is present, returns the shared value when both agree, and returns null when
            // neither is set.
            byte[] program = TestFiles.Program(32);
            Assert.Equal("TX210F2", FirmwareChipMetadata.Read(TestFiles.Dlf(program, newModel: "TX210F2")));
            Assert.Equal("TX200F4", FirmwareChipMetadata.Read(TestFiles.Dlf(program, newModel: null, oldModel: "TX200F4")));
            Assert.Equal("TX200F4", FirmwareChipMetadata.Read(TestFiles.Dlf(program, newModel: "TX200F4", oldModel: "TX200F4")));
            Assert.Null(FirmwareChipMetadata.Read(TestFiles.Dlf(program, newModel: null)));
            // Slots that disagree throw InvalidDataException rather than Read picking one, and an
            // older slot holding TX999 on its own is rejected as well.
            Assert.Throws<InvalidDataException>(() => FirmwareChipMetadata.Read(TestFiles.Dlf(program, newModel: "TX210F2", oldModel: "TX200F4")));
            Assert.Throws<InvalidDataException>(() => FirmwareChipMetadata.Read(TestFiles.Dlf(program, newModel: null, oldModel: "TX999")));
            // Writing '!' at offset 200 and then passing the image through Seal makes Read throw
            // InvalidDataException.
            byte[] corrupt = TestFiles.Dlf(program);
            corrupt[200] = (byte)'!';
            Assert.Throws<InvalidDataException>(() => FirmwareChipMetadata.Read(TestFiles.Seal(corrupt)));
        }

        [Fact]
        public void PrepareForPrfMovesAnOlderRecordToTheNewerSlot()
        {
            byte[] plain = TestFiles.Dlf(TestFiles.Program(32));
            // When no record needs moving, PrepareForPrf returns the very same array and makes no
            // copy.
            Assert.Same(plain, FirmwareChipMetadata.PrepareForPrf(plain));
            byte[] old = TestFiles.Dlf(TestFiles.Program(32), newModel: null, oldModel: "TX201F4");
            // With only an older record, the result is a new array: the input still has TXCHIP01
            // at offset 224, the result has 30 zero bytes there, and Read(prepared, true) finds
            // the model.
            byte[] prepared = FirmwareChipMetadata.PrepareForPrf(old);
            Assert.NotSame(old, prepared);
            Assert.Equal("TXCHIP01", Encoding.ASCII.GetString(old, 224, 8));
            Assert.Equal(new byte[30], new ArraySegment<byte>(prepared, 224, 30));
            Assert.Equal("TX201F4", FirmwareChipMetadata.Read(prepared, true));
            byte[] occupied = TestFiles.Dlf(TestFiles.Program(32), newModel: null, oldModel: "TX201F4");
            // Setting byte 190 in the image named occupied makes PrepareForPrf throw
            // InvalidDataException instead of returning a moved copy.
            occupied[190] = 1;
            Assert.Throws<InvalidDataException>(() => FirmwareChipMetadata.PrepareForPrf(TestFiles.Seal(occupied)));
        }

        [Fact]
        public void GetErrorFollowsTheOperationRules()
        {
            // The arguments are the file path, two flags, the operation, the programmer and an
            // optional binding, and each call shows which message a given combination gets.
            Assert.Equal("未知烧录器", FirmwareOperation.GetError("a.dlf", false, false, "upgrade", "Other"));
            Assert.Equal("不支持此操作", FirmwareOperation.GetError("a.dlf", false, false, "erase", "TX_Link"));
            Assert.Equal("请选择 DLF 或 PRF 固件", FirmwareOperation.GetError("a.bin", false, false, "upgrade", "TX_Link"));
            // Upload on TX_Link is refused even for a PRF, while TX_Link_pro refuses a DLF upload
            // unless both flags are set.
            Assert.Equal("固件装载需要 TX_Link Pro", FirmwareOperation.GetError("a.prf", false, false, "upload", "TX_Link"));
            // A PRF bound to a customer key needs the first flag, but a DefaultKey PRF passes with
            // both flags off.
            Assert.Equal("请启用KEY", FirmwareOperation.GetError("a.prf", false, false, "upgrade", "TX_Link", FirmwareBinding.CustomerKey));
            Assert.Null(FirmwareOperation.GetError("a.prf", false, false, "upgrade", "TX_Link", FirmwareBinding.DefaultKey));
            // A DLF with the first flag set but not the second asks for a valid KEF; with both
            // flags set the same kind of request passes.
            Assert.Equal("请选择有效 KEF", FirmwareOperation.GetError("a.dlf", true, false, "upgrade", "TX_Link"));
            Assert.Equal("PRF 仅支持烧录和装载", FirmwareOperation.GetError("a.prf", false, false, "verify", "TX_Link"));
            Assert.Null(FirmwareOperation.GetError("a.dlf", true, true, "verify", "TX_Link"));
            Assert.Equal("固件装载仅支持 PRF", FirmwareOperation.GetError("a.dlf", false, false, "upload", "TX_Link_pro"));
            Assert.Null(FirmwareOperation.GetError("a.dlf", true, true, "upload", "TX_Link_pro"));
        }

        [Fact]
        public void ExportFileNameStripsEarlierStamps()
        {
            // Only Checksum is set, and the name is built from the base name, an underscore, the
            // date as yyyyMMdd and the checksum in parentheses, always ending in .prf.
            var info = new FirmwareFileInfo { Checksum = "0x1A2B3C4D" };
            var date = new DateTime(2026, 12, 15);
            Assert.Equal("fw_20261215(0x1A2B3C4D).prf", FirmwareOperation.ExportFileName(Path.Combine("x", "fw.dlf"), info, date));
            // A trailing _date(checksum) stamp and a -timestamp(hex) part from earlier exports are
            // both removed before the new stamp is added.
            Assert.Equal("fw_20261215(0x1A2B3C4D).prf", FirmwareOperation.ExportFileName("fw_20250101(0xAAAAAAAA)-202501011200(BBBBBBBB).dlf", info, date));
            // _1(0x1A2B3C4D) has no eight-digit date, so it is not removed as a stamp and stays in
            // the name.
            Assert.Equal("fw_1(0x1A2B3C4D)_20261215(0x1A2B3C4D).prf", FirmwareOperation.ExportFileName("fw_1(0x1A2B3C4D).dlf", info, date));
        }
    }
}
