/*
 * Creates the main window. It loads the settings once and hands them to the factory view, then
 * sets up the terminal before the firmware tab, which reuses the terminal's baud list. Settings
 * are saved on every factory view change and again on close.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace TallaNor
{
    public partial class MainWindow : Window
    {
        private readonly AppSettings _settings = AppSettings.Load();

        public MainWindow()
        {
            InitializeComponent();
            FactoryView.Initialize(_settings, _settings.FirmwareHistory);
            InitializeTerminal();
            InitializeFirmware();
        }

        private void FactoryView_SettingsChanged(object sender, EventArgs e) { SaveSettings(); }

        /// <summary>
        /// A non-empty firmware path moves to the front of the history, without duplicates.
        /// </summary>
        private void SaveSettings()
        {
            FactoryView.CopySettings(_settings);
            string path = _settings.FactoryFirmwarePath;
            if (path.Length > 0)
            {
                // The comparison ignores case. For example, history [C:\a.dlf, C:\B.dlf] with path
                // c:\b.dlf becomes [c:\b.dlf, C:\a.dlf].
                _settings.FirmwareHistory.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                _settings.FirmwareHistory.Insert(0, path);
            }
            _settings.Save();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            SaveSettings();
            // Only requests a stop. The running start handler finishes and cleans up in its own
            // finally block.
            if (_firmwareCancellation != null) _firmwareCancellation.Cancel();
            FactoryView.Dispose();
            _terminal.Dispose();
        }
    }
}
