// Stands in for the Arction LightningChart library (chart control); written from the program's callers.
// A plain replacement: it keeps what the program reads and writes and draws the visible series as polylines.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Arction.Wpf.SemibindableCharting.Axes;
using Arction.Wpf.SemibindableCharting.Views.ViewXY;

[assembly: XmlnsDefinition("http://schemas.arction.com/semibindablecharting/ultimate/", "Arction.Wpf.SemibindableCharting")]
[assembly: XmlnsDefinition("http://schemas.arction.com/semibindablecharting/ultimate/", "Arction.Wpf.SemibindableCharting.Views.ViewXY")]
[assembly: XmlnsDefinition("http://schemas.arction.com/semibindablecharting/ultimate/", "Arction.Wpf.SemibindableCharting.Axes")]
[assembly: XmlnsDefinition("http://schemas.arction.com/semibindablecharting/ultimate/", "Arction.Wpf.SemibindableCharting.SeriesXY")]
[assembly: XmlnsDefinition("http://schemas.arction.com/semibindablecharting/ultimate/", "Arction.Wpf.SemibindableCharting.Titles")]

namespace Arction.Wpf.SemibindableCharting
{
    public enum ColorTheme { LightGray }

    public enum TargetImageFormat { JPEG }

    public struct SeriesPoint
    {
        public double X;
        public double Y;

        public SeriesPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class BeforeRenderingEventArgs : EventArgs { }

    /// <summary>
    /// Draws the ViewXY (axes, grid, visible series). The ViewXY and everything below it are Freezables held in
    /// dependency properties, so bindings on them see this control's DataContext, and any change below raises
    /// ViewXY.Changed, which redraws unless BeginUpdate is in effect.
    /// </summary>
    public class LightningChartUltimate : Control
    {
        public static readonly DependencyProperty ViewXYProperty = DependencyProperty.Register(
            "ViewXY", typeof(ViewXY), typeof(LightningChartUltimate), new PropertyMetadata(null, OnViewXYChanged));

        private int updateDepth;
        private Point? panFrom;

        public LightningChartUltimate()
        {
            ViewXY = new ViewXY();
            ClipToBounds = true;
        }

        /// <summary>
        /// Stored but never read by the drawing in this stub, so a theme changes nothing, unlike
        /// LightningChart, where it sets the chart's colours.
        /// </summary>
        public ColorTheme ColorTheme { get; set; }

        public ViewXY ViewXY
        {
            get { return (ViewXY)GetValue(ViewXYProperty); }
            set { SetValue(ViewXYProperty, value); }
        }

        /// <summary>Raised on mouse-up after a left click or a pan.</summary>
        public event MouseButtonEventHandler MouseClick;

        /// <summary>Raised before each drawing; handlers may change axis label settings.</summary>
        public event EventHandler<BeforeRenderingEventArgs> BeforeRendering;

        public void BeginUpdate()
        {
            updateDepth++;
        }

        public void EndUpdate()
        {
            if (updateDepth > 0 && --updateDepth == 0)
                InvalidateVisual();
        }

        /// <summary>Draws the chart at the given size and writes it to the stream, which is left at position 0.</summary>
        public void SaveToStream(Stream stream, TargetImageFormat format, int width, int height)
        {
            // The format argument is ignored and a JPEG is always encoded, at 96 dpi, unlike
            // LightningChart, which writes the format that is asked for.
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
                Draw(dc, new Size(width, height));
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
            stream.Position = 0;
        }

        internal static Rect PlotArea(Size size)
        {
            return new Rect(60, 10, Math.Max(0, size.Width - 120), Math.Max(0, size.Height - 50));
        }

        private static void OnViewXYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (LightningChartUltimate)d;
            if (e.OldValue == e.NewValue)
                return; // a change inside the ViewXY, handled through ViewXY.Changed
            if (e.OldValue is ViewXY oldView)
            {
                oldView.Changed -= chart.Redraw;
                oldView.Owner = null;
            }
            if (e.NewValue is ViewXY newView)
            {
                newView.Changed += chart.Redraw;
                newView.Owner = chart;
            }
            chart.InvalidateVisual();
        }

