/*
 * Turns one output line from the download tool into a typed message. A line that is blank, is not
 * valid JSON or is not a JSON object comes back as a log message whose text is the whole line. A
 * JSON object fills the fields from fixed keys, leaving any missing or unconvertible value null.
 * The event-args class carries a parsed message to event handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace TallaNor.Models
{
    public sealed class IapMessage
    {
        public string Type { get; private set; }
        public string Status { get; private set; }
        public string Message { get; private set; }
        public string Phase { get; private set; }
        public string Error { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool? Success { get; private set; }
        public int? Percent { get; private set; }
        public int? Code { get; private set; }
        public string Event { get; private set; }
        public int? ProgramBytes { get; private set; }
        public bool? HasKey { get; private set; }
        public string FirmwareChecksum { get; private set; }
        public string CheckedFormat { get; private set; }
        public uint? ChipId { get; private set; }
        public string KefChecksum { get; private set; }
        public string KeyMode { get; private set; }
        public string AddressName { get; private set; }
        public int? AddressMode { get; private set; }
        public string AddressValue { get; private set; }
        public string RawLine { get; private set; }
        public bool IsValidJson { get; private set; }

        public static IapMessage Parse(string line)
        {
            // The fallback values are set first, so every early return and the catch still give a
            // usable log message.
            IapMessage result = new IapMessage { RawLine = line ?? string.Empty, Type = "log", Message = line ?? string.Empty };
            if (string.IsNullOrWhiteSpace(line)) return result;
            // Any failure to deserialize ends in the catch and returns the log fallback.
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Arrays and bare values deserialize to other types, so the as-cast gives null and
                // the line stays a log message.
                Dictionary<string, object> values = serializer.DeserializeObject(line) as Dictionary<string, object>;
                if (values == null) return result;
                result.IsValidJson = true;
                result.Type = GetString(values, "type") ?? "log";
                result.Status = GetString(values, "status");
                // This replaces the fallback text, so a JSON line with no message key gets a null
                // Message.
                result.Message = GetString(values, "message");
                result.Phase = GetString(values, "phase");
                result.Error = GetString(values, "error");
                result.ErrorMessage = GetString(values, "error_msg");
                result.Success = GetBoolean(values, "success");
                result.Percent = GetInteger(values, "percent");
                result.Code = GetInteger(values, "code");
                result.Event = GetString(values, "event");
                result.ProgramBytes = GetInteger(values, "program_bytes");
                result.HasKey = GetBoolean(values, "has_key");
                result.FirmwareChecksum = GetString(values, "checksum");
                result.CheckedFormat = GetString(values, "format");
                uint chipId;
                // chip_id is read as an unsigned decimal integer; a negative, fractional or
                // non-numeric value leaves ChipId null.
                if (uint.TryParse(GetString(values, "chip_id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out chipId))
                    result.ChipId = chipId;
                result.KefChecksum = GetString(values, "kef_crc");
                result.KeyMode = GetString(values, "key_mode");
                result.AddressName = GetString(values, "name");
                result.AddressMode = GetInteger(values, "mode");
                result.AddressValue = GetString(values, "value");
                return result;
            }
            catch { return result; }
        }

        private static string GetString(IDictionary<string, object> values, string key)
        {
            object value; if (!values.TryGetValue(key, out value) || value == null) return null;
            // Numbers and booleans are converted with the invariant culture, so 1.5 stays 1.5 in
            // any locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool? GetBoolean(IDictionary<string, object> values, string key)
        {
            object value; if (!values.TryGetValue(key, out value) || value == null) return null;
            if (value is bool) return (bool)value;
            // Accepts JSON booleans, and also the strings true and false in any letter case; any
            // other value gives null.
            bool result; return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out result) ? result : (bool?)null;
        }

        private static int? GetInteger(IDictionary<string, object> values, string key)
        {
            object value; if (!values.TryGetValue(key, out value) || value == null) return null;
            int result;
            // Converts through the string form, so a fractional number such as 12.5, or a value
            // outside the int range, gives null instead of being rounded.
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : (int?)null;
        }
    }

    public sealed class IapMessageEventArgs : EventArgs
    {
        public IapMessageEventArgs(IapMessage message) { Message = message; }
        public IapMessage Message { get; private set; }
    }
}
