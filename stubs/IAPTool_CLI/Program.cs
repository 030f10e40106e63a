// Stand-in for the maker's flashing tool IAPTool_CLI.exe and for the programmer and chip behind
// it. It speaks the tool's protocol (../shared/NOTES.md): arguments as IapToolClient builds
// them, one JSON object a line on standard output, {"cmd":"stop"} on standard input. The "chip"
// receives the main program's bytes on the serial port; the last chip written through a port is
// kept in a small file in the temp folder for the info action.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace IapToolStub
{
    internal sealed class Firmware
    {
        public string Format;
        public uint ChipId;
        public uint Checksum;
        public byte[] Program;
        public int? KefCrc;
        public bool CustomerKey;
    }

    internal sealed class FirmwareException : Exception
    {
        public FirmwareException(string message) : base(message) { }
    }

    internal static class Program
    {
        private static readonly ManualResetEvent Stop = new ManualResetEvent(false);
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly TextWriter Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                options[equals < 0 ? arg : arg.Substring(0, equals)] = equals < 0 ? "" : arg.Substring(equals + 1);
            }
            new Thread(ReadCommands) { IsBackground = true }.Start();
            string action = Get(options, "--action"), kef = Get(options, "--kef");
            try
            {
                // The link-pro backend drives the programmer through the IAP library.
                if (Get(options, "--backend") == "link-pro" && !File.Exists(Get(options, "--iap-lib") ?? "")) return Result(false, "缺少烧录库", null);
                if (action == "check") return Check(Get(options, "--firmware"), kef);
                int baud;
                int.TryParse(Get(options, "--baud"), out baud);
                using (SerialPort port = OpenPort(Get(options, "--port"), baud))
                {
                    if (port == null) return 1;
                    if (action == "info") return Info(port.PortName);
                    if (action != "upgrade" && action != "verify") return Result(false, "不支持此操作", null);
                    Firmware firmware = Load(Get(options, "--firmware"), kef);
                    bool pro = Get(options, "--backend") == "link-pro";
                    if (!options.ContainsKey("--monitor")) return Round(port, firmware, action, pro) ?? 1;
                    // Monitor mode: one chip after another until stop.
                    while (!Stop.WaitOne(0))
                    {
                        Send("log", "message", "等待芯片…");
                        if (Stop.WaitOne(300) || Round(port, firmware, action, pro) == null) break;
                        Send("log", "message", "芯片已拔出");
                        if (Stop.WaitOne(300)) break;
                    }
                    return 0;
                }
            }
            catch (FirmwareException ex) { return Result(false, ex.Message, null); }
        }

        private static string Get(Dictionary<string, string> options, string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : null;
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                try
                {
                    var command = Json.DeserializeObject(line) as Dictionary<string, object>;
                    if (command != null && Equals(command["cmd"], "stop")) Stop.Set();
                }
                catch (Exception) { }
            }
        }

        private static void Send(params object[] pairs)
        {
            var message = new Dictionary<string, object> { { "type", pairs[0] } };
            for (int i = 1; i + 1 < pairs.Length; i += 2) if (pairs[i + 1] != null) message[(string)pairs[i]] = pairs[i + 1];
            lock (Output) Output.WriteLine(Json.Serialize(message));
        }

        private static int Result(bool success, string error, string detail)
        {
            Send("result", "success", success, "error", error, "error_msg", detail);
            return success ? 0 : 1;
        }

        private static SerialPort OpenPort(string name, int baud)
        {
            var port = new SerialPort(name ?? "", baud > 0 ? baud : 115200) { WriteTimeout = 3000 };
            try { port.Open(); return port; }
            catch (Exception ex)
            {
                port.Dispose();
                Result(false, "串口打开失败", "串口打开失败：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the main program in 256-byte chunks. Returns the exit code, or null when a stop
        /// ended the round, which then reports no result.
        /// </summary>
        private static int? Round(SerialPort port, Firmware firmware, string action, bool pro)
        {
            string phase = action == "verify" ? "校验中" : "写入中";
            var steps = new List<string> { "检测中", "连接中" };
            if (pro) steps.Add("推送ISP中");
            if (action == "upgrade") steps.Add("擦除中");
            steps.Add(phase);
            foreach (string step in steps)
            {
                Send("status", "status", step);
                if (Stop.WaitOne(30)) return null;
            }
            byte[] program = firmware.Program;
            for (int offset = 0; offset < program.Length; offset += 256)
            {
                if (Stop.WaitOne(0)) return null;
                int count = Math.Min(256, program.Length - offset);
                try { if (action == "upgrade") port.Write(program, offset, count); }
                catch (Exception ex) { return Result(false, "写入失败", "写入失败：" + ex.Message); }
                Send("progress", "phase", phase, "percent", (offset + count) * 100 / program.Length);
                Thread.Sleep(5);
            }
            if (action == "upgrade")
                File.WriteAllText(StatePath(port.PortName), firmware.ChipId + " " + program.Length + " " + (firmware.CustomerKey ? 1 : 0));
            return Result(true, null, null);
        }

        private static int Info(string portName)
        {
            string path = StatePath(portName);
            if (!File.Exists(path)) return Result(false, "未检测到芯片", null);
            string[] parts = File.ReadAllText(path).Split(' ');
            Send("info", "chip_id", uint.Parse(parts[0]), "program_bytes", int.Parse(parts[1]), "has_key", parts[2] == "1");
            return Result(true, null, null);
        }

        private static string StatePath(string portName)
        {
            return Path.Combine(Path.GetTempPath(), "IAPTool_CLI-stub-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(portName)).Replace('/', '_') + ".chip");
        }

        private static int Check(string path, string kef)
        {
            Firmware firmware = Load(path, kef);
            Send("file_check", "format", firmware.Format, "chip_id", firmware.ChipId, "checksum", firmware.Checksum.ToString("X8"),
                "kef_crc", firmware.KefCrc == null ? null : firmware.KefCrc.Value.ToString("X4"), "key_mode", kef == null ? "default" : "selected");
            return Result(true, null, null);
        }

        /// <summary>
        /// Reads a DLF, or a PRF through its wrapper, checks both checksums and the key binding.
        /// </summary>
        private static Firmware Load(string path, string kefPath)
        {
            byte[] file;
            try { file = File.ReadAllBytes(path); }
            catch (Exception) { throw new FirmwareException("固件文件无法读取"); }
            var firmware = new Firmware { Format = "DLF" };
            if (file.Length >= 4 && Encoding.ASCII.GetString(file, 0, 4) == "PRF1")
            {
                if (file.Length < 128 + 256 || BitConverter.ToUInt32(file, 4) != file.Length - 128) throw new FirmwareException("PRF 文件格式无效");
                byte[] image = new byte[file.Length - 128];
                Buffer.BlockCopy(file, 128, image, 0, image.Length);
                if (Crc16(image, image.Length) != BitConverter.ToUInt16(file, 8)) throw new FirmwareException("PRF 文件校验失败");
                file = image;
                firmware.Format = "PRF";
            }
            if (file.Length < 256 || Encoding.ASCII.GetString(file, 0, 3) != firmware.Format.ToLowerInvariant()) throw new FirmwareException("固件文件头无效");
            if (Crc16(file, 254) != BitConverter.ToUInt16(file, 254)) throw new FirmwareException("固件文件头校验失败");
            uint offset = BitConverter.ToUInt32(file, 28) & 0xffffff, size = BitConverter.ToUInt32(file, 32) & 0xffffff;
            if (offset < 0x100 || size == 0 || offset + (ulong)size > (ulong)file.Length) throw new FirmwareException("固件主程序对象无效");
            firmware.Program = new byte[size];
            Buffer.BlockCopy(file, (int)offset, firmware.Program, 0, (int)size);
            firmware.Checksum = BitConverter.ToUInt32(file, 40);
            if (Crc32(firmware.Program) != firmware.Checksum) throw new FirmwareException("固件主程序校验失败");
            firmware.ChipId = BitConverter.ToUInt32(file, 8);
            int marker = firmware.Format == "PRF" ? BitConverter.ToUInt16(file, 252) : 0;
            bool customer = marker != 0 && marker != 0x75F8;
            if (kefPath != null)
            {
                byte[] kef;
                try { kef = File.ReadAllBytes(kefPath); }
                catch (Exception) { throw new FirmwareException("key校验错误"); }
                if (kef.Length < 26 || kef.Length > 1048576 || Encoding.ASCII.GetString(kef, 0, 4) != "KEF1"
                    || Crc16(kef, kef.Length - 2) != BitConverter.ToUInt16(kef, kef.Length - 2)) throw new FirmwareException("key校验错误");
                firmware.KefCrc = BitConverter.ToUInt16(kef, kef.Length - 2);
                if (firmware.Format == "PRF" && marker != firmware.KefCrc) throw new FirmwareException("key校验错误");
                customer = true;
            }
            else if (customer) throw new FirmwareException("key校验错误");
            firmware.CustomerKey = customer;
            return firmware;
        }

        private static int Crc16(byte[] data, int count)
        {
            int crc = 0xffff;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        private static uint Crc32(byte[] data)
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
