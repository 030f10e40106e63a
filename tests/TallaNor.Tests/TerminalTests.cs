/*
 * Tests the serial terminal parts. SerialTerminalInput turns typed lines into actions and tracks
 * mode and line ending, SerialTerminal sends them over a real link, SerialPortDiscovery lists
 * ports, and SerialLogSegmenter and SerialSignalParser split incoming text into log segments and
 * numeric samples. Send does what the terminal tab does, so the PTY test checks the whole path
 * from a typed line to bytes on the wire. The segmenter and parser keep a partial line between
 * Append calls until a line end or Flush completes it.
 */
using System;
using System.Linq;
using System.Text;
using TallaNor.Services;
using Xunit;

namespace TallaNor.Tests
{
    public class TerminalTests
    {
        /// <summary>
        /// What the terminal tab does with a "send" action.
        /// </summary>
        private static void Send(SerialTerminal terminal, SerialInputAction action)
        {
            // Hex actions go through SendHex, and text actions are sent as UTF-8 with the action's
            // Suffix appended.
            Assert.Equal("send", action.Type);
            if (action.HexMode) terminal.SendHex(action.Data);
            else terminal.SendText(action.Data, Encoding.UTF8, action.Suffix);
        }

        [Fact]
        public void TypedLinesReachThePeerByteForByte()
        {
            using (var pty = new PtyPair())
            using (var terminal = new SerialTerminal())
            {
                terminal.Open(pty.Port, 115200, false, false);
                var input = new SerialTerminalInput();
                var expected = new StringBuilder();
                // Each /eol command sets the suffix for the lines after it: crlf adds CR LF, cr
                // and lf add one byte each, none adds nothing. The expected bytes are built the
                // same way, so a single Received call checks all four lines and the hex bytes in
                // order.
                foreach (string ending in new[] { "crlf", "cr", "lf", "none" })
                {
                    Assert.Equal("lineEnding", input.Parse("/eol " + ending).Type);
                    Send(terminal, input.Parse("温度 " + ending));
                    expected.Append("温度 " + ending).Append(ending == "crlf" ? "\r\n" : ending == "cr" ? "\r" : ending == "lf" ? "\n" : "");
                }
                Send(terminal, input.Parse("/hex AA 55 01"));
                byte[] want = Encoding.UTF8.GetBytes(expected.ToString()).Concat(new byte[] { 0xAA, 0x55, 0x01 }).ToArray();
                Assert.Equal(want, pty.Received(want.Length));
                terminal.Close();
                Assert.False(terminal.IsOpen);
                // Once Close has run, sending throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => terminal.SendText("x", Encoding.UTF8, ""));
            }
        }

        [Fact]
        public void DiscoveryListsAUsbSerialLink()
        {
            // Picks one of nine names, ttyUSB90 to ttyUSB98, and PtyPair(name) exposes the link
            // under that name, which GetPorts must then list.
            string name = "/dev/ttyUSB" + (90 + new Random().Next(9));
            using (new PtyPair(name))
                Assert.Contains(SerialPortDiscovery.GetPorts(), p => p.PortName == name);
        }

        [Fact]
        public void InputSwitchesModesAndSendsOnce()
        {
            var input = new SerialTerminalInput();
            // The prompt shows the mode and line ending, and a new input starts in text mode with
            // CRLF.
            Assert.Equal("文本 CRLF >", input.Prompt);
            Assert.Equal("mode", input.Parse("/HEX").Type);
            Assert.Equal("HEX >", input.Prompt);
            SerialInputAction hex = input.Parse("0A 0B");
            Assert.True(hex.HexMode);
            Assert.Equal("", hex.Suffix);
            // In hex mode an action has no suffix. /text hi sends once as text with CRLF while the
            // mode stays hex.
            SerialInputAction text = input.Parse("/text hi");
            Assert.False(text.HexMode);
            Assert.Equal("\r\n", text.Suffix);
            Assert.True(input.HexMode);
            // An empty line is an error in hex mode but gives empty Data in text mode, and /hex
            // followed only by a space is an error.
            Assert.Equal("error", input.Parse("").Type);
            Assert.Equal("mode", input.Parse("/text").Type);
            Assert.Equal("", input.Parse("").Data);
            Assert.Equal("error", input.Parse("/hex ").Type);
            // An unknown ending is rejected and leaves LineEnding as crlf. Endings match in any
            // case, so NONE works and the prompt changes.
            Assert.Equal("error", input.Parse("/eol tab").Type);
            Assert.Equal("crlf", input.LineEnding);
            Assert.Equal("lineEnding", input.Parse("/eol NONE").Type);
            Assert.Equal("文本 无换行 >", input.Prompt);
            // An unknown slash command is not sent as text; its Data names /foo.
            Assert.Contains("/foo", input.Parse("/foo bar").Data);
            Assert.Equal("help", input.Parse("/help").Type);
        }