        private void Redraw(object sender, EventArgs e)
        {
            if (updateDepth == 0)
                InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Draw(drawingContext, RenderSize);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            panFrom = e.GetPosition(this);
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (panFrom == null || ViewXY == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Point position = e.GetPosition(this);
            double width = PlotArea(RenderSize).Width;
            foreach (AxisX axis in ViewXY.XAxes)
            {
                double shift = (panFrom.Value.X - position.X) / width * (axis.Maximum - axis.Minimum);
                axis.SetRange(axis.Minimum + shift, axis.Maximum + shift);
            }
            panFrom = position;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (panFrom == null)
                return;
            panFrom = null;
            ReleaseMouseCapture();
            MouseClick?.Invoke(this, e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Not marked handled: the program's own MouseWheel handler runs after this zoom.
            base.OnMouseWheel(e);
            if (ViewXY == null || ViewXY.ZoomPanOptions.AxisMouseWheelAction != AxisMouseWheelAction.Zoom)
                return;
            Rect plot = PlotArea(RenderSize);
            double factor = e.Delta > 0 ? 0.8 : 1.25, at = (e.GetPosition(this).X - plot.Left) / plot.Width;
            foreach (AxisX axis in ViewXY.XAxes)
            {
                double center = axis.Minimum + at * (axis.Maximum - axis.Minimum);
                axis.SetRange(center - (center - axis.Minimum) * factor, center + (axis.Maximum - center) * factor);
            }
        }

        private void Draw(DrawingContext dc, Size size)
        {
            BeforeRendering?.Invoke(this, new BeforeRenderingEventArgs());
            dc.DrawRectangle(Brushes.WhiteSmoke, null, new Rect(size));
            ViewXY view = ViewXY;
            Rect plot = PlotArea(size);
            if (view == null || plot.Width <= 0 || plot.Height <= 0)
                return;
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), plot);

            // Only the first two Y axes and the first X axis get labels and grid lines in this
            // stub, while LightningChart draws every visible axis.
            for (int i = 0; i < view.YAxes.Count && i < 2; i++)
            {
                AxisY axis = view.YAxes[i];
                var gridPen = new Pen(new SolidColorBrush(axis.MajorGrid.Color), 0.5);
                for (int tick = 0; tick <= 4; tick++)
                {
                    double y = plot.Bottom - plot.Height * tick / 4;
                    if (axis.MajorGrid.Visible)
                        dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                    FormattedText text = Label((axis.Minimum + (axis.Maximum - axis.Minimum) * tick / 4).ToString("0.##") + " " + axis.Units?.Text);
                    dc.DrawText(text, new Point(i == 0 ? plot.Left - text.Width - 4 : plot.Right + 4, y - text.Height / 2));
                }
            }

            if (view.XAxes.Count > 0)
            {
                AxisX axis = view.XAxes[0];
                for (int tick = 0; tick <= 4; tick++)
                {
                    double value = axis.Minimum + (axis.Maximum - axis.Minimum) * tick / 4;
                    FormattedText text = Label(axis.ValueType == AxisValueType.DateTime
                        ? axis.DateOrigin.AddSeconds(value).ToString(axis.LabelsTimeFormat) : value.ToString("0.##"));
                    dc.DrawText(text, new Point(plot.Left + plot.Width * tick / 4 - text.Width / 2, plot.Bottom + 4));
                }
            }

            dc.PushClip(new RectangleGeometry(plot));
            foreach (var series in view.PointLineSeries)
            {
                if (!series.Visible || !series.LineVisible || series.XAxis == null || series.YAxis == null)
                    continue;
                AxisBase xAxis = series.XAxis, yAxis = series.YAxis;
                double xScale = plot.Width / (xAxis.Maximum - xAxis.Minimum), yScale = plot.Height / (yAxis.Maximum - yAxis.Minimum);
                SeriesPoint[] points = series.Points;
                // Only the points in the X range and one on either side.
                int first = 0, last = points.Length - 1;
                while (first < last && points[first + 1].X < xAxis.Minimum) first++;
                while (last > first && points[last - 1].X > xAxis.Maximum) last--;
                if (last <= first || double.IsInfinity(xScale) || double.IsInfinity(yScale))
                    continue;
                var geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    Func<SeriesPoint, Point> map = p => new Point(plot.Left + (p.X - xAxis.Minimum) * xScale, plot.Bottom - (p.Y - yAxis.Minimum) * yScale);
                    context.BeginFigure(map(points[first]), false, false);
                    context.PolyLineTo(points.Skip(first + 1).Take(last - first).Select(map).ToList(), true, false);
                }
                geometry.Freeze();
                var pen = new Pen(new SolidColorBrush(series.LineStyle.Color), series.LineStyle.Width);
                if (series.LineStyle.Pattern == SeriesXY.LinePattern.DashDot)
                    pen.DashStyle = DashStyles.DashDot;
                dc.DrawGeometry(null, pen, geometry);
            }
            dc.Pop();
        }

        private static FormattedText Label(string text)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.Black, 1.0);
        }
    }
}
