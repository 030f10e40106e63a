/*
 * Reads and rewrites a chip-model record in the first 256 bytes of a firmware file. The header is
 * protected by a CRC-16 over bytes 0 to 253, stored little-endian in bytes 254 and 255. A record
 * sits either at offset 188 (magic "TXCHIP02", region up to 224) or at offset 224 (magic
 * "TXCHIP01", region up to 254). Read validates the header, checks the CRC and returns the model,
 * requiring the two records to agree when both exist. PrepareForPrf moves the model into the 188
 * region, clears the 224 region and recomputes the CRC.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TallaNor.Services
{
    public static class FirmwareChipMetadata
    {
        private static readonly HashSet<string> Models = new HashSet<string>(StringComparer.Ordinal)
        {
            "TX200F2", "TX200F4", "TX201F2", "TX201F4", "TX210F1", "TX210F2",
            "TX210F4", "TX21NF2", "TX21NF4", "TX220F1", "TX220F2", "TX221F2"
        };

        public static string Read(byte[] file) { return Read(file, false); }

        internal static string Read(byte[] file, bool prf)
        {
            // Null, short or non-"dlf" input returns null rather than throwing; in PRF mode the
            // "dlf" prefix is not required.
            if (file == null || file.Length < 256 || (!prf && Encoding.ASCII.GetString(file, 0, 3) != "dlf")) return null;
            bool hasNew = HasMarker(file, 188);
            bool hasOld = HasMarker(file, 224);
            if (!hasNew && !hasOld) return null;
            // Bytes 3 to 5 must be 5, 0 and 1, and byte 7 must be at most 10, or the file is
            // rejected.
            if (file[3] != 5 || file[4] != 0 || file[5] != 1 || file[7] > 10)
                throw new System.IO.InvalidDataException("芯片型号记录只支持 DLF v5 固件。");
            int crc = 0xffff;
            // The CRC starts at 0xFFFF and is compared with byte 254 as the low byte; stored bytes
            // 0x34 and 0x12 mean 0x1234.
            for (int i = 0; i < 254; i++) crc = FirmwareChecksum.Crc16Byte(crc, file[i]);
            if (crc != (file[254] | (file[255] << 8))) throw new System.IO.InvalidDataException("DLF 文件头校验失败，无法读取芯片型号。");
            string result = hasNew ? ReadRecord(file, 188, 224, "TXCHIP02", false) : null;
            // A PRF header accepts only the 188 record, because the 224 region is cleared when a
            // PRF is prepared.
            if (prf)
            {
                if (hasNew) return result;
                throw new System.IO.InvalidDataException("旧版 PRF 的芯片型号记录已被覆盖，请从原 DLF 重新导出。");
            }
            // When both records exist they must match exactly; the legacy value is the one
            // returned.
            if (hasOld)
            {
                string old = ReadRecord(file, 224, 254, "TXCHIP01", true);
                if (hasNew && old != result) throw new System.IO.InvalidDataException("固件包含不一致的芯片型号记录。");
                result = old;
            }
            return result;
        }

        private static bool HasMarker(byte[] file, int offset)
        {
            return Encoding.ASCII.GetString(file, offset, 6) == "TXCHIP";
        }

        private static string ReadRecord(byte[] file, int offset, int limit, string magic, bool legacy)
        {
            if (Encoding.ASCII.GetString(file, offset, 8) != magic)
                throw new System.IO.InvalidDataException("不支持的芯片型号记录版本。");
            int start = offset + 8;
            // Searches from just after the magic to the region limit; for the 224 record that is
            // bytes 232 to 253. A result of -1 (no NUL) or one equal to start (empty model) fails
            // the check below.
            int nul = Array.IndexOf(file, (byte)0, start, limit - start);
            if (nul <= start) throw new System.IO.InvalidDataException("芯片型号记录已损坏。");
            for (int i = start; i < nul; i++)
            {
                byte b = file[i];
                if (!((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '_' || b == '-' || b == '.'))
                    throw new System.IO.InvalidDataException("芯片型号记录包含无效字符。");
            }
            // Every byte from the terminating NUL to the limit must be zero, so trailing garbage
            // is rejected.
            for (int i = nul; i < limit; i++) if (file[i] != 0) throw new System.IO.InvalidDataException("芯片型号记录已损坏。");
            string model = Encoding.ASCII.GetString(file, start, nul - start);
            // Only legacy records are checked against the model list; new records need only the
            // allowed characters.
            if (legacy && !Models.Contains(model)) throw new System.IO.InvalidDataException("DLF 记录的芯片型号不受支持。");
            return model;
        }

        internal static byte[] PrepareForPrf(byte[] file)
        {
            string model = Read(file);
            // Files with no model, or with only the new record, are returned unchanged and never
            // copied.
            if (model == null || !HasMarker(file, 224)) return file;
            if (!HasMarker(file, 188))
            {
                // Writing the new record needs bytes 188 to 223 to be free, so any non-zero byte
                // there aborts the export.
                for (int i = 188; i < 224; i++)
                    if (file[i] != 0) throw new System.IO.InvalidDataException("芯片型号扩展区域已被占用，无法安全导出 PRF。");
            }
            byte[] result = (byte[])file.Clone();
            // The 66 cleared bytes cover both record regions, 188 to 253. A legacy model of at
            // most 21 characters plus the 8-byte magic fits in the 36-byte new region and still
            // leaves a NUL.
            Array.Clear(result, 188, 66);
            byte[] record = Encoding.ASCII.GetBytes("TXCHIP02" + model);
            Buffer.BlockCopy(record, 0, result, 188, record.Length);
            int crc = 0xffff;
            for (int i = 0; i < 254; i++) crc = FirmwareChecksum.Crc16Byte(crc, result[i]);
            // The recomputed CRC is stored low byte first, matching how Read checks it.
            result[254] = (byte)crc;
            result[255] = (byte)(crc >> 8);
            return result;
        }
    }
}
