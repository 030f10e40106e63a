/*
 * Runs the serial terminal tab. Chunks from SerialTerminal are decoded by one shared UTF-8 decoder
 * and passed to the UI thread. There the segmenter turns them into log lines, shown if they match
 * the current filter, and the signal parser turns them into samples kept in _samples and pushed to
 * an open plot window. Closing the port queues a flush of both, so held text is still shown. Lines
 * typed into the input box become sends or slash commands through SerialTerminalInput.
 * RefreshPortsAsync is shared with the firmware tab.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TallaNor.Models;
using TallaNor.Services;

namespace TallaNor
{
    /// <summary>
    /// The serial terminal tab: received text goes to the log through the segmenter and filter,
    /// and to the signal parser, whose samples are kept for the plot window.
    /// </summary>
    public partial class MainWindow
    {
        private readonly SerialTerminal _terminal = new SerialTerminal();
        private readonly SerialTerminalInput _terminalInput = new SerialTerminalInput();
        private readonly SerialLogSegmenter _segmenter = new SerialLogSegmenter();
        private readonly SerialSignalParser _signalParser = new SerialSignalParser();
        /// <summary>
        /// Every parsed or imported sample is kept here until the plot window asks to clear.
        /// ChannelValues reads from this list.
        /// </summary>
        private readonly List<SignalSample> _samples = new List<SignalSample>();
        /// <summary>
        /// One decoder for the whole stream, so a character split across two chunks is kept.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// At most one plot window exists. It is set back to null when the window closes.
        /// </summary>
        private SignalPlotWindow _plotWindow;

        private async void InitializeTerminal()
        {
            // This array also becomes the firmware tab's baud list.
            TerminalBaudComboBox.ItemsSource = new[] { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600, 2000000 };
            TerminalBaudComboBox.Text = _settings.BaudRate.ToString(CultureInfo.InvariantCulture);
            TerminalPromptText.Text = _terminalInput.Prompt;
            // Both events arrive on the serial port's thread.
            _terminal.DataReceived += Terminal_DataReceived;
            // Raised on the port's thread, so the message is passed to the UI thread before it is
            // logged.
            _terminal.Error += (sender, e) => Dispatcher.BeginInvoke(new Action(() => AppendTerminalLine(e.Message)));
            await RefreshPortsAsync(TerminalPortComboBox, AppendTerminalLine);
        }

        private async void TerminalRefreshButton_Click(object sender, RoutedEventArgs e) { await RefreshPortsAsync(TerminalPortComboBox, AppendTerminalLine); }

        /// <summary>
        /// Fills a port list, keeping the selected port when it is still there. A failure goes to
        /// the tab's own log.
        /// </summary>
        private async Task RefreshPortsAsync(ComboBox comboBox, Action<string> log)
        {
            // The selection is taken before ItemsSource is replaced, because replacing the list
            // drops the old selection.
            var selected = comboBox.SelectedItem as SerialPortInfo;
            try
            {
                // Port discovery runs off the UI thread.
                SerialPortInfo[] ports = await Task.Run(() => SerialPortDiscovery.GetPorts());
                comboBox.ItemsSource = ports;
                // Matches by PortName, since the new list holds new objects. For example, if COM3
                // was selected and is still listed, it stays selected. Otherwise the first port is
                // chosen, or nothing when the list is empty.
                comboBox.SelectedItem = ports.FirstOrDefault(p => selected != null && p.PortName == selected.PortName) ?? ports.FirstOrDefault();
            }
            catch (Exception ex) { log("搜索串口失败：" + ex.Message); }
        }

        private void TerminalOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_terminal.IsOpen)
                {
                    // Text already queued from the port is dispatched before the flush queued
                    // next.
                    _terminal.Close();
                    // Queued after the text already received, so the last unterminated line comes last.
                    Dispatcher.BeginInvoke(new Action(FlushReceived));
                }
                else
                {
                    int baud;
                    // For example, "abc" or "0" throws here, and the catch logs it as an open
                    // failure.
                    if (!int.TryParse(TerminalBaudComboBox.Text, out baud) || baud <= 0) throw new ArgumentException("请输入有效的波特率。");
                    var port = TerminalPortComboBox.SelectedItem as SerialPortInfo;
                    _terminal.Open(port == null ? null : port.PortName, baud, false, false);
                    AppendTerminalLine("已打开 " + port.PortName + " @ " + baud);
                }
            }
            catch (Exception ex) { AppendTerminalLine("打开串口失败：" + ex.Message); }
            // Set after either path, so the caption matches the real state even after a failed
            // open.
            TerminalOpenButton.Content = _terminal.IsOpen ? "关闭" : "打开";
        }

        private void Terminal_DataReceived(object sender, SerialDataEventArgs e)
        {
            // The decoder keeps unfinished bytes between calls. For example, a 3-byte character
            // split 2+1 gives 0 chars for the first chunk and the full character with the next.
            var chars = new char[_decoder.GetCharCount(e.Data, 0, e.Data.Length)];
            _decoder.GetChars(e.Data, 0, e.Data.Length, chars, 0);
            string text = new string(chars);
            Dispatcher.BeginInvoke(new Action(() => ShowReceived(text)));
        }

        private void ShowReceived(string text)
        {
            // The filter is read when text arrives. Editing it later does not re-filter lines
            // already in the log.
            string[] terms = SerialLogSegmenter.ParseFilterTerms(TerminalFilterTextBox.Text);
            // Append returns only finished segments. An unfinished tail stays in the segmenter
            // until more text arrives or Flush.
            ShowSegments(_segmenter.Append(text, terms), terms);
            AddSamples(_signalParser.Append(text));
        }

        /// <summary>
        /// Shows the tail that the segmenter and the signal parser still hold once the port is closed.
        /// </summary>
        private void FlushReceived()
        {
            ShowSegments(_segmenter.Flush(), SerialLogSegmenter.ParseFilterTerms(TerminalFilterTextBox.Text));
            AddSamples(_signalParser.Flush());
        }

        private void ShowSegments(IEnumerable<string> segments, string[] terms)
        {
            foreach (string segment in segments)
                if (SerialLogSegmenter.MatchesFilter(segment, terms)) AppendTerminalLine(segment);
        }

        private void AddSamples(SignalParseBatch batch)
        {
            // An empty batch changes neither the stored samples nor the plot.
            if (!batch.HasData) return;
            _samples.AddRange(batch.Samples);
            if (_plotWindow != null) _plotWindow.AppendSamples(batch.Samples, true);
        }

        private void TerminalInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled here. Other keys reach the text box as usual.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // The input is cleared whatever the parsed action is, including errors.
            SerialInputAction action = _terminalInput.Parse(TerminalInputTextBox.Text);
            TerminalInputTextBox.Clear();
            switch (action.Type)
            {
                case "send":
                    try
                    {
                        // Text goes as UTF-8 with the action's suffix appended. Hex data is handed
                        // to SendHex as typed.
                        if (action.HexMode) _terminal.SendHex(action.Data);
                        else _terminal.SendText(action.Data, Encoding.UTF8, action.Suffix);
                        // The echo is written only after the send returned without an exception.
                        AppendTerminalLine((action.HexMode ? "HEX > " : "> ") + action.Data);
                    }
                    catch (Exception ex) { AppendTerminalLine("发送失败：" + ex.Message); }
                    break;
                case "help":
                    AppendTerminalLine("/hex                 切换到 HEX 发送模式\n/text                切换到文本发送模式\n/hex AA 55 01        以 HEX 发送一次\n/text 内容           以文本发送一次\n/eol none|cr|lf|crlf 设置文本换行\n/status              显示串口状态\n/clear               清空日志\n/help                显示本帮助");
                    break;
                case "status":
                    AppendTerminalLine("串口 " + (_terminal.PortName ?? "未选择") + " · " + (_terminal.IsOpen ? "已打开" : "已关闭") + " · " + (_terminalInput.HexMode ? "HEX" : "文本") + " · 换行 " + _terminalInput.LineEndingLabel);
                    break;
                case "clear":
                    TerminalLogTextBox.Clear();
                    // Resetting the segmenter too drops a held partial line, so it cannot reappear
                    // after the clear. Stored samples are kept.
                    _segmenter.Clear();
                    break;
                case "error":
                    AppendTerminalLine(action.Data);
                    break;
            }
            // mode and lineEnding only change the prompt.
            TerminalPromptText.Text = _terminalInput.Prompt;
        }

        private void AppendTerminalLine(string line)
        {
            TerminalLogTextBox.AppendText(line + Environment.NewLine);
            TerminalLogTextBox.ScrollToEnd();
        }

        private void PlotButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click brings the existing window forward instead of opening another.
            if (_plotWindow != null) { _plotWindow.Activate(); return; }
            // ChannelValues is passed as a callback, so the window reads _samples as it is when it
            // asks, not a copy made now.
            _plotWindow = new SignalPlotWindow(ChannelValues, 0, 1000, true) { Owner = this };
            _plotWindow.ImportRequested += PlotWindow_ImportRequested;
            // Clears both the stored samples and the drawn plot.
            _plotWindow.ClearRequested += (s, args) => { _samples.Clear(); _plotWindow.ClearPlot(); };
            _plotWindow.Closed += (s, args) => _plotWindow = null;
            _plotWindow.Show();
        }

        /// <summary>
        /// Lazily yields only the samples that carry the requested channel. For example, samples
        /// with channels {0,1}, {0} and {0,1} give two values for channel 1.
        /// </summary>
        private IEnumerable<double> ChannelValues(int channel)
        {
            foreach (SignalSample sample in _samples)
            {
                double value;
                if (sample.TryGetChannel(channel, out value)) yield return value;
            }
        }

        private void PlotWindow_ImportRequested(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "导入曲线数据", Filter = "文本文件 (*.txt;*.csv;*.log)|*.txt;*.csv;*.log|所有文件 (*.*)|*.*", CheckFileExists = true };
            if (dialog.ShowDialog(_plotWindow) != true) return;
            // Imported samples go through AddSamples, so they are also appended to the open plot.
            // Read errors, including ones raised mid-file, are logged.
            try { AddSamples(SerialSignalParser.ParseLines(File.ReadLines(dialog.FileName))); }
            catch (Exception ex) { AppendTerminalLine("导入失败：" + ex.Message); }
        }
    }
}
