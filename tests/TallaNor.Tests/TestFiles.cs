using System;
using System.IO;
using System.Text;
using TallaNor.Services;

namespace TallaNor.Tests
{
    /// <summary>
    /// Builds DLF and KEF files in the layouts of ../shared/NOTES.md, in a folder of their own.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// Under Mono a running tool holds three pool threads (its two output pipes and its exit
        /// wait), and the pool injects no more on two cores, so awaits never resume without this.
        /// </summary>
        static TestFiles() { System.Threading.ThreadPool.SetMinThreads(16, 16); }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "txtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static byte[] Program(int length)
        {
            var data = new byte[length];
            for (int i = 0; i < length; i++) data[i] = (byte)(i * 7 + 3);
            return data;
        }

        /// <summary>
        /// Header, the main program (entry 0) and a 16-byte configuration object (entry 6).
        /// </summary>
        public static byte[] Dlf(byte[] program, uint chipId = 0x2001, string newModel = "TX210F2", string oldModel = null)
        {
            var file = new byte[256 + program.Length + 16];
            Encoding.ASCII.GetBytes("dlf").CopyTo(file, 0);
            file[3] = 5; file[4] = 0; file[5] = 1; file[6] = 0; file[7] = 2;
            BitConverter.GetBytes(chipId).CopyTo(file, 8);
            BitConverter.GetBytes(0x50000100u).CopyTo(file, 28);
            BitConverter.GetBytes((uint)program.Length).CopyTo(file, 32);
            BitConverter.GetBytes(Crc32(program)).CopyTo(file, 40);
            BitConverter.GetBytes(0x50000100u + (uint)program.Length).CopyTo(file, 124);
            BitConverter.GetBytes(16u).CopyTo(file, 128);
            if (newModel != null) Encoding.ASCII.GetBytes("TXCHIP02" + newModel).CopyTo(file, 188);
            if (oldModel != null) Encoding.ASCII.GetBytes("TXCHIP01" + oldModel).CopyTo(file, 224);
            program.CopyTo(file, 256);
            return Seal(file);
        }

        /// <summary>
        /// Writes the header CRC-16 at 254.
        /// </summary>
        public static byte[] Seal(byte[] file)
        {
            ushort crc = Crc16(file, 254);
            file[254] = (byte)crc; file[255] = (byte)(crc >> 8);
            return file;
        }

        public static byte[] Kef(uint keyId, byte seed)
        {
            var kef = new byte[26];
            Encoding.ASCII.GetBytes("KEF1").CopyTo(kef, 0);
            BitConverter.GetBytes(keyId).CopyTo(kef, 4);
            for (int i = 8; i < 24; i++) kef[i] = (byte)(seed + i);
            ushort crc = Crc16(kef, 24);
            kef[24] = (byte)crc; kef[25] = (byte)(crc >> 8);
            return kef;
        }

        public static string Write(string folder, string name, byte[] data)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        public static ushort Crc16(byte[] data, int count)
        {
            int crc = 0xffff;
            for (int i = 0; i < count; i++) crc = FirmwareChecksum.Crc16Byte(crc, data[i]);
            return (ushort)crc;
        }

        public static uint Crc32(byte[] data)
        {
            uint crc = 0xffffffff;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
