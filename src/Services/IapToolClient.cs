/*
 * Runs the extracted command-line flashing tool as a child process, allowing one run at a time per
 * instance. Each line from stdout or stderr becomes an IapMessage. RunCore validates the request,
 * picks the executable and arguments, and records the run state under _syncRoot before starting.
 * HandleOutput parses each line, keeps the last result and file_check messages, and raises
 * MessageReceived. Process_Exited completes the returned task with an exit code and clears the
 * state. StopAsync asks the tool to stop through stdin and kills it if it has not exited within 25
 * seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TallaNor.Models;

namespace TallaNor.Services
{
    public sealed class IapToolClient : IDisposable, IFirmwareBackend
    {
        /// <summary>
        /// Guards every run-state field below, because output and exit events arrive on thread-pool
        /// threads.
        /// </summary>
        private readonly object _syncRoot = new object();
        private Process _process;
        private TaskCompletionSource<int> _exitCompletion;
        private bool _monitorMode;
        private bool _disposed;
        public IapMessage LastResult { get { lock (_syncRoot) return _lastResult; } }
        private IapMessage _lastResult;
        /// <summary>
        /// Set once a result has scheduled a kill; the exit code is then taken from that result,
        /// not from the killed process.
        /// </summary>
        private bool _finishing;
        /// <summary>
        /// Set for direct and online runs, which are left to exit by themselves after reporting a
        /// result.
        /// </summary>
        private bool _awaitNaturalExit;
        /// <summary>
        /// In check mode no messages are raised; only the file_check and result messages are kept.
        /// </summary>
        private bool _fileCheckMode;
        /// <summary>
        /// The KEF path is removed from every output line before parsing.
        /// </summary>
        private string _activeKefPath;
        private IapMessage _lastFileCheck;

        public event EventHandler<IapMessageEventArgs> MessageReceived;

        public void EnsureSupported(FirmwareOperationRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Any backend other than "link-pro" maps to the TX_Link programmer.
            string programmer = request.Backend == "link-pro" ? "TX_Link_pro" : "TX_Link";
            bool kef = !string.IsNullOrWhiteSpace(request.KefPath);
            var error = FirmwareOperation.GetError(request.FirmwarePath, kef, kef, request.Action, programmer, request.Firmware.Binding);
            if (error != null) throw new InvalidOperationException(error);
            // Upload requests are rejected here, whatever the backend.
            if (request.Action == "upload") throw new NotSupportedException("PRF 后端待接入");
            if (request.Backend == "link-pro" && !EmbeddedCliRuntime.HasHostOnlineBackend) throw new NotSupportedException("在线后端待接入");
            // KEF or PRF requests need the online backend, or else the direct PRF backend used
            // with a KEF, the direct backend and a PRF file.
            if (kef || request.Firmware.Format == FirmwareFormat.Prf)
            {
                if (!EmbeddedCliRuntime.HasHostOnlineBackend && (!kef || request.Backend != "direct" || request.Firmware.Format != FirmwareFormat.Prf || !EmbeddedCliRuntime.HasDirectPrfBackend))
                    throw new NotSupportedException("PRF 后端待接入");
            }
        }

        public async Task CheckAsync(FirmwareOperationRequest request, CancellationToken cancellation)
        {
            EnsureSupported(request);
            cancellation.ThrowIfCancellationRequested();
            // When no file check is required, the tool is not started at all.
            if (!request.RequiresFileCheck) return;
            Task<int> task = RunCore("check", null, 0, request.FirmwarePath, false, request.Backend == "link-pro" ? "TX_Link_pro" : "TX_Link", request.KefPath);
            int code;
            // Cancelling sends the tool a stop request; the second check then turns a cancelled
            // run into OperationCanceledException even if the tool returned 0.
            using (cancellation.Register(() => { StopAsync(); }))
                code = await task;
            cancellation.ThrowIfCancellationRequested();
            var r = LastResult;
            // A key failure gets its own exception type before the generic failure text is used.
            if (IsKeyValidationFailure(r)) throw new KeyValidationException();
            if (code != 0 || r == null || r.Success != true)
                throw new InvalidOperationException(GetFailureText(r, "固件校验失败"));
            IapMessage check; lock (_syncRoot) check = _lastFileCheck;
            // The tool's report must match the request. The checksum is compared with a "0x"
            // prefix and no regard to case, so "1A2B" matches "0x1a2b". A KEF CRC of 0x00AB must
            // appear as "00AB".
            if (check == null || check.CheckedFormat != (request.Firmware.Format == FirmwareFormat.Prf ? "PRF" : "DLF")
                || check.ChipId != request.Firmware.NativeChipId || !string.Equals("0x" + check.FirmwareChecksum, request.Firmware.Checksum, StringComparison.OrdinalIgnoreCase)
                || (request.SelectedKefCrc != null && !string.Equals(check.KefChecksum, request.SelectedKefCrc.Value.ToString("X4"), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("固件校验结果不一致");
            // The key mode must be "selected" when a KEF path is given and "default" otherwise,
            // and no KEF checksum may be reported without a KEF.
            if (EmbeddedCliRuntime.HasHostOnlineBackend && (check.KeyMode != (request.KefPath == null ? "default" : "selected") || request.KefPath == null && check.KefChecksum != null))
                throw new InvalidOperationException("固件校验结果不一致");
        }

        public async Task<int> RunAsync(FirmwareOperationRequest request, string port, int baud, bool monitor, CancellationToken cancellation)
        {
            EnsureSupported(request);
            cancellation.ThrowIfCancellationRequested();
            // The result is the tool's exit code, or 0 or 1 taken from its result message when the
            // process was killed after reporting.
            Task<int> task = RunCore(request.Action, port, baud, request.FirmwarePath, monitor, request.Backend == "link-pro" ? "TX_Link_pro" : "TX_Link", request.KefPath);
            using (cancellation.Register(() => { StopAsync(); }))
                return await task;
        }
        /// <summary>
        /// True from the moment RunCore registers a process until Process_Exited or a failed start
        /// clears it.
        /// </summary>
        public bool IsRunning { get { lock (_syncRoot) return _process != null; } }

        public Task<int> RunAsync(
            string action,
            string portName,
            int baudRate,
            string firmwarePath,
            bool monitorMode,
            string programmer = "TX_Link")
        {
            // This overload never passes a KEF path.
            return RunCore(action, portName, baudRate, firmwarePath, monitorMode, programmer, null);
        }

        private Task<int> RunCore(string action, string portName, int baudRate, string firmwarePath, bool monitorMode, string programmer, string kefPath)
        {
            // Once Dispose has run, every new run is refused.
            if (_disposed) throw new ObjectDisposedException("IapToolClient");
            bool pro = programmer == "TX_Link_pro";
            if (programmer != "TX_Link" && !pro) throw new ArgumentException("未知烧录器。", "programmer");
            bool check = action == "check";
            // "upload" and "info" are accepted only with TX_Link_pro; "check" with either
            // programmer.
            if (action != "upgrade" && action != "verify" && !check && !(pro && (action == "upload" || action == "info")))
                throw new ArgumentException("操作类型必须是 upgrade 或 verify。", "action");

            bool direct = false, online = false;
            if (action != "info")
            {
                bool kef = !string.IsNullOrWhiteSpace(kefPath);
                // Validation runs twice: first without the firmware's binding, then with the
                // binding read from the file. A check is validated as an upgrade.
                string error = FirmwareOperation.GetError(firmwarePath, kef, kef, check ? "upgrade" : action, programmer);
                if (error != null) throw new InvalidOperationException(error);
                FirmwareFileInfo info = KefPrfService.ReadFirmwareInfo(firmwarePath);
                error = FirmwareOperation.GetError(firmwarePath, kef, kef, check ? "upgrade" : action, programmer, info.Binding);
                if (error != null) throw new InvalidOperationException(error);
                // A PRF file sent through plain TX_Link counts as a direct run.
                direct = info.Format == FirmwareFormat.Prf && !pro;
                if (action == "upload") throw new NotSupportedException("PRF 后端待接入");
                online = EmbeddedCliRuntime.HasHostOnlineBackend;
                if (pro && !online) throw new NotSupportedException("在线后端待接入");
                if (info.Format == FirmwareFormat.Prf && !online && (!kef || !direct || !EmbeddedCliRuntime.HasDirectPrfBackend))
                    throw new NotSupportedException("PRF 后端待接入");
                if (kef && !direct && !online) throw new NotSupportedException("在线后端待接入");
            }
            else
            {
                // Identifying a device runs only on TX_Link_pro, through the online backend.
                online = EmbeddedCliRuntime.HasHostOnlineBackend;
                if (!online) throw new NotSupportedException("在线后端待接入");
            }
            // A check needs the direct or online backend and cannot run in monitor mode.
            if (check && (!direct && !online || monitorMode))
                throw new InvalidOperationException("不支持此预检操作");

            // Port and baud rate are needed only by real runs; a check talks to no device.
            if (!check && String.IsNullOrWhiteSpace(portName))
                throw new ArgumentException("请选择串口。", "portName");

            if (!check && baudRate <= 0)
                throw new ArgumentOutOfRangeException("baudRate", "波特率必须大于 0。");

            if (action != "info" &&
                (String.IsNullOrWhiteSpace(firmwarePath) || !File.Exists(firmwarePath)))
            {
                throw new FileNotFoundException("固件文件不存在。", firmwarePath);
            }

            // The .dlf extension is enforced only when neither the direct nor the online backend
            // is used.
            if (action != "info" && !direct && !online &&
                !string.Equals(Path.GetExtension(firmwarePath), ".dlf", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("仅支持 DLF 固件。", "firmwarePath");
            }

            if (monitorMode &&
                (action == "upload" || action == "info"))
            {
                throw new ArgumentException("装载和识别设备不能使用连续模式。", "monitorMode");
            }

            // TX_Link_pro runs must use 2000000 baud; other rates are rejected before starting.
            if (!check && pro && baudRate != 2000000)
                throw new ArgumentException("TX_Link_pro 当前通信波特率固定为 2000000。", "baudRate");

            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Each getter may extract files and can wait up to 15 seconds for the extraction lock.
            string executable = online ? EmbeddedCliRuntime.GetHostOnlineExecutable()
                : direct ? EmbeddedCliRuntime.GetDirectPrfExecutable() : EmbeddedCliRuntime.GetExecutable();
            // For example, an upgrade on COM3 at 115200 over TX_Link gives --action=upgrade
            // --port="COM3" --baud=115200 --firmware="..." --backend=direct.
            string args = BuildArguments(action, portName, baudRate, firmwarePath, monitorMode) + (pro ? " --backend=link-pro" : " --backend=direct");
            if (direct || online)
            {
                if (kefPath != null) args += " --kef=" + Quote(kefPath);
                args += " --iap-lib=" + Quote(EmbeddedCliRuntime.GetIapLibraryX64());
            }

            var process = new Process();
            // Continuations run asynchronously, so awaiting code never runs inline on the thread
            // that completes the task in Process_Exited.
            var completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            process.StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = baseDirectory,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
            // Without EnableRaisingEvents the Exited handler would never fire, and the returned
            // task would never complete.
            process.EnableRaisingEvents = true;
            process.OutputDataReceived += Process_OutputDataReceived;
            process.ErrorDataReceived += Process_ErrorDataReceived;
            process.Exited += Process_Exited;

            lock (_syncRoot)
            {
                // The new process is not started yet, so disposing it here is enough to refuse a
                // second concurrent run.
                if (_process != null)
                {
                    process.Dispose();
                    throw new InvalidOperationException("已有烧录任务正在运行。");
                }

                _process = process;
                _exitCompletion = completion;
                _monitorMode = monitorMode;
                _lastResult = null;
                _finishing = false;
                _awaitNaturalExit = direct || online;
                _fileCheckMode = check;
                _lastFileCheck = null;
                _activeKefPath = kefPath;
            }
            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                return completion.Task;
            }
            catch
            {
                // If starting fails, the state is cleared only while it still belongs to this
                // process, and the original exception is rethrown.
                CleanupProcess(process);
                lock (_syncRoot)
                {
                    if (ReferenceEquals(_process, process))
                    {
                        _process = null;
                        _exitCompletion = null;
                    }
                }
                throw;
            }
        }

        public async Task StopAsync()
        {
            Process process;
            Task<int> exitTask;

            lock (_syncRoot)
            {
                process = _process;
                exitTask = _exitCompletion == null ? null : _exitCompletion.Task;
            }

            // The state is read under the lock, but the write and the wait happen outside it, so
            // output handling can go on meanwhile.
            if (process == null) return;

            if (process != null)
            {
                try
                {
                    // Write errors are ignored, for example when the process has already exited or
                    // closed its input.
                    process.StandardInput.WriteLine("{\"cmd\":\"stop\"}");
                    process.StandardInput.Flush();
                }
                catch
                {
                }

                // If the process exits within 25 seconds no kill is needed; otherwise it falls
                // through to TryKill.
                if (exitTask != null &&
                    await Task.WhenAny(exitTask, Task.Delay(25000)) == exitTask)
                {
                    return;
                }
            }

            TryKill(process);
        }

        /// <summary>
        /// Blank lines from either stream are dropped; both streams feed the same parser.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e) { if (!string.IsNullOrWhiteSpace(e.Data)) HandleOutput(sender as Process, e.Data); }
        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e) { if (!string.IsNullOrWhiteSpace(e.Data)) HandleOutput(sender as Process, e.Data); }

        private void HandleOutput(Process process, string line)
        {
            IapMessage message;
            bool finish = false;
            bool check;
            lock (_syncRoot)
            {
                // Lines from a process that is no longer the current one are ignored, for example
                // late output after a new run has started.
                if (!ReferenceEquals(_process, process))
                    return;
                // The KEF path is redacted in its JSON-escaped, raw and forward-slash forms. For
                // example, C:\k\a.kef appears as C:\\k\\a.kef inside JSON text.
                if (!string.IsNullOrWhiteSpace(_activeKefPath))
                    line = line.Replace(_activeKefPath.Replace("\\", "\\\\"), "[KEF]")
                               .Replace(_activeKefPath, "[KEF]").Replace(_activeKefPath.Replace('\\', '/'), "[KEF]");
                message = IapMessage.Parse(line);
                check = _fileCheckMode;
                if (message.Type == "file_check") _lastFileCheck = message;
                if (message.Type == "result")
                {
                    _lastResult = message;
                    // In monitor mode a result does not end the run unless the port could not be
                    // opened.
                    if (!_awaitNaturalExit && !_finishing && (!_monitorMode || IsPortOpenFailure(message)))
                    {
                        _finishing = true; finish = true;
                    }
                }
            }
            // Events are raised outside the lock; file_check messages and every message in check
            // mode are never raised.
            if (!check && message.Type != "file_check") RaiseMessage(message);
            if (finish) FinishAfterResultAsync(process);
        }

        /// <summary>
        /// Matches the port-open failure text in either the Error or the ErrorMessage field.
        /// </summary>
        public static bool IsPortOpenFailure(IapMessage message) { return message != null && message.Type == "result" && message.Success == false && string.Equals(message.Error, "串口打开失败", StringComparison.Ordinal) || message != null && message.Type == "result" && message.Success == false && string.Equals(message.ErrorMessage, "串口打开失败", StringComparison.Ordinal); }
        public static bool IsKeyValidationFailure(IapMessage message) { return message != null && message.Type == "result" && message.Success == false && string.Equals(message.Error, "key校验错误", StringComparison.Ordinal) || message != null && message.Type == "result" && message.Success == false && string.Equals(message.ErrorMessage, "key校验错误", StringComparison.Ordinal); }
        public static string GetFailureText(IapMessage message, string fallback)
        {
            if (IsKeyValidationFailure(message)) return "key校验错误";
            if (IsPortOpenFailure(message)) return "串口打开失败，请检查占用";
            // Prefers ErrorMessage, then Error, then the fallback text.
            return message == null ? fallback : (message.ErrorMessage ?? message.Error ?? fallback);
        }

        /// <summary>
        /// Waits 200 ms after a result so the tool can finish writing, then kills it only if it is
        /// still the current process.
        /// </summary>
        private async void FinishAfterResultAsync(Process process)
        {
            await Task.Delay(200).ConfigureAwait(false);
            lock (_syncRoot)
            {
                if (ReferenceEquals(_process, process))
                    TryKill(process);
            }
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            var process = sender as Process;
            if (process == null) return;

            int exitCode = -1;
            try
            {
                // WaitForExit without a timeout also waits for the redirected streams to drain, so
                // HandleOutput has seen the last lines before the state is cleared. The exit code
                // stays -1 if it cannot be read.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            catch
            {
            }

            TaskCompletionSource<int> completion = null;
            lock (_syncRoot)
            {
                if (ReferenceEquals(_process, process))
                {
                    if (_finishing && _lastResult != null)
                        exitCode = _lastResult.Success == true ? 0 : 1;
                    completion = _exitCompletion;
                    _process = null;
                    _exitCompletion = null;
                    _monitorMode = false;
                    _fileCheckMode = false;
                    _activeKefPath = null;
                }
            }

            if (completion != null)
                completion.TrySetResult(exitCode);

            CleanupProcess(process);
        }

        private void RaiseMessage(IapMessage message)
        {
            var handler = MessageReceived;
            if (handler != null)
                handler(this, new IapMessageEventArgs(message));
        }

        private static string BuildArguments(
            string action,
            string portName,
            int baudRate,
            string firmwarePath,
            bool monitorMode)
        {
            var builder = new StringBuilder();
            builder.Append("--action=").Append(action);
            // A check gets no port or baud arguments, and info gets no firmware argument.
            if (action != "check") builder.Append(" --port=").Append(Quote(portName)).Append(" --baud=").Append(baudRate);
            if (action != "info") builder.Append(" --firmware=").Append(Quote(firmwarePath));

            if (monitorMode)
                builder.Append(" --monitor");

            return builder.ToString();
        }

        private static string Quote(string value)
        {
            // Null becomes an empty quoted argument, and embedded quotes get a backslash; for
            // example, a"b becomes "a\"b".
            if (value == null) return "\"\"";
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private static void TryKill(Process process)
        {
            try
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
            catch
            {
            }
        }

        private static void CleanupProcess(Process process)
        {
            if (process == null) return;
            try
            {
                process.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dispose kills only the running process; Process_Exited then completes its task and
        /// releases it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Process process;
            lock (_syncRoot) process = _process;
            TryKill(process);
        }
    }
}
