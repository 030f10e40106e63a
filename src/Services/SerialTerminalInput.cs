/*
 * Interprets one line typed at the serial terminal prompt, turning plain text into a send action
 * and slash-prefixed words into commands. HexMode and LineEnding persist between calls and decide
 * how plain lines are sent; /hex, /text and /eol change them. Each result is a SerialInputAction
 * whose Type string tells the caller what to do, with Data holding the payload or the error
 * message.
 */
using System;

namespace TallaNor.Services
{
    public sealed class SerialTerminalInput
    {
        public bool HexMode { get; set; }
        public string LineEnding { get; set; } = "crlf";

        public string Prompt
        {
            get { return HexMode ? "HEX >" : "文本 " + LineEndingLabel + " >"; }
        }

        public string LineEndingLabel
        {
            // Any value other than "none" is shown uppercased, so "crlf" reads as "CRLF".
            get { return LineEnding == "none" ? "无换行" : LineEnding.ToUpperInvariant(); }
        }

        public SerialInputAction Parse(string line)
        {
            line = line ?? string.Empty;
            // Any line starting with "/" is a command, so text beginning with a slash can be sent
            // only through "/text".
            if (!line.StartsWith("/", StringComparison.Ordinal))
                return Send(line, HexMode, LineEnding);

            int separator = line.IndexOf(' ');
            // Only the first word is matched, ignoring case; the rest, untrimmed, is the argument.
            string command = (separator < 0 ? line : line.Substring(0, separator)).ToLowerInvariant();
            string arguments = separator < 0 ? string.Empty : line.Substring(separator + 1);

            switch (command)
            {
                case "/hex":
                case "/text":
                    bool hex = command == "/hex";
                    // Without arguments the command switches the mode. With arguments it sends
                    // once in that mode and leaves HexMode unchanged, so "/hex AA 55" sends hex
                    // even in text mode. "/hex " with only a trailing space counts as an empty hex
                    // send and returns an error.
                    if (separator < 0)
                    {
                        HexMode = hex;
                        return new SerialInputAction("mode");
                    }
                    return Send(arguments, hex, hex ? "none" : LineEnding);

                case "/eol":
                    string ending = arguments.Trim().ToLowerInvariant();
                    // Anything else returns an error and leaves LineEnding unchanged.
                    if (ending != "none" && ending != "cr" && ending != "lf" && ending != "crlf")
                        return Error("换行设置必须是 none、cr、lf 或 crlf。");
                    LineEnding = ending;
                    return new SerialInputAction("lineEnding");

                case "/help":
                    return new SerialInputAction("help");
                case "/status":
                    return new SerialInputAction("status");
                case "/clear":
                    return new SerialInputAction("clear");

                default:
                    return Error("未知终端命令：" + command + "。输入 /help 查看帮助。");
            }
        }

        private static SerialInputAction Send(string data, bool hex, string ending)
        {
            // Hex sends never add a line ending, whatever the current setting.
            if (hex && string.IsNullOrWhiteSpace(data))
                return Error("HEX 数据不能为空，例如：/hex AA 55 01。");

            return new SerialInputAction("send")
            {
                Data = data,
                HexMode = hex,
                LineEnding = hex ? "none" : ending
            };
        }

        private static SerialInputAction Error(string message)
        {
            return new SerialInputAction("error") { Data = message };
        }
    }

    public sealed class SerialInputAction
    {
        public SerialInputAction(string type) { Type = type; }
        public string Type { get; private set; }
        public string Data { get; set; }
        public bool HexMode { get; set; }
        public string LineEnding { get; set; }

        /// <summary>
        /// Maps the stored ending to its characters; "none" or any unknown value gives an empty
        /// suffix.
        /// </summary>
        public string Suffix
        {
            get
            {
                switch (LineEnding)
                {
                    case "cr": return "\r";
                    case "lf": return "\n";
                    case "crlf": return "\r\n";
                    default: return string.Empty;
                }
            }
        }
    }
}
