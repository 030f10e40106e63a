/*
 * Downloads a DLF firmware file to several serial ports in parallel. Discovery runs off the UI
 * thread and is merged into Ports, reusing existing items and keeping saved but absent ports as
 * placeholders. Checked ports become Rows. A one-second timer re-reads the firmware checksum only
 * when the path, length or write time changes, and a generation counter drops stale reads. A batch
 * copies the firmware to a temporary snapshot and runs one loop per row, each racing an
 * IapToolClient run against the port disappearing. Stop and Dispose cancel the shared token and
 * stop or dispose the live clients.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TallaNor.Models;
using TallaNor.Services;

namespace TallaNor
{
    public partial class FactoryDownloadView : UserControl, IDisposable
    {
        /// <summary>
        /// Clients of attempts still in flight. RunPortAttemptAsync adds and removes them, so
        /// StopAllAsync and Dispose can reach every running download.
        /// </summary>
        private readonly List<IapToolClient> _clients = new List<IapToolClient>();
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Created per batch in StartBatchAsync and disposed and set to null in its finally, so it
        /// is null whenever no batch runs.
        /// </summary>
        private CancellationTokenSource _batchCancellation;
        /// <summary>
        /// Called through Task.Run in ReadPortNamesAsync by the per-port loops and the disconnect
        /// watcher.
        /// </summary>
        private Func<string[]> _getPortNames = SerialPort.GetPortNames;
        private bool _refreshing;
        private bool _stopping;
        private bool _closed;
        /// <summary>
        /// True while ApplyDiscoveredPorts rebuilds Ports, so IsSelected changes made while setting
        /// up items are not treated as user edits in Port_PropertyChanged.
        /// </summary>
        private bool _updatingPorts;
        /// <summary>
        /// Ports the user has checked, compared without case. Initialize loads them from settings
        /// and CopySettings writes them back comma-joined.
        /// </summary>
        private readonly HashSet<string> _savedPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Incremented once per batch. Client messages carry the version they started with and are
        /// dropped once it no longer matches.
        /// </summary>
        private int _batchVersion;
        /// <summary>
        /// Generation counter for checksum reads. Text edits, batch start and Dispose bump it, so
        /// an awaited read that finishes after a bump leaves the display alone.
        /// </summary>
        private int _firmwareVersion;
        private string _snapshotPath;
        private string _observedPath;
        /// <summary>
        /// File last checksummed. A length of -1 forces the next refresh to read again even if the
        /// file is unchanged.
        /// </summary>
        private long _observedLength = -1;
        private DateTime _observedWrite;

        public ObservableCollection<FactoryPortItem> Ports { get; private set; }
        public ObservableCollection<FactoryPortItem> Rows { get; private set; }
        public bool IsBusy { get; private set; }
        public bool IsConfigured { get; private set; }
        public event EventHandler SettingsChanged;

        public FactoryDownloadView()
        {
            InitializeComponent();
            // TextChanged is a routed TextBoxBase event, so handling it on the combo box catches
            // typing in its editable text part.
            FirmwareComboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(Firmware_TextChanged));
            Ports = new ObservableCollection<FactoryPortItem>();
            Rows = new ObservableCollection<FactoryPortItem>();
            PortsList.ItemsSource = Ports; RowsList.ItemsSource = Rows;
            BaudComboBox.ItemsSource = new[] {9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600, 2000000};
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Skipped during a batch because the checksum then shows the snapshot's value.
            _timer.Tick += (a, e) => { if (!IsBusy) RefreshFirmwareInfo(); };
        }

        public void Initialize(AppSettings settings, IEnumerable<string> firmwareHistory)
        {
            // Only the first call takes effect, and later calls keep the current UI values.
            if (IsConfigured) return;
            BaudComboBox.Text = settings.BaudRate.ToString(CultureInfo.InvariantCulture);
            // Any programmer string other than "TX_Link_pro" maps to index 0.
            ProgrammerComboBox.SelectedIndex = settings.Programmer == "TX_Link_pro" ? 1 : 0;
            var history = firmwareHistory.ToArray(); FirmwareComboBox.ItemsSource = history;
            // A saved path wins. Otherwise the first history entry is used, or an empty string
            // when the history is empty.
            FirmwareComboBox.Text = !string.IsNullOrWhiteSpace(settings.FactoryFirmwarePath) ? settings.FactoryFirmwarePath : history.FirstOrDefault() ?? string.Empty;
            foreach (var port in settings.FactoryPorts.Split(','))
                if (!string.IsNullOrWhiteSpace(port)) _savedPorts.Add(port.Trim());
            // IsConfigured must be set before RefreshFirmwareInfo, which returns early while it is
            // false.
            IsConfigured = true; _timer.Start(); RefreshFirmwareInfo(); UpdateControls();
        }

        public void CopySettings(AppSettings settings)
        {
            if (!IsConfigured) return;
            settings.Programmer = ProgrammerComboBox.SelectedIndex == 1 ? "TX_Link_pro" : "TX_Link";
            // A baud that doesn't parse, or is zero or below, leaves the stored rate unchanged.
            int baud; if (int.TryParse(BaudComboBox.Text, out baud) && baud > 0) settings.BaudRate = baud;
            settings.FactoryFirmwarePath = (FirmwareComboBox.Text ?? string.Empty).Trim();
            // Sorted so the stored text does not depend on the order of clicks. For example, com3
            // and COM10 give "COM10,com3" under ordinal case-insensitive ordering, since '1' sorts
            // before '3'.
            settings.FactoryPorts = string.Join(",", _savedPorts.OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        }

        private async void SelectPortsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opening the popup triggers a discovery, and closing it does not.
            if (IsBusy) return; PortsPopup.IsOpen = !PortsPopup.IsOpen; if (PortsPopup.IsOpen) await RefreshPortsAsync();
        }
        private async void RefreshPortsButton_Click(object sender, RoutedEventArgs e) { await RefreshPortsAsync(); }

        public async Task RefreshPortsAsync()
        {
            // A refresh requested while another runs, or during a batch, is dropped rather than
            // queued.
            if (IsBusy || _refreshing || _closed) return;
            _refreshing = true; UpdateControls();
            try
            {
                // The continuation resumes on the UI thread, possibly after Dispose, hence the
                // _closed checks.
                var discovered = await Task.Run(() => SerialPortDiscovery.GetPorts());
                if (!_closed) ApplyDiscoveredPorts(discovered);
            }
            catch (Exception ex) { if (!_closed) StatusText.Text = "搜索串口失败：" + ex.Message; }
            finally { _refreshing = false; if (!_closed) UpdateControls(); }
        }

        private void ApplyDiscoveredPorts(IEnumerable<SerialPortInfo> discovered)
        {
            _updatingPorts = true;
            // Items are reused by name, so their status and counts survive a refresh.
            var old = Ports.ToDictionary(p => p.PortName, StringComparer.OrdinalIgnoreCase);
            // Duplicate names in the discovery result keep only their first entry.
            var available = discovered.GroupBy(p => p.PortName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();
            var next = new List<FactoryPortItem>();
            foreach (var found in available)
            {
                FactoryPortItem item;
                if (!old.TryGetValue(found.PortName, out item))
                {
                    // A newly found port starts checked only if its name was saved.
                    item = new FactoryPortItem(found) { IsSelected = _savedPorts.Contains(found.PortName) };
                    item.PropertyChanged += Port_PropertyChanged;
                }
                item.RefreshPort(found); next.Add(item);
            }
            // Saved ports that were not found stay listed and checked, so an unplugged device
            // keeps its place in the batch.
            foreach (var name in _savedPorts.Where(p => !available.Any(a => string.Equals(a.PortName, p, StringComparison.OrdinalIgnoreCase))))
            {
                FactoryPortItem item;
                if (!old.TryGetValue(name, out item))
                {
                    item = new FactoryPortItem(new SerialPortInfo(name, "", "", "")) { IsSelected = true };
                    item.PropertyChanged += Port_PropertyChanged;
                }
                // A placeholder that is mid-run keeps its status. An idle one is marked as failed
                // and not connected.
                item.RefreshPort(null); if (!item.IsRunning) item.End("Failed", "串口未连接"); next.Add(item);
            }
            // Items that dropped out lose the handler, so they can no longer change rows or saved
            // ports.
            foreach (var removed in Ports.Except(next)) removed.PropertyChanged -= Port_PropertyChanged;
            Ports.Clear(); foreach (var item in next) Ports.Add(item);
            _updatingPorts = false;
            // Taken before the rebuild. If there were no rows and now there are some, continuous
            // mode is switched on once.
            bool firstDiscovery = Rows.Count == 0;
            RebuildRows();
            if (firstDiscovery && Rows.Count > 0) ContinuousToggleButton.IsChecked = true;
            // Depends only on discovered ports, so the hint shows even when saved placeholders are
            // listed.
            NoPortsText.Visibility = available.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Port_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes raised while ApplyDiscoveredPorts runs are ignored, so setting up items
            // doesn't rewrite _savedPorts.
            if (e.PropertyName != "IsSelected" || _updatingPorts) return;
            var item = (FactoryPortItem)sender;
            // Checking any port also turns continuous mode on.
            if (item.IsSelected) { _savedPorts.Add(item.PortName); ContinuousToggleButton.IsChecked = true; }
            else _savedPorts.Remove(item.PortName);
            RebuildRows(); NotifySettingsChanged();
        }

        private void RebuildRows()
        {
            // Rows follows the order of Ports and shares its item instances, so status shown in
            // both stays in step.
            Rows.Clear(); foreach (var item in Ports.Where(p => p.IsSelected)) Rows.Add(item);
            // With no rows, continuous mode is cleared, and UpdateControls then disables its
            // toggle.
            if (Rows.Count == 0) ContinuousToggleButton.IsChecked = false;
            SelectedPortsText.Text = "打开串口列表";
            SelectPortsButton.ToolTip = Rows.Count == 0 ? "勾选参与本次下载的串口" : string.Join("、", Rows.Select(p => p.PortName));
            EmptyState.Visibility = Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSummary(); UpdateControls();
        }
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "选择批量下载固件", Filter = "DLF 固件 (*.dlf)|*.dlf", CheckFileExists = true };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            { FirmwareComboBox.Text = dialog.FileName; RefreshFirmwareInfo(); NotifySettingsChanged(); }
        }
        private void Firmware_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deferred through the dispatcher so the combo's Text already holds the new selection
            // when it is read.
            Dispatcher.BeginInvoke(new Action(() => { if (!_closed) { RefreshFirmwareInfo(); NotifySettingsChanged(); } }));
        }
        private void Firmware_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_closed || IsBusy) return;
            // The bump invalidates any read in progress. Resetting the length makes the next timer
            // tick read the file even if the path turns out unchanged.
            _firmwareVersion++;
            _observedLength = -1;
            SetChecksum("--", "校验码 · 尚未读取当前文件", false);
        }
        private void Setting_LostKeyboardFocus(object sender, RoutedEventArgs e) { RefreshFirmwareInfo(); NotifySettingsChanged(); }
        private void NotifySettingsChanged() { if (IsConfigured && !_closed) { var changed = SettingsChanged; if (changed != null) changed(this, EventArgs.Empty); } }
        private async void RefreshFirmwareInfo()
        {
            if (!IsConfigured || _closed || IsBusy) return;
            string path = (FirmwareComboBox.Text ?? string.Empty).Trim();
            int version = _firmwareVersion;
            try
            {
                // A missing or empty path throws into the catch. That shows a neutral placeholder
                // for an empty path, or the danger colour with the message otherwise, and clears
                // the length so the next tick retries.
                var info = new FileInfo(path); if (!info.Exists) throw new FileNotFoundException("固件文件不存在");
                // An unchanged file is not read again, which keeps the one-second polling cheap.
                if (path == _observedPath && info.Length == _observedLength && info.LastWriteTimeUtc == _observedWrite) return;
                // This read gets a fresh version, so any later edit or read makes its result
                // stale.
                version = ++_firmwareVersion;
                _observedPath = path; _observedLength = info.Length; _observedWrite = info.LastWriteTimeUtc;
                SetChecksum("读取中…", path, false); string checksum = await Task.Run(() => FirmwareChecksum.Read(path));
                // The result is shown only if nothing changed during the await: not closed, no
                // batch started, no newer version and the same text.
                if (!_closed && !IsBusy && version == _firmwareVersion && path == (FirmwareComboBox.Text ?? "").Trim())
                {
                    // The file is checked again after reading. If it changed meanwhile, the
                    // observation is cleared and a new read starts instead of showing a checksum
                    // of changing content.
                    info.Refresh();
                    if (!info.Exists || info.Length != _observedLength || info.LastWriteTimeUtc != _observedWrite)
                    { _observedLength = -1; RefreshFirmwareInfo(); return; }
                    SetChecksum(checksum, "校验码 · DLF 主程序已核对；非整包或目标校验 · " + path, false);
                }
            }
            catch (Exception ex) { if (!_closed && !IsBusy && version == _firmwareVersion && path == (FirmwareComboBox.Text ?? "").Trim()) { _observedLength = -1; SetChecksum(path.Length == 0 ? "--" : "不可用", path.Length == 0 ? "校验码 · 尚未选择固件" : ex.Message, path.Length > 0); } }
        }
        private void SetChecksum(string text, string tooltip, bool failed)
        {
            ChecksumText.Text = text; ChecksumText.ToolTip = tooltip;
            // A resource reference is used rather than a fixed brush, so the colour follows later
            // changes to the named resource.
            ChecksumText.SetResourceReference(TextBlock.ForegroundProperty, failed ? "DangerTextBrush" : "AccentTextBrush");
        }
        private async void StartButton_Click(object sender, RoutedEventArgs e) { await StartBatchAsync(); }
        private void Programmer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { if (IsConfigured) NotifySettingsChanged(); }

        private async Task StartBatchAsync()
        {
            // Validation runs in order (rows, baud, file, programmer), and each failure only sets
            // a status message.
            if (IsBusy || _refreshing || _closed) return;
            var jobs = Rows.ToArray();
            if (jobs.Length == 0) { StatusText.Text = "请先勾选串口。"; return; }
            int baud; if (!int.TryParse(BaudComboBox.Text, out baud) || baud <= 0) { StatusText.Text = "请输入有效的波特率。"; return; }
            string path = (FirmwareComboBox.Text ?? string.Empty).Trim();
            // The extension check ignores case, so ".DLF" is accepted.
            if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".dlf", StringComparison.OrdinalIgnoreCase))
            { StatusText.Text = "请选择有效的 DLF 固件文件。"; return; }
            // With the second programmer selected, any baud other than 2000000 is refused.
            if (ProgrammerComboBox.SelectedIndex == 1 && baud != 2000000)
            { StatusText.Text = "TX_Link_pro 当前管理通道使用 2000000 baud。"; return; }

            // Bumping _firmwareVersion discards a checksum read still in flight, so it cannot
            // overwrite the snapshot checksum shown below.
            NotifySettingsChanged(); IsBusy = true; _stopping = false; _batchCancellation = new CancellationTokenSource(); _batchVersion++; _firmwareVersion++;
            // The continuous flag is captured once for the whole batch.
            PortsPopup.IsOpen = false; bool continuous = ContinuousToggleButton.IsChecked == true; foreach (var port in jobs) port.Begin(continuous); UpdateControls(); UpdateSummary(); StatusText.Text = "正在准备固件…";
            try
            {
                // A new GUID folder per batch means FileMode.CreateNew below never meets an older
                // file.
                string directory = Path.Combine(Path.GetTempPath(), "TXDownloader-" + Guid.NewGuid().ToString("N"));
                _snapshotPath = Path.Combine(directory, "firmware" + Path.GetExtension(path));
                // A local copy, so the lambda and the loops use this batch's path even after
                // DeleteSnapshot clears the field.
                string snapshot = _snapshotPath;
                string checksum = await Task.Run(() => {
                    Directory.CreateDirectory(directory);
                    using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Only 256 bytes to 16 MiB is accepted. A 100-byte file throws here, and
                        // the catch marks every running row as failed.
                        if (source.Length < 256 || source.Length > 16 * 1024 * 1024) throw new InvalidDataException("固件大小无效。");
                        using (var target = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write))
                        source.CopyTo(target);
                    }
                    // The checksum comes from the snapshot, which is exactly what the clients
                    // send, rather than the source file, which may still change.
                    return FirmwareChecksum.Read(snapshot);
                });
                // Stop may be pressed while the copy is being made. In that case no port runs, and
                // the finally block still deletes the snapshot. The checksum is read again, since a
                // read discarded at the start leaves it showing the placeholder.
                if (_closed || _stopping)
                {
                    foreach (var item in jobs) item.End("Stopped", "已停止");
                    _observedLength = -1; return;
                }
                SetChecksum(checksum, "校验码 · 本批次 DLF 快照；非目标校验 · " + path, false);
                StatusText.Text = "正在并行下载，进度条仅显示固件写入进度。";
                // The open handle shares only reading, so no one can write to the snapshot while
                // the clients read it. Each row gets its own loop with this batch's version, and
                // WhenAll waits for all of them.
                using (File.Open(snapshot, FileMode.Open, FileAccess.Read, FileShare.Read)) await Task.WhenAll(jobs.Select(item => RunPortAsync(item, baud, snapshot, _batchVersion, continuous, _batchCancellation.Token)));
                if (!_closed) StatusText.Text = _stopping ? "任务已停止，可重新开始。" : "本批次已结束。";
            }
            catch (Exception ex) { foreach (var item in jobs.Where(p => p.IsRunning)) item.End("Failed", "固件准备失败"); _observedLength = -1; if (!_closed) StatusText.Text = "无法开始下载：" + ex.Message; }
            finally { DeleteSnapshot(); _batchCancellation.Dispose(); _batchCancellation = null; IsBusy = false; if (!_closed) { UpdateControls(); UpdateSummary(); } }
        }
        private async Task<string[]> ReadPortNamesAsync()
        {
            // Any failure yields null, which callers treat as "unknown" rather than "port absent".
            try { return await Task.Run(_getPortNames); }
            catch { return null; }
        }

        private async Task<bool> WaitForDisconnectAsync(string port, CancellationToken token)
        {
            string[] names;
            // Task.Delay throws on cancellation. The loop polls every 750 ms until a successful
            // read no longer lists the port, and null reads keep it waiting.
            do { await Task.Delay(750, token); names = await ReadPortNamesAsync(); token.ThrowIfCancellationRequested(); }
            while (names == null || names.Contains(port, StringComparer.OrdinalIgnoreCase));
            // The method only ever returns true, and cancellation ends it with an exception
            // instead.
            return true;
        }
        private async Task RunPortAsync(FactoryPortItem item, int baud, string firmware, int version, bool continuous, CancellationToken token)
        {
            try
            {
                while (!_closed && !_stopping && !token.IsCancellationRequested)
                {
                    var names = await ReadPortNamesAsync();
                    if (_closed || _stopping || token.IsCancellationRequested) break;
                    // After a failed read, the last known availability is kept.
                    if (names != null) item.IsAvailable = names.Contains(item.PortName, StringComparer.OrdinalIgnoreCase);
                    // An absent port fails the row. Without continuous mode the loop then ends,
                    // and with it the port is tried again after the delay.
                    if (!item.IsAvailable) item.End("Failed", continuous ? "串口未连接，等待重连" : "串口未连接");
                    else
                    {
                        item.Resume();
                        await RunPortAttemptAsync(item, baud, firmware, version, continuous, token);
                    }
                    // Without continuous mode each row makes exactly one attempt.
                    if (_closed || _stopping || token.IsCancellationRequested || !continuous) break;
                    // A retry suffix is added unless the status already mentions waiting, as the
                    // disconnect status does, so the text is not doubled.
                    string result = item.Status; item.End("Failed", result.Contains("等待") ? result : result + "，等待重连 / 重试"); UpdateSummary();
                    // Throws on Stop, and the catch below swallows it.
                    await Task.Delay(1500, token);
                }
            }
            catch (OperationCanceledException) {}
            finally
            {
                // This one place marks the row as stopped, whether the loop ended by break or by
                // cancellation.
                if (!_closed && (_stopping || token.IsCancellationRequested)) item.End("Stopped", "已停止");
                if (!_closed) UpdateSummary();
            }
        }

        private async Task RunPortAttemptAsync(FactoryPortItem item, int baud, string firmware, int version, bool continuous, CancellationToken token)
        {
            var client = new IapToolClient();
            // Cleared when the attempt ends, so messages still queued on the dispatcher cannot
            // overwrite the final status.
            bool acceptMessages = true;
            _clients.Add(client);
            // The linked source lets each attempt cancel its own disconnect watcher while still
            // following a batch stop.
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                Task<bool> disconnected = null;
                // The event may be raised off the UI thread. It is marshalled to the dispatcher
                // and dropped if the batch version has changed.
                client.MessageReceived += (sender, e) => { if (_closed || Dispatcher.HasShutdownStarted) return; Dispatcher.BeginInvoke(new Action(() => { if (acceptMessages && !_closed && version == _batchVersion) { item.ApplyMessage(e.Message); UpdateSummary(); } })); };
                try
                {
                    var run = client.RunAsync("upgrade", item.PortName, baud, firmware, continuous, ProgrammerComboBox.SelectedIndex == 1 ? "TX_Link_pro" : "TX_Link");
                    // Started after RunAsync so the watcher races the running download.
                    disconnected = WaitForDisconnectAsync(item.PortName, attempt.Token);
                    var completed = await Task.WhenAny(run, disconnected);
                    // Only a watcher that ran to completion counts as removal, and a cancelled or
                    // faulted one does not.
                    bool removed = completed == disconnected && disconnected.Status == TaskStatus.RanToCompletion && disconnected.Result;
                    // When the port disappears, the client is disposed before its run is awaited.
                    if (removed) client.Dispose();
                    // Awaited even after a disconnect, so its exit code and any exception are
                    // observed, and exceptions go to the catch.
                    int exitCode = await run;
                    acceptMessages = false;
                    if (!_closed)
                    {
                        if (removed) { item.IsAvailable = false; item.End("Failed", "串口断开，等待重连"); }
                        else item.Finish(client.LastResult, exitCode, _stopping);
                    }
                }
                catch (Exception ex) { if (!_closed) item.End("Failed", ex.Message); }
                finally
                {
                    // Cancelling ends the watcher, which is then awaited so it does not outlive
                    // the attempt.
                    acceptMessages = false; attempt.Cancel();
                    if (disconnected != null) { try { await disconnected; } catch (OperationCanceledException) { } }
                    // Removed from the list before disposal, so StopAllAsync no longer sees it.
                    _clients.Remove(client); client.Dispose(); if (!_closed) UpdateSummary();
                }
            }
        }
        private async void StopButton_Click(object sender, RoutedEventArgs e) { await StopAllAsync(); }
        private async Task StopAllAsync()
        {
            // Stop does nothing when idle, and repeated clicks are ignored once stopping.
            if (!IsBusy || _stopping) return;
            // The token is cancelled first so loops break and delays throw, and then each live
            // client is asked to stop.
            _stopping = true; if (_batchCancellation != null) _batchCancellation.Cancel(); StopButton.IsEnabled = false;
            StatusText.Text = "正在停止全部下载…";
            // A copy of the list is taken because attempts remove their clients as they finish.
            await Task.WhenAll(_clients.ToArray().Select(client => client.StopAsync()));
        }
        private void UpdateControls()
        {
            // Port selection is locked during a batch and during discovery, while download
            // settings are locked only during a batch.
            SelectPortsButton.IsEnabled = RefreshPortsButton.IsEnabled = PortsList.IsEnabled = !IsBusy && !_refreshing;
            BaudComboBox.IsEnabled = ProgrammerComboBox.IsEnabled = FirmwareComboBox.IsEnabled = BrowseButton.IsEnabled = !IsBusy;
            ContinuousToggleButton.IsEnabled = !IsBusy && Rows.Count > 0;
            // Start needs at least one row, and Stop is enabled only during a batch that is not
            // already stopping.
            StartButton.IsEnabled = !IsBusy && !_refreshing && Rows.Count > 0; StopButton.IsEnabled = IsBusy && !_stopping;
        }
        private void UpdateSummary()
        {
            // The totals sum only checked rows, so the counts of unchecked ports are left out.
            SummaryText.Text = "已选 " + Rows.Count + "  ·  运行 " + Rows.Count(p => p.IsRunning) + "  ·  成功 " + Rows.Sum(p => p.SuccessCount) + "  ·  失败 " + Rows.Sum(p => p.FailureCount);
        }
        private void DeleteSnapshot()
        {
            string path = _snapshotPath; if (string.IsNullOrEmpty(path)) return;
            // The folder is removed only when empty, since a non-recursive Directory.Delete throws
            // IOException otherwise. On failure the path stays set, so a later call tries again.
            try { File.Delete(path); Directory.Delete(Path.GetDirectoryName(path)); _snapshotPath = null; }
            catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
        public void Dispose()
        {
            // Set first, so pending continuations see it and skip UI updates.
            _closed = true;
            if (_batchCancellation != null) _batchCancellation.Cancel();
            _timer.Stop(); _firmwareVersion++;
            // A copy is iterated because finishing attempts may remove clients from the list.
            foreach (var client in _clients.ToArray()) client.Dispose();
            DeleteSnapshot();
        }
    }
}
