/*
 * Draws a scrolling line chart of one numeric series in WPF and lets the user pan, zoom and
 * inspect it with the mouse. Callers push values through AppendRange or ReplaceData. The control
 * keeps at most 200000 values and stores the visible window as a sample count plus a distance from
 * the newest sample; GetViewRange turns these into a half-open [start, end) index range. OnRender
 * works out that range and the vertical scale again on every pass, then draws the grid, the
 * labels, the line and the hover marker in that order. The mouse handlers only change the window
 * fields or the hover index and then ask for a redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TallaNor.Controls
{
    public sealed class SignalPlotControl : FrameworkElement
    {
        /// <summary>
        /// When an append goes past this count, the oldest samples are removed from the front of
        /// the list.
        /// </summary>
        private const int MaxRetainedSamples = 200000;
        /// <summary>
        /// Smallest window width in samples. GetViewRange and ClampView use it, and it is also the
        /// limit for zooming in.
        /// </summary>
        private const int MinimumVisibleSamples = 20;
        /// <summary>
        /// Margins between the control edge and the plot rectangle, which leave room for the title
        /// above and the scale labels at the left and below.
        /// </summary>
        private const double PlotLeft = 55;
        private const double PlotTop = 30;
        private const double PlotRight = 14;
        private const double PlotBottom = 31;
        private readonly List<double> _values = new List<double>();
        /// <summary>
        /// While true, each append resets _offsetFromEnd to 0 so the window stays on the newest
        /// data.
        /// </summary>
        private bool _followLatest = true;
        /// <summary>
        /// Requested window width in samples; zero or less means every retained sample is shown.
        /// </summary>
        private int _visibleSampleCount = 1000;
        /// <summary>
        /// How many samples the right edge of the window sits before the newest one; 0 means the
        /// window ends at the newest sample.
        /// </summary>
        private int _offsetFromEnd;
        private bool _dragging;
        private Point _dragStart;
        /// <summary>
        /// Offset saved at mouse-down, so each move computes the pan from the drag start instead of
        /// adding up rounding from every move.
        /// </summary>
        private int _dragStartOffset;
        /// <summary>
        /// Absolute index into _values of the sample under the cursor, or -1 when no sample is
        /// marked.
        /// </summary>
        private int _hoverIndex = -1;

        public SignalPlotControl()
        {
            // Focusable lets a click take focus; ClipToBounds keeps all drawing inside the
            // control.
            Focusable = true;
            SnapsToDevicePixels = true;
            ClipToBounds = true;
            Cursor = Cursors.Cross;
        }

        public string PlotTitle { get; set; }
        public Brush LineBrush { get; set; }

        public int SampleCount { get { return _values.Count; } }
        public bool FollowLatest
        {
            get { return _followLatest; }
            // Turning following on snaps the window back to the newest data; turning it off keeps
            // the current offset.
            set { _followLatest = value; if (value) _offsetFromEnd = 0; InvalidateVisual(); }
        }

        public int VisibleSampleCount
        {
            get { return _visibleSampleCount; }
            // Negative widths become 0, which means show everything. The offset is then clamped so
            // the new window still fits inside the data.
            set { _visibleSampleCount = Math.Max(0, value); ClampView(); InvalidateVisual(); }
        }

        /// <summary>
        /// Pass false for redraw to add several batches and draw once afterwards through
        /// RefreshPlot.
        /// </summary>
        public void AppendRange(IEnumerable<double> values, bool redraw)
        {
            if (values == null) return;
            // NaN and infinite values are dropped here because they would break the min/max
            // scaling in OnRender.
            _values.AddRange(values.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)));
            if (_values.Count > MaxRetainedSamples)
            {
                int removeCount = _values.Count - MaxRetainedSamples;
                _values.RemoveRange(0, removeCount);
                // Removing from the front shifts every index down, so the stored hover index would
                // point at a different sample.
                _hoverIndex = -1;
            }
            // When not following, the offset is kept. The window therefore keeps its distance from
            // the newest sample and still moves forward by the number of values added.
            if (_followLatest) _offsetFromEnd = 0;
            ClampView();
            if (redraw) InvalidateVisual();
        }

        public void ReplaceData(IEnumerable<double> values)
        {
            // Offset and hover are reset before the append because both refer to positions in the
            // old data.
            _values.Clear();
            _offsetFromEnd = 0;
            _hoverIndex = -1;
            AppendRange(values, true);
        }

        public void Clear()
        {
            _values.Clear();
            _offsetFromEnd = 0;
            _hoverIndex = -1;
            InvalidateVisual();
        }

        public void RefreshPlot()
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Brush textBrush = GetBrush("TextBrush", Color.FromRgb(196, 204, 214));
            Brush mutedBrush = GetBrush("MutedTextBrush", Color.FromRgb(142, 160, 182));
            Brush borderBrush = GetBrush("BorderBrush", Color.FromRgb(38, 52, 71));
            Brush fieldBrush = GetBrush("FieldBrush", Color.FromRgb(13, 22, 33));
            Brush lineBrush = LineBrush ?? GetBrush("PrimaryBrush", Color.FromRgb(79, 140, 255));

            // The background and title are drawn before the size check, so a control too small for
            // a plot still shows them.
            drawingContext.DrawRectangle(fieldBrush, null, new Rect(RenderSize));
            DrawText(drawingContext, PlotTitle ?? "曲线", 13, textBrush, 13, 8);
            Rect area = GetPlotArea();
            if (area.Width <= 2.0 || area.Height <= 2.0) return;
            DrawGrid(drawingContext, area, borderBrush, mutedBrush);

            if (_values.Count == 0)
            {
                DrawCenteredText(drawingContext, "等待通道数值数据…", 12, mutedBrush, area);
                return;
            }

            int start, end;
            GetViewRange(out start, out end);
            if (end <= start) return;
            // The vertical scale comes only from the visible window, so the line fills the plot
            // height when zoomed in.
            double min = _values[start], max = _values[start];
            for (int index = start + 1; index < end; index++)
            {
                min = Math.Min(min, _values[index]);
                max = Math.Max(max, _values[index]);
            }
            // A flat window would give a zero range and divide by zero in ToPoint, so the range is
            // widened. For example, values that all equal 50 give a pad of 2.5 and a range of 47.5
            // to 52.5; values that are all 0 give a pad of 1.
            if (Math.Abs(max - min) < 0.0000001)
            {
                double pad = Math.Max(1.0, Math.Abs(max) * 0.05);
                min -= pad; max += pad;
            }
            else
            {
                // Otherwise a 6% margin on each side keeps the peaks off the border: data from 0
                // to 100 is scaled over -6 to 106.
                double pad = (max - min) * 0.06;
                min -= pad; max += pad;
            }

            // Drawn in this order so the hover marker and its bubble sit on top of the line.
            DrawScaleLabels(drawingContext, area, start, end, min, max, mutedBrush);
            DrawSignal(drawingContext, area, start, end, min, max, lineBrush);
            DrawHover(drawingContext, area, start, end, min, max, lineBrush, mutedBrush, textBrush);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            _dragging = true;
            _dragStart = e.GetPosition(this);
            _dragStartOffset = _offsetFromEnd;
            // Capturing the mouse keeps move and button-up events arriving while the pointer is
            // outside the control during a drag.
            CaptureMouse();
            Cursor = Cursors.SizeWE;
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragging)
            {
                _dragging = false;
                ReleaseMouseCapture();
                Cursor = Cursors.Cross;
                e.Handled = true;
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture can be lost mid-drag, e.g. when the window loses focus, with no button up.
            _dragging = false;
            Cursor = Cursors.Cross;
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            // Right-click returns to the newest data through the property, which also resets the
            // offset.
            FollowLatest = true;
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point position = e.GetPosition(this);
            Rect area = GetPlotArea();
            int start, end;
            GetViewRange(out start, out end);
            if (_dragging && area.Width > 0 && end > start)
            {
                int visible = end - start;
                // Converts pixels to samples at the window's scale. For example, an 80 px drag to
                // the right on an 800 px plot showing 1000 samples adds 100 to the offset and
                // moves the view toward older data; dragging left moves it toward newer data.
                double deltaSamples = (position.X - _dragStart.X) / area.Width * visible;
                _offsetFromEnd = _dragStartOffset + (int)Math.Round(deltaSamples);
                // Any drag turns following off; ClampView then keeps the offset between 0 and the
                // oldest window that can be reached.
                _followLatest = false;
                ClampView();
                InvalidateVisual();
                return;
            }
            int previousHover = _hoverIndex;
            if (area.Contains(position) && end > start)
            {
                double ratio = Math.Max(0.0, Math.Min(1.0, (position.X - area.Left) / area.Width));
                int visible = end - start;
                // Maps the cursor position across the plot width onto the visible indices, so the
                // left edge picks start and the right edge picks end - 1. With start 3800 and 1000
                // visible, the middle of the plot gives 3800 + round(499.5) = 4300.
                _hoverIndex = start + (int)Math.Round(ratio * (visible - 1));
            }
            else _hoverIndex = -1;
            // Redraws only when the marked sample changes, not on every pixel of movement.
            if (_hoverIndex != previousHover) InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // While dragging, the hover state is left alone because the captured mouse can be
            // outside the control.
            if (!_dragging && _hoverIndex >= 0)
            {
                _hoverIndex = -1;
                InvalidateVisual();
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // With fewer samples than the minimum window, there is nothing to zoom.
            if (_values.Count < MinimumVisibleSamples) return;
            int start, end;
            GetViewRange(out start, out end);
            int currentVisible = Math.Max(MinimumVisibleSamples, end - start);
            // Rolling the wheel forward narrows the window by a factor of 1.25 (zoom in) and
            // rolling it back widens it. The result is clamped between the minimum window and the
            // total sample count.
            int nextVisible = e.Delta > 0 ? (int)Math.Round(currentVisible / 1.25) : (int)Math.Round(currentVisible * 1.25);
            nextVisible = Math.Max(MinimumVisibleSamples, Math.Min(_values.Count, nextVisible));
            Rect area = GetPlotArea();
            Point position = e.GetPosition(this);
            double ratio = area.Width <= 0 ? 0.5 : Math.Max(0.0, Math.Min(1.0, (position.X - area.Left) / area.Width));
            // Keeps the sample under the cursor in place. With start 9000, 1000 visible and the
            // cursor a quarter of the way across, the pivot is 9249.75; zooming in to 800 gives
            // nextStart = round(9049.75) = 9050, so the pivot stays a quarter of the way into the
            // new window.
            double pivot = start + ratio * Math.Max(1, currentVisible - 1);
            int nextStart = (int)Math.Round(pivot - ratio * nextVisible);
            // Clamps the start so the new window lies entirely within the data.
            nextStart = Math.Max(0, Math.Min(Math.Max(0, _values.Count - nextVisible), nextStart));
            int nextEnd = nextStart + nextVisible;
            _visibleSampleCount = nextVisible;
            // Stored back in offset-from-end form; a window that reaches the newest sample turns
            // following on again.
            _offsetFromEnd = Math.Max(0, _values.Count - nextEnd);
            _followLatest = _offsetFromEnd == 0;
            InvalidateVisual();
            e.Handled = true;
        }

        private Rect GetPlotArea()
        {
            // Width and height are floored at 0, so a control smaller than its margins gives an
            // empty rectangle, which OnRender skips.
            return new Rect(PlotLeft, PlotTop, Math.Max(0, ActualWidth - PlotLeft - PlotRight), Math.Max(0, ActualHeight - PlotTop - PlotBottom));
        }

        private void GetViewRange(out int start, out int end)
        {
            int total = _values.Count;
            // Uses the same width rule as ClampView: the requested count is raised to the minimum
            // and capped at the total. For example, 5000 samples with width 1000 and offset 200
            // give end 4800 and start 3800; start is floored at 0 when there are fewer samples.
            int visible = _visibleSampleCount <= 0 ? total : Math.Min(total, Math.Max(MinimumVisibleSamples, _visibleSampleCount));
            end = Math.Max(0, total - _offsetFromEnd);
            start = Math.Max(0, end - visible);
        }

        private void ClampView()
        {
            int total = _values.Count;
            int visible = _visibleSampleCount <= 0 ? total : Math.Min(total, Math.Max(MinimumVisibleSamples, _visibleSampleCount));
            // Keeps the offset between 0 and total - visible, so the window never runs past the
            // oldest sample.
            _offsetFromEnd = Math.Max(0, Math.Min(Math.Max(0, total - visible), _offsetFromEnd));
            if (_offsetFromEnd == 0 && _followLatest) _followLatest = true;
        }

        private static void DrawGrid(DrawingContext drawingContext, Rect area, Brush borderBrush, Brush mutedBrush)
        {
            Pen linePen = new Pen(borderBrush, 0.7);
            // Five lines in each direction, edges included, split the plot into a 4 by 4 grid.
            for (int index = 0; index <= 4; index++)
            {
                double ratio = index / 4.0;
                double x = area.Left + area.Width * ratio;
                double y = area.Top + area.Height * ratio;
                drawingContext.DrawLine(linePen, new Point(x, area.Top), new Point(x, area.Bottom));
                drawingContext.DrawLine(linePen, new Point(area.Left, y), new Point(area.Right, y));
            }
            drawingContext.DrawRectangle(null, new Pen(mutedBrush, 0.8), area);
        }

        private static void DrawScaleLabels(DrawingContext drawingContext, Rect area, int start, int end,
            double minimum, double maximum, Brush brush)
        {
            // The left labels show the padded vertical range; the bottom labels show the first and
            // last visible sample indices.
            DrawText(drawingContext, FormatNumber(maximum), 9.5, brush, 4, area.Top - 6);
            DrawText(drawingContext, FormatNumber(minimum), 9.5, brush, 4, area.Bottom - 7);
            DrawText(drawingContext, start.ToString(CultureInfo.InvariantCulture), 9.5, brush, area.Left, area.Bottom + 7);
            // The text is measured first so it can be right-aligned to the plot edge.
            FormattedText endText = CreateText(Math.Max(start, end - 1).ToString(CultureInfo.InvariantCulture), 9.5, brush);
            DrawText(drawingContext, endText, area.Right - endText.Width, area.Bottom + 7);
        }

        private void DrawSignal(DrawingContext drawingContext, Rect area, int start, int end,
            double minimum, double maximum, Brush lineBrush)
        {
            int visible = end - start;
            if (visible <= 0) return;
            // Skips samples so that about 1.5 points at most are drawn per horizontal pixel. For
            // example, 30000 visible samples on a 1000 px plot give a stride of 20, while smaller
            // windows use every sample.
            int stride = Math.Max(1, (int)Math.Floor(visible / Math.Max(1.0, area.Width * 1.5)));
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                bool started = false;
                for (int index = start; index < end; index += stride)
                {
                    Point point = ToPoint(area, index, _values[index], start, end, minimum, maximum);
                    if (!started)
                    {
                        // An open figure with no fill, so only the stroke is drawn.
                        context.BeginFigure(point, false, false);
                        started = true;
                    }
                    else context.LineTo(point, true, false);
                }
                int last = end - 1;
                // Adds the last visible sample when the stride stepped past it, so the line always
                // reaches the right edge. With start 0, end 10 and stride 4, the loop plots 0, 4
                // and 8 and then this step adds 9.
                if (((last - start) % stride) != 0)
                {
                    Point point = ToPoint(area, last, _values[last], start, end, minimum, maximum);
                    context.LineTo(point, true, false);
                }
            }
            // Freezing makes the geometry read-only, so WPF does not have to track it for changes.
            geometry.Freeze();
            drawingContext.DrawGeometry(null, new Pen(lineBrush, 1.35), geometry);
        }

        private void DrawHover(DrawingContext drawingContext, Rect area, int start, int end,
            double minimum, double maximum, Brush lineBrush, Brush mutedBrush, Brush textBrush)
        {
            // After a pan, zoom or append, the hover index may point outside the current window;
            // in that case nothing is drawn.
            if (_hoverIndex < start || _hoverIndex >= end) return;
            Point point = ToPoint(area, _hoverIndex, _values[_hoverIndex], start, end, minimum, maximum);
            Pen dashPen = new Pen(mutedBrush, 0.7) { DashStyle = DashStyles.Dash };
            drawingContext.DrawLine(dashPen, new Point(point.X, area.Top), new Point(point.X, area.Bottom));
            drawingContext.DrawEllipse(lineBrush, null, point, 3.2, 3.2);
            FormattedText label = CreateText(string.Format(CultureInfo.InvariantCulture,
                "#{0}  {1}", _hoverIndex, FormatNumber(_values[_hoverIndex])), 10, textBrush);
            double labelWidth = label.Width + 8, labelHeight = label.Height + 4;
            // The bubble is placed to the right of and above the point, then clamped so it stays
            // inside the plot horizontally and below its top edge.
            double x = Math.Min(area.Right - label.Width - 10, Math.Max(area.Left + 4, point.X + 8));
            double y = Math.Max(area.Top + 4, point.Y - label.Height - 8);
            Rect bubble = new Rect(x - 4, y - 2, labelWidth, labelHeight);
            drawingContext.DrawRoundedRectangle(GetBrush("CardBrush", Color.FromRgb(18, 29, 42)), new Pen(mutedBrush, 0.7), bubble, 3, 3);
            DrawText(drawingContext, label, x, y);
        }

        private static Point ToPoint(Rect area, int index, double value, int start, int end, double minimum, double maximum)
        {
            // The first visible sample maps to the left edge and end - 1 to the right edge; a
            // window with a single sample puts it at the left. The y axis is flipped because WPF y
            // grows downward, and the padding in OnRender keeps the range from being zero.
            double xRatio = end - start <= 1 ? 0 : (index - start) / (double)(end - start - 1);
            double yRatio = (value - minimum) / (maximum - minimum);
            return new Point(area.Left + area.Width * xRatio, area.Bottom - area.Height * yRatio);
        }

        private Brush GetBrush(string key, Color fallback)
        {
            // Uses a theme brush from resources when one is found, so the control follows the
            // application's colours; otherwise the given fallback colour is used.
            Brush brush = TryFindResource(key) as Brush;
            return brush ?? new SolidColorBrush(fallback);
        }

        private static string FormatNumber(double value)
        {
            double abs = Math.Abs(value);
            // Very large values and very small non-zero values switch to scientific notation:
            // 123456 prints as 1.235E+5 and 0.005 as 5E-3, while 0 prints as 0.
            if (abs >= 100000 || (abs > 0 && abs < 0.01)) return value.ToString("0.###E+0", CultureInfo.InvariantCulture);
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static FormattedText CreateText(string text, double size, Brush brush)
        {
            return new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, brush, 1);
        }

        private static void DrawText(DrawingContext drawingContext, string text, double size, Brush brush, double x, double y)
        {
            DrawText(drawingContext, CreateText(text, size, brush), x, y);
        }

        private static void DrawText(DrawingContext drawingContext, FormattedText text, double x, double y)
        {
            drawingContext.DrawText(text, new Point(x, y));
        }

        private static void DrawCenteredText(DrawingContext drawingContext, string text, double size, Brush brush, Rect area)
        {
            FormattedText formatted = CreateText(text, size, brush);
            // The centering offsets are floored at 0, so text wider or taller than the area starts
            // at its top-left corner.
            DrawText(drawingContext, formatted, area.Left + Math.Max(0, (area.Width - formatted.Width) / 2.0),
                area.Top + Math.Max(0, (area.Height - formatted.Height) / 2.0));
        }
    }
}
