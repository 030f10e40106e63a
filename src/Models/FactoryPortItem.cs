/*
 * Holds the per-port state shown while firmware is downloaded over that serial port: a progress
 * percent, status text, an outcome keyword and success and failure counters. A run starts with
 * Begin, which clears the counters, or with Resume, which keeps them. ApplyMessage then folds in
 * each parsed tool message, and Finish or End closes the run. Each change raises PropertyChanged
 * with an empty name, which bindings treat as all properties changed. Continuous mode lets one run
 * cover several rounds, and each round is counted once when its result arrives.
 */
using System;
using System.ComponentModel;

namespace TallaNor.Models
{
    public sealed class FactoryPortItem : INotifyPropertyChanged
    {
        private bool _selected;
        private bool _continuous;
        /// <summary>
        /// Set once the current round has a result; a later status from the listed early phases
        /// clears it so the next round can start in continuous mode.
        /// </summary>
        private bool _roundFinished;
        /// <summary>
        /// Remembers the result object already counted, so a message seen by both ApplyMessage and
        /// Finish adds only one count.
        /// </summary>
        private IapMessage _countedResult;
        private string _phase = string.Empty;

        public FactoryPortItem(TallaNor.Services.SerialPortInfo port)
        {
            PortName = port.PortName;
            DisplayName = port.DisplayName;
            IsAvailable = true;
            Status = "准备就绪";
            Outcome = "Ready";
        }

        public string PortName { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsAvailable { get; set; }
        public string SelectionLabel { get { return DisplayName + (IsAvailable ? string.Empty : "（未连接）"); } }
        public bool IsSelected
        {
            get { return _selected; }
            set { if (_selected != value) { _selected = value; Notify("IsSelected"); } }
        }
        public int Percent { get; private set; }
        public string Status { get; private set; }
        public string Outcome { get; private set; }
        public bool IsRunning { get; private set; }
        public int SuccessCount { get; private set; }
        public int FailureCount { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;

        public void Begin(bool continuous = false)
        {
            _continuous = continuous;
            SuccessCount = FailureCount = 0;
            Resume();
        }

        public void Resume()
        {
            _roundFinished = false;
            _countedResult = null;
            Percent = 0;
            _phase = string.Empty;
            Status = "正在启动";
            Outcome = "Running";
            IsRunning = true;
            NotifyAll();
        }

        public void ApplyMessage(IapMessage message)
        {
            // Messages that arrive after End, or before Begin, are ignored.
            if (!IsRunning || message == null) return;
            if (message.Type == "status" && !string.IsNullOrWhiteSpace(message.Status))
            {
                // In continuous mode the tool keeps running after a result. One of these statuses
                // means a new round has begun, so the percent and outcome are reset.
                if (_roundFinished && (message.Status == "检测中" || message.Status == "连接中"
                    || message.Status == "推送ISP中" || message.Status == "擦除中" || message.Status == "写入中"))
                {
                    _roundFinished = false;
                    Percent = 0;
                    Outcome = "Running";
                }
                _phase = message.Status;
                Status = _phase;
            }
            else if (message.Type == "progress")
            {
                if (!string.IsNullOrWhiteSpace(message.Phase)) _phase = message.Phase;
                Status = string.IsNullOrWhiteSpace(_phase) ? "下载中" : _phase;
                // The percent only moves during write phases and never goes down. It is clamped to
                // 0 to 100, and a missing value counts as 0.
                if (IsWritePhase(_phase))
                    Percent = Math.Max(Percent, Math.Max(0, Math.Min(100, message.Percent.GetValueOrDefault())));
            }
            else if (message.Type == "result")
            {
                // The result is counted toward the totals here. In continuous mode a success
                // reports waiting for the next device instead of done.
                CountResult(message);
                _roundFinished = true;
                Outcome = message.Success == true ? "Success" : "Failed";
                Status = message.Success == true
                    ? (_continuous ? "本轮成功，等待下一台" : "下载成功")
                    : (message.ErrorMessage ?? message.Error ?? "下载失败");
                if (message.Success == true) Percent = 100;
            }
            else if (message.Type == "log" && message.Message != null)
            {
                // Only these two log texts replace the status; all other log lines are ignored.
                if (message.Message.Contains("等待芯片") || message.Message.Contains("芯片已拔出")) Status = message.Message;
            }
            NotifyAll();
        }

        private void CountResult(IapMessage result)
        {
            // Duplicates are detected by reference, so two separate result objects with equal
            // content are both counted. A result with no success value counts toward neither
            // total.
            if (result == null || ReferenceEquals(result, _countedResult)) return;
            _countedResult = result;
            if (result.Success == true) SuccessCount++;
            else if (result.Success == false) FailureCount++;
        }

        private static bool IsWritePhase(string phase)
        {
            return phase == "写入中" || phase == "写入" || phase == "下载中" || string.Equals(phase, "write", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "writing", StringComparison.OrdinalIgnoreCase) || string.Equals(phase, "download", StringComparison.OrdinalIgnoreCase);
        }

        public void Finish(IapMessage result, int exitCode, bool stopping)
        {
            CountResult(result);
            // Stopping a continuous run ends as Stopped whatever the last round did, unless
            // IapToolClient.IsPortOpenFailure matches the result; in that case the result is
            // reported below.
            if (_continuous && stopping && !TallaNor.Services.IapToolClient.IsPortOpenFailure(result))
            {
                End("Stopped", "已停止");
                return;
            }
            if (result != null && result.Success == true)
            {
                Percent = 100;
                End("Success", "下载成功");
            }
            else if (result != null && result.Success == false) End("Failed", result.ErrorMessage ?? result.Error ?? "下载失败");
            else if (stopping) End("Stopped", "已停止");
            else End("Failed", "未收到成功结果（退出码 " + exitCode + "）");
        }

        public void End(string outcome, string status)
        {
            // A failure always shows at least one in the failure count, even when no result
            // message was counted.
            if (outcome == "Failed" && FailureCount == 0) FailureCount = 1;
            IsRunning = false;
            Outcome = outcome;
            Status = status;
            NotifyAll();
        }

        public void RefreshPort(TallaNor.Services.SerialPortInfo port)
        {
            // A null port marks the item unavailable but keeps its last display name.
            IsAvailable = port != null;
            if (port != null) DisplayName = port.DisplayName;
            NotifyAll();
        }

        private void NotifyAll() { Notify(string.Empty); }
        private void Notify(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
