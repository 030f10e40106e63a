/*
 * Shows one channel of a multi-channel signal as a live plot and lets the user pick the channel,
 * how many recent points to show, whether to follow the newest data, and whether to pause redraws.
 * Full channel history comes from the injected provider delegate on each channel change, while a
 * host streams new samples in through AppendSamples. Import and clear are only raised as events,
 * so the host owns the data, and ClearPlot or ReloadSelectedChannel are how it pushes changes
 * back. Setting the combo selections at the end of the constructor fires their handlers, which
 * reload data and apply the window size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TallaNor.Controls;
using TallaNor.Models;

namespace TallaNor
{
    public sealed class SignalPlotWindow : Window
    {
        /// <summary>
        /// Called with a zero-based channel index (0–7) and expected to return every stored value
        /// for that channel.
        /// </summary>
        private readonly Func<int, IEnumerable<double>> _channelDataProvider;
        private readonly ComboBox _channelComboBox;
        private readonly ComboBox _windowComboBox;
        private readonly CheckBox _followCheckBox;
        private readonly SignalPlotControl _plot;
        /// <summary>
        /// While true, appended data is still stored in the plot but not redrawn; resuming calls
        /// RefreshPlot so the skipped points appear.
        /// </summary>
        private bool _paused;

        public event RoutedEventHandler ImportRequested;
        public event RoutedEventHandler ClearRequested;

        public SignalPlotWindow(Func<int, IEnumerable<double>> channelDataProvider, int initialChannel, int visibleSampleCount, bool followLatest)
        {
            _channelDataProvider = channelDataProvider ?? throw new ArgumentNullException(nameof(channelDataProvider));
            Width = 900;
            Height = 520;
            MinWidth = 620;
            MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // SetResourceReference binds dynamically, so brushes follow later resource changes
            // such as a theme switch.
            SetResourceReference(BackgroundProperty, "WindowBrush");

            var grid = new Grid { Margin = new Thickness(18) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            grid.RowDefinitions.Add(new RowDefinition());

            var toolbarBorder = new Border { Padding = new Thickness(13), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
            toolbarBorder.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            toolbarBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            var toolbar = new WrapPanel { Orientation = Orientation.Horizontal };
            toolbar.Children.Add(CreateLabel("显示通道"));
            // If the style resource is not found, TryFindResource yields null and the default
            // ComboBox style is used.
            _channelComboBox = new ComboBox { Width = 128, Margin = new Thickness(8, 0, 18, 0), Style = TryFindResource("FieldComboBoxStyle") as Style };
            // Item index i-1 is the zero-based channel index, so SelectedIndex doubles as the
            // channel number everywhere else.
            for (int i = 1; i <= 8; i++) _channelComboBox.Items.Add("通道 " + i.ToString());
            _channelComboBox.SelectionChanged += ChannelComboBox_SelectionChanged;
            toolbar.Children.Add(_channelComboBox);

            toolbar.Children.Add(CreateLabel("显示范围"));
            _windowComboBox = new ComboBox { Width = 112, Margin = new Thickness(8, 0, 18, 0), Style = TryFindResource("FieldComboBoxStyle") as Style };
            AddWindowOption("500 点", 500);
            AddWindowOption("1000 点", 1000);
            AddWindowOption("2000 点", 2000);
            AddWindowOption("5000 点", 5000);
            // A value of 0 is passed to the plot as VisibleSampleCount and is the option for
            // showing every point.
            AddWindowOption("全部", 0);
            _windowComboBox.SelectionChanged += WindowComboBox_SelectionChanged;
            toolbar.Children.Add(_windowComboBox);

            _followCheckBox = new CheckBox { Content = "实时跟随", IsChecked = followLatest, VerticalAlignment = VerticalAlignment.Center };
            _followCheckBox.Click += FollowCheckBox_Click;
            toolbar.Children.Add(_followCheckBox);

            var importButton = CreateToolbarButton("导入");
            importButton.Click += (sender, e) => ImportRequested?.Invoke(this, e);
            toolbar.Children.Add(importButton);

            var pauseButton = CreateToolbarButton("暂停");
            pauseButton.Click += (sender, e) => { _paused = !_paused; pauseButton.Content = _paused ? "继续" : "暂停"; if (!_paused) _plot.RefreshPlot(); };
            toolbar.Children.Add(pauseButton);

            var clearButton = CreateToolbarButton("清空");
            clearButton.Click += (sender, e) => ClearRequested?.Invoke(this, e);
            toolbar.Children.Add(clearButton);
            toolbarBorder.Child = toolbar;
            grid.Children.Add(toolbarBorder);

            var plotBorder = new Border { Padding = new Thickness(1), CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1) };
            plotBorder.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            plotBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            Grid.SetRow(plotBorder, 2);
            _plot = new SignalPlotControl
            {
                LineBrush = new SolidColorBrush(Color.FromRgb(79, 140, 255)),
                VisibleSampleCount = visibleSampleCount,
                FollowLatest = followLatest
            };
            plotBorder.Child = _plot;
            grid.Children.Add(plotBorder);
            Content = grid;

            // Clamps out-of-range channels, for example 9 becomes 7 and -2 becomes 0; this
            // assignment fires ChannelComboBox_SelectionChanged, which already loads the channel.
            _channelComboBox.SelectedIndex = Math.Max(0, Math.Min(7, initialChannel));
            // Selecting here fires WindowComboBox_SelectionChanged, which can overwrite the
            // VisibleSampleCount set in the initializer above.
            SelectWindowOption(visibleSampleCount);
            ReloadSelectedChannel();
        }

        public int SelectedChannelIndex
        {
            // SelectedIndex is -1 when nothing is selected, so this falls back to the first
            // channel rather than passing -1 to the provider or samples.
            get { return Math.Max(0, _channelComboBox.SelectedIndex); }
        }

        /// <summary>
        /// Extracts the currently shown channel from each sample and appends those values in one
        /// batch; redraw is forced off while paused.
        /// </summary>
        public void AppendSamples(IEnumerable<SignalSample> samples, bool redraw)
        {
            if (samples == null) return;
            int channel = SelectedChannelIndex;
            var values = new List<double>();
            foreach (SignalSample sample in samples)
            {
                double value;
                // Null samples and samples lacking the channel are skipped, so the appended count
                // can be smaller than the input count.
                if (sample != null && sample.TryGetChannel(channel, out value)) values.Add(value);
            }
            _plot.AppendRange(values, redraw && !_paused);
        }

        /// <summary>
        /// Replaces the whole plot with the provider's data for the selected channel and retitles
        /// both the plot and the window to match.
        /// </summary>
        public void ReloadSelectedChannel()
        {
            _plot.PlotTitle = "通道 " + (SelectedChannelIndex + 1).ToString();
            Title = "TX Downloader 实时曲线 - " + _plot.PlotTitle;
            _plot.ReplaceData(_channelDataProvider(SelectedChannelIndex));
        }

        public void ClearPlot() { _plot.Clear(); }
        public void RefreshPlot() { _plot.RefreshPlot(); }

        private TextBlock CreateLabel(string text)
        {
            var label = new TextBlock { Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            return label;
        }

        private Button CreateToolbarButton(string text)
        {
            return new Button
            {
                Content = text,
                Style = TryFindResource("SecondaryButtonStyle") as Style,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(8, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
        }

        /// <summary>
        /// The value is kept as an invariant-culture string in Tag and parsed back in
        /// WindowComboBox_SelectionChanged.
        /// </summary>
        private void AddWindowOption(string text, int value)
        {
            _windowComboBox.Items.Add(new ComboBoxItem { Content = text, Tag = value.ToString(CultureInfo.InvariantCulture) });
        }

        private void SelectWindowOption(int value)
        {
            // Matches by exact ordinal string compare of the tag, so only the five listed counts
            // match; for example 300 finds no item.
            ComboBoxItem item = _windowComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(Convert.ToString(i.Tag), value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
            // Unmatched values fall back to the second item, 1000 points, so a requested 300 ends
            // up as 1000 once the handler runs.
            _windowComboBox.SelectedItem = item ?? _windowComboBox.Items[1];
        }

        private void ChannelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The guard skips reloading until the plot control exists.
            if (_plot != null) ReloadSelectedChannel();
        }

        private void WindowComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = _windowComboBox.SelectedItem as ComboBoxItem;
            int value;
            // Items with a missing or non-numeric tag leave the current VisibleSampleCount
            // unchanged.
            if (item != null && int.TryParse(Convert.ToString(item.Tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) _plot.VisibleSampleCount = value;
        }

        private void FollowCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; only an explicit true turns following on, and both false and
            // null turn it off.
            _plot.FollowLatest = _followCheckBox.IsChecked == true;
        }
    }
}