        [Fact]
        public void ParseHexAcceptsSeparatorsAndRejectsBadDigits()
        {
            // A 0x prefix and spaces, commas, dashes, semicolons and colons are skipped, and
            // digits may also run together in pairs. An odd digit count overall or in one group,
            // or a non-hex character, throws FormatException, and blank input gives an empty
            // array.
            Assert.Equal(new byte[] { 0xAA, 0x55, 0x01 }, SerialTerminal.ParseHex("0xAA,55-01"));
            Assert.Equal(new byte[] { 0xAA, 0x55 }, SerialTerminal.ParseHex("aa55"));
            Assert.Equal(new byte[] { 1, 2, 3 }, SerialTerminal.ParseHex(" 01;02:03 "));
            Assert.Empty(SerialTerminal.ParseHex("  "));
            Assert.Throws<FormatException>(() => SerialTerminal.ParseHex("AA5"));
            Assert.Throws<FormatException>(() => SerialTerminal.ParseHex("AA 555"));
            Assert.Throws<FormatException>(() => SerialTerminal.ParseHex("ZZ"));
        }

        [Fact]
        public void SegmenterCutsLinesMarkersAndLongText()
        {
            var segmenter = new SerialLogSegmenter();
            // A CR ends a line, the LF that arrives in the next Append does not make an empty
            // line, and blank lines are dropped.
            Assert.Equal(new[] { "abc" }, segmenter.Append("abc\r", null));
            Assert.Equal(new[] { "def" }, segmenter.Append("\nde", null).Concat(segmenter.Append("f\r\n\n", null)));
            // Terms split on the ASCII comma, the full-width semicolon and the ideographic comma,
            // are trimmed, and drop empty entries and case-insensitive repeats while keeping the
            // first spelling.
            string[] terms = SerialLogSegmenter.ParseFilterTerms("ERR, warn；err、 ");
            Assert.Equal(new[] { "ERR", "warn" }, terms);
            // With terms given, a line is also cut before each term in any case, with WARN matched
            // by warn, so each segment can be filtered on its own.
            Assert.Equal(new[] { "x=1 ", "ERR a ", "WARN b" }, segmenter.Append("x=1 ERR a WARN b\n", terms));
            Assert.True(SerialLogSegmenter.MatchesFilter("an error", terms));
            Assert.False(SerialLogSegmenter.MatchesFilter("x=1 ", terms));
            // An empty term list matches every segment.
            Assert.True(SerialLogSegmenter.MatchesFilter("x=1 ", new string[0]));
            // Text with no line end that is longer than MaxSegmentLength is cut at that length.
            // The rest stays buffered until Flush, and a second Flush returns nothing.
            string[] cut = segmenter.Append(new string('a', 70000), null).ToArray();
            Assert.Equal(new[] { SerialLogSegmenter.MaxSegmentLength }, cut.Select(s => s.Length));
            Assert.Equal(new[] { 70000 - SerialLogSegmenter.MaxSegmentLength }, segmenter.Flush().Select(s => s.Length));
            Assert.Empty(segmenter.Flush());
        }

        [Fact]
        public void SignalParserKeepsOnlyNumericRows()
        {
            var parser = new SerialSignalParser();
            // A row is comma-separated numbers, with spaces and exponents allowed. The trailing 4
            // has no line end, so it stays pending until the next chunk completes it as 4,5.
            Assert.Equal(new[] { 3 }, parser.Append("1.5, -2 ,3e2\r\n4").Samples.Select(s => s.ChannelCount));
            // NaN, Infinity, an empty field, plain text and a nine-value row are all dropped,
            // which leaves only 4,5.
            var batch = parser.Append(",5\nNaN\n1,Infinity\n1,,2\nhello\n1,2,3,4,5,6,7,8,9\n");
            Assert.Equal(new[] { 2 }, batch.Samples.Select(s => s.ChannelCount));
            double value;
            // TryGetChannel takes a zero-based index, so channel 1 of 4,5 is 5.
            Assert.True(batch.Samples[0].TryGetChannel(1, out value));
            Assert.Equal(5, value);
            // A lone 7 with no line end yields no data until Flush emits it as one sample.
            Assert.False(parser.Append("7").HasData);
            Assert.Equal(1, parser.Flush().Samples.Count);
            // ParseLines treats each string as a complete row and keeps the three numeric ones.
            Assert.Equal(3, SerialSignalParser.ParseLines(new[] { "1", "x", "2,3", "4" }).Samples.Count);
        }
    }
}
