/*
 * Lists serial ports for display, each labelled with a chip or adapter name. GetPorts takes port
 * names from SerialPort.GetPortNames and joins them with WMI Win32_PnPEntity records keyed by the
 * "(COMn)" in the device name. It drops ports whose PnP class is HID, mouse or keyboard, and sorts
 * the rest by port number. If the WMI query fails, ports are still listed, labelled as
 * unidentified.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace TallaNor.Services
{
    public sealed class SerialPortInfo
    {
        /// <summary>
        /// Nulls become empty strings, so display and matching code never sees null.
        /// </summary>
        public SerialPortInfo(string portName, string chipName, string deviceName, string hardwareId)
        {
            PortName = portName ?? string.Empty;
            ChipName = chipName ?? string.Empty;
            DeviceName = deviceName ?? string.Empty;
            HardwareId = hardwareId ?? string.Empty;
        }

        public string PortName { get; private set; }
        public string ChipName { get; private set; }
        public string DeviceName { get; private set; }
        public string HardwareId { get; private set; }

        public string DisplayName
        {
            get
            {
                // For example, "COM3 · CH340", or just "COM3" when no chip name is known.
                return string.IsNullOrWhiteSpace(ChipName) ? PortName : PortName + " · " + ChipName;
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public static class SerialPortDiscovery
    {
        /// <summary>
        /// Captures "COM7" from a name such as "USB Serial (COM7)".
        /// </summary>
        private static readonly Regex ComPortPattern = new Regex(@"\((COM\d+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static SerialPortInfo[] GetPorts()
        {
            Dictionary<string, DeviceDetails> deviceMap = GetWindowsDeviceMap();
            return SerialPort.GetPortNames()
                .Select(portName =>
                {
                    DeviceDetails device;
                    // Ports with no WMI record keep empty details, and IdentifyChip labels them as
                    // unidentified.
                    deviceMap.TryGetValue(portName, out device);
                    string deviceName = device == null ? string.Empty : device.Name;
                    string manufacturer = device == null ? string.Empty : device.Manufacturer;
                    string hardwareId = device == null ? string.Empty : device.HardwareId;
                    string chipName = IdentifyChip(deviceName, manufacturer, hardwareId);
                    return new SerialPortInfo(portName, chipName, deviceName, hardwareId);
                })
                .Where(port =>
                {
                    DeviceDetails device;
                    // Ports with no WMI record are kept. Only records whose class marks an input
                    // device are dropped.
                    return !deviceMap.TryGetValue(port.PortName, out device) || !IsInputDeviceClass(device.PnpClass);
                })
                .OrderBy(port => GetPortNumber(port.PortName))
                .ThenBy(port => port.PortName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private static Dictionary<string, DeviceDetails> GetWindowsDeviceMap()
        {
            // Keys ignore case, so lookups with "com3" and "COM3" match.
            var devices = new Dictionary<string, DeviceDetails>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, Manufacturer, DeviceID , PNPClass FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                using (ManagementObjectCollection devicesFound = searcher.Get())
                {
                    foreach (ManagementObject device in devicesFound)
                    {
                        using (device)
                        {
                            string name = Convert.ToString(device["Name"]);
                            Match match = ComPortPattern.Match(name ?? string.Empty);
                            if (!match.Success) continue;
                            string portName = match.Groups[1].Value;
                            // If two records name the same port, the later one overwrites the
                            // earlier.
                            devices[portName] = new DeviceDetails
                            {
                                Name = name,
                                Manufacturer = Convert.ToString(device["Manufacturer"]),
                                HardwareId = Convert.ToString(device["DeviceID"]),
                                PnpClass = Convert.ToString(device["PNPClass"])
                            };
                        }
                    }
                }
            }
            catch
            {
                // Retain basic SerialPort discovery when WMI is unavailable.
            }
            return devices;
        }

        /// <summary>
        /// Device name, manufacturer and hardware id are joined and uppercased, then tested from
        /// the most specific pattern to the most generic. An exact model token wins first, then
        /// vendor-id or family fallbacks, then a generic USB or system label. For example,
        /// "USB-SERIAL CH340G (COM3)" yields "CH340G".
        /// </summary>
        private static string IdentifyChip(string deviceName, string manufacturer, string hardwareId)
        {
            string searchable = string.Join(" ", new[] { deviceName ?? string.Empty, manufacturer ?? string.Empty, hardwareId ?? string.Empty }).ToUpperInvariant();
            if (searchable.Trim().Length == 0) return "未识别串口";

            // The word boundaries require a whole token, so the model suffix is kept but a longer
            // word containing it is not matched.
            Match wchModel = Regex.Match(searchable, @"\b(CH(?:340|341|342|343|344|347|348|9101|9102|9103|9104)[A-Z0-9]*)\b");
            if (wchModel.Success) return wchModel.Groups[1].Value;
            // This product-id check runs before the generic vendor-id fallback further down, so it
            // takes priority.
            if (searchable.Contains("PID_55D3")) return "CH343";

            Match cp210xModel = Regex.Match(searchable, @"\b(CP210[1-9][A-Z0-9]*)\b");
            if (cp210xModel.Success) return cp210xModel.Groups[1].Value;
            if (searchable.Contains("CP210") || searchable.Contains("VID_10C4")) return "CP210x";

            Match ftdiModel = Regex.Match(searchable, @"\b(FT(?:230|231|232|233|234|2232|4232)[A-Z0-9]*)\b");
            if (ftdiModel.Success) return ftdiModel.Groups[1].Value;
            if (searchable.Contains("FTDI") || searchable.Contains("VID_0403")) return "FTDI";

            if (searchable.Contains("PL2303") || searchable.Contains("VID_067B")) return "PL2303";
            if (searchable.Contains("BLUETOOTH")) return "Bluetooth";
            if (searchable.Contains("VID_1A86")) return "WCH USB串口";
            // Placed late because "USB" appears in many hardware ids that an earlier rule may
            // already have matched.
            if (searchable.Contains("USB")) return "USB串口";
            if (searchable.Contains("COMMUNICATIONS PORT")) return "系统串口";
            return "未识别串口";
        }

        private static bool IsInputDeviceClass(string pnpClass)
        {
            // Class names are trimmed and compared case-insensitively.
            string value = (pnpClass ?? string.Empty).Trim();
            return value.Equals("HIDClass", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Mouse", StringComparison.OrdinalIgnoreCase)
                || value.Equals("Keyboard", StringComparison.OrdinalIgnoreCase);
        }

        private static int GetPortNumber(string portName)
        {
            int number;
            // Concatenates every digit in the name, so "COM12" gives 12. A name with no digits, or
            // too many digits to parse, gives int.MaxValue.
            return int.TryParse(new string((portName ?? string.Empty).Where(char.IsDigit).ToArray()), out number) ? number : int.MaxValue;
        }

        private sealed class DeviceDetails
        {
            public string Name { get; set; }
            public string Manufacturer { get; set; }
            public string HardwareId { get; set; }
            public string PnpClass { get; set; }
        }
    }
}
