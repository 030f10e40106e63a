/*
 * Runs the firmware tab. Every input change is checked again through FirmwareOperation.GetError. A
 * start runs Prepare on a worker thread, then the pre-check and the operation itself through an
 * IapToolClient, whose messages are passed to the UI thread. _firmwareCancellation also acts as
 * the running flag that UpdateFirmwareControls reads, so it is set before the controls are first
 * updated for a run and cleared in the finally block. Export PRF and device identification are
 * separate paths: export goes through KefPrfService, and identification uses a one-off client
 * fixed to TX_Link_pro.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TallaNor.Models;
using TallaNor.Services;

namespace TallaNor
{
    /// <summary>
    /// The single firmware tab: prepare, pre-check and run one operation, export a PRF, identify
    /// the device behind a TX_Link_pro.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Non-null only while FirmwareStartButton_Click is running. The stop button and
        /// Window_Closing cancel through it.
        /// </summary>
        private CancellationTokenSource _firmwareCancellation;
        /// <summary>
        /// True only when the current KEF path is non-empty and KefPrfService.Verify returned
        /// without throwing. Every text change resets it first, so a failed check leaves it false.
        /// </summary>
        private bool _kefValid;
        private bool _firmwareReady;

        /// <summary>
        /// Expects an item to be selected. With no selection, reading Tag on the null cast fails.
        /// </summary>
        private string SelectedAction { get { return (string)((ComboBoxItem)ActionComboBox.SelectedItem).Tag; } }
        /// <summary>
        /// Only index 1 means TX_Link_pro. Any other index, including -1 for no selection, gives
        /// TX_Link.
        /// </summary>
        private string SelectedProgrammer { get { return FirmwareProgrammerComboBox.SelectedIndex == 1 ? "TX_Link_pro" : "TX_Link"; } }

        private async void InitializeFirmware()
        {
            // Reuses the terminal's baud list. The constructor calls InitializeTerminal before
            // InitializeFirmware, so that list is already filled here.
            FirmwareBaudComboBox.ItemsSource = TerminalBaudComboBox.ItemsSource;
            FirmwareBaudComboBox.Text = _settings.BaudRate.ToString(CultureInfo.InvariantCulture);
            // Until this point the change handlers return early. Handlers raised while the
            // controls are still being set up therefore do nothing.
            _firmwareReady = true;
            UpdateFirmwareControls();
            await RefreshPortsAsync(FirmwarePortComboBox, AppendFirmwareLine);
        }

        private async void FirmwareRefreshButton_Click(object sender, RoutedEventArgs e) { await RefreshPortsAsync(FirmwarePortComboBox, AppendFirmwareLine); }

        private void FirmwareBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "选择固件", Filter = "固件 (*.dlf;*.prf)|*.dlf;*.prf", CheckFileExists = true };
            if (dialog.ShowDialog(this) == true) FirmwarePathTextBox.Text = dialog.FileName;
        }

        private void KefBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "选择 KEF", Filter = "KEF 文件 (*.kef)|*.kef", CheckFileExists = true };
            // Setting the text raises KefPath_TextChanged synchronously. So _kefValid is already
            // current when the controls are updated after the check box is ticked.
            if (dialog.ShowDialog(this) == true) { KefPathTextBox.Text = dialog.FileName; UseKefCheckBox.IsChecked = true; UpdateFirmwareControls(); }
        }

        /// <summary>
        /// A chosen KEF is checked at once; its summary or the error is shown beside it.
        /// </summary>
        private void KefPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_firmwareReady) return;
            _kefValid = false;
            string path = KefPathTextBox.Text.Trim();
            // An empty path clears the status and leaves _kefValid false. Otherwise the Verify
            // summary is shown, or the exception message if Verify throws.
            try { KefStatusText.Text = path.Length == 0 ? "" : KefPrfService.Verify(path).ToString(); _kefValid = path.Length > 0; }
            catch (Exception ex) { KefStatusText.Text = ex.Message; }
            KefStatusText.ToolTip = KefStatusText.Text;
            UpdateFirmwareControls();
        }

        private void FirmwareInput_Changed(object sender, RoutedEventArgs e) { if (_firmwareReady) UpdateFirmwareControls(); }

        private void UpdateFirmwareControls()
        {
            bool running = _firmwareCancellation != null;
            // GetError returns null when the inputs allow a start. Any other text is shown and
            // keeps Start disabled.
            string error = FirmwareOperation.GetError(FirmwarePathTextBox.Text.Trim(), UseKefCheckBox.IsChecked == true, _kefValid, SelectedAction, SelectedProgrammer);
            FirmwareErrorText.Text = error ?? string.Empty;
            FirmwareInputsPanel.IsEnabled = !running;
            FirmwareStartButton.IsEnabled = !running && error == null;
            FirmwareStopButton.IsEnabled = running;
            ExportPrfButton.IsEnabled = !running;
            // Identification is offered only for TX_Link_pro, the programmer IdentifyButton_Click
            // always passes.
            IdentifyButton.IsEnabled = !running && SelectedProgrammer == "TX_Link_pro";
        }

        private async void FirmwareStartButton_Click(object sender, RoutedEventArgs e)
        {
            // All inputs are read once, before any await. The worker lambda and the run then use
            // these values rather than the live controls.
            string path = FirmwarePathTextBox.Text.Trim(), kef = KefPathTextBox.Text.Trim(), action = SelectedAction, programmer = SelectedProgrammer;
            bool useKef = UseKefCheckBox.IsChecked == true, monitor = MonitorCheckBox.IsChecked == true;
            var port = FirmwarePortComboBox.SelectedItem as SerialPortInfo;
            // A baud that does not parse leaves baud at 0, and 0 is passed on to RunAsync.
            int baud; int.TryParse(FirmwareBaudComboBox.Text, out baud);
            // Must be set before the controls are updated below. Otherwise the inputs stay enabled
            // and Stop stays disabled during the run.
            _firmwareCancellation = new CancellationTokenSource();
            CancellationToken token = _firmwareCancellation.Token;
            PreparedFirmware prepared = null;
            var client = new IapToolClient();
            // Messages arrive on the tool's output thread.
            client.MessageReceived += (s, args) => Dispatcher.BeginInvoke(new Action(() => ShowFirmwareMessage(args.Message)));
            FirmwareProgressBar.Value = 0; FirmwareStatusText.Text = "正在准备固件…"; UpdateFirmwareControls();
            try
            {
                // Prepare rejects bad input by throwing. A rejected KEF gives
                // KeyValidationException, shown as the key error. A PRF bound to a customer key
                // but started without a KEY gives an InvalidOperationException whose message
                // "请启用KEY" reaches the status through the general catch.
                prepared = await Task.Run(() => FirmwareOperation.Prepare(path, useKef, kef, action, programmer, token));
                FirmwareStatusText.Text = "正在预检固件…";
                // Runs the pre-check on the prepared request. If it throws, the run is skipped and
                // the catches below set the status.
                await client.CheckAsync(prepared.Request, token);
                int exitCode = await prepared.RunAsync(client, port == null ? null : port.PortName, baud, monitor, token);
                IapMessage result = client.LastResult;
                // Cancellation wins over everything else. Success needs exit code 0 and a result
                // message with Success true. For example, exit code 0 with no result message falls
                // to GetFailureText, with "操作失败（退出码 0）" as the fallback text.
                FirmwareStatusText.Text = token.IsCancellationRequested ? "已停止"
                    : exitCode == 0 && result != null && result.Success == true ? "操作成功"
                    : IapToolClient.GetFailureText(result, "操作失败（退出码 " + exitCode + "）");
            }
            catch (KeyValidationException) { FirmwareStatusText.Text = "key校验错误"; }
            catch (OperationCanceledException) { FirmwareStatusText.Text = "已停止"; }
            catch (Exception ex) { FirmwareStatusText.Text = ex.Message; }
            finally
            {
                // prepared stays null when Prepare threw, so there is nothing to dispose in that
                // case.
                if (prepared != null) prepared.Dispose();
                client.Dispose();
                // The field is cleared before the final update, so the controls return to their
                // idle state.
                _firmwareCancellation.Dispose(); _firmwareCancellation = null;
                UpdateFirmwareControls();
            }
        }

        private void FirmwareStopButton_Click(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation. FirmwareStartButton_Click sets the final status and
            // resets the state in its finally block.
            if (_firmwareCancellation != null) { _firmwareCancellation.Cancel(); FirmwareStatusText.Text = "正在停止…"; }
        }

        private void ShowFirmwareMessage(IapMessage message)
        {
            // Status and progress messages change the status line. Result messages, info messages
            // carrying ChipId, and any other message are appended to the log instead.
            if (message.Type == "status") FirmwareStatusText.Text = message.Status;
            else if (message.Type == "progress")
            {
                if (message.Phase != null) FirmwareStatusText.Text = message.Phase;
                // A progress message without Percent leaves the bar at its previous value.
                if (message.Percent != null) FirmwareProgressBar.Value = message.Percent.Value;
            }
            else if (message.Type == "result") AppendFirmwareLine(message.Success == true ? "成功" : IapToolClient.GetFailureText(message, "失败"));
            else if (message.ChipId != null) AppendFirmwareLine("芯片 ID " + message.ChipId + " · 程序 " + message.ProgramBytes + " 字节 · " + (message.HasKey == true ? "客户 KEY" : "默认 KEY"));
            else AppendFirmwareLine(message.Message ?? message.RawLine);
        }

        private void AppendFirmwareLine(string line)
        {
            FirmwareLogTextBox.AppendText(line + Environment.NewLine);
            FirmwareLogTextBox.ScrollToEnd();
        }

        private void ExportPrfButton_Click(object sender, RoutedEventArgs e)
        {
            // The DLF path sets both the suggested file name and the start folder. An empty path
            // makes Path.GetFullPath throw, which the catch reports as an export failure.
            string dlf = FirmwarePathTextBox.Text.Trim();
            try
            {
                // With OverwritePrompt off, the dialog does not ask before returning an existing
                // file name.
                var dialog = new SaveFileDialog
                {
                    Title = "导出 PRF", Filter = "PRF 固件 (*.prf)|*.prf", OverwritePrompt = false,
                    InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(dlf)),
                    FileName = FirmwareOperation.ExportFileName(dlf, KefPrfService.ReadFirmwareInfo(dlf), DateTime.Now)
                };
                if (dialog.ShowDialog(this) != true) return;
                // A KEF is passed only when use-KEF is ticked. A null summary means the PRF was
                // exported with the default key.
                KefSummary summary = KefPrfService.Export(dlf, UseKefCheckBox.IsChecked == true ? KefPathTextBox.Text.Trim() : null, dialog.FileName);
                FirmwareStatusText.Text = "PRF 已导出（" + (summary == null ? "默认 KEY" : "KEY " + summary.Id) + "）：" + dialog.FileName;
            }
            catch (Exception ex) { FirmwareStatusText.Text = "导出失败：" + ex.Message; }
        }

        /// <summary>
        /// Identifies the device through the info action at a fixed 2000000 baud. No cancellation
        /// token is used, so Stop has no effect here.
        /// </summary>
        private async void IdentifyButton_Click(object sender, RoutedEventArgs e)
        {
            var port = FirmwarePortComboBox.SelectedItem as SerialPortInfo;
            var client = new IapToolClient();
            client.MessageReceived += (s, args) => Dispatcher.BeginInvoke(new Action(() => ShowFirmwareMessage(args.Message)));
            // Disabled by hand because _firmwareCancellation stays null, and
            // UpdateFirmwareControls would treat the tab as idle. The finally block restores the
            // normal state.
            FirmwareInputsPanel.IsEnabled = IdentifyButton.IsEnabled = FirmwareStartButton.IsEnabled = ExportPrfButton.IsEnabled = false;
            FirmwareStatusText.Text = "正在识别设备…";
            try
            {
                int exitCode = await client.RunAsync("info", port == null ? null : port.PortName, 2000000, null, false, "TX_Link_pro");
                // Only the exit code decides success here, unlike a start, which also checks the
                // result message.
                FirmwareStatusText.Text = exitCode == 0 ? "识别完成" : IapToolClient.GetFailureText(client.LastResult, "识别失败");
            }
            catch (Exception ex) { FirmwareStatusText.Text = ex.Message; }
            finally { client.Dispose(); UpdateFirmwareControls(); }
        }
    }
}
