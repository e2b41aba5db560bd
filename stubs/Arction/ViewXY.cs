// Stands in for the Arction LightningChart library (XY view, zooming); written from the program's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Arction.Wpf.SemibindableCharting.Axes;
using Arction.Wpf.SemibindableCharting.SeriesXY;

namespace Arction.Wpf.SemibindableCharting.Views.ViewXY
{
    public enum AxisMouseWheelAction { None, Zoom }

    public class ZoomPanOptions
    {
        public AxisMouseWheelAction AxisMouseWheelAction { get; set; }
        public int ViewFitYMarginPixels { get; set; }
    }

    public class BeforeZoomingXYEventArgs : EventArgs
    {
        public List<RangeChangeInfo> XRanges { get; } = new List<RangeChangeInfo>();
        public List<RangeChangeInfo> YRanges { get; } = new List<RangeChangeInfo>();
        public bool Cancel { get; set; }
    }

    public class ZoomedXYEventArgs : EventArgs { }

    /// <summary>
    /// The XY view: axes and series collections are Freezable values of dependency properties, so they and
    /// their items share the chart's DataContext.
    /// </summary>
    public class ViewXY : Freezable
    {
        public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register("XAxes", typeof(AxisXCollection), typeof(ViewXY));
        public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register("YAxes", typeof(AxisYCollection), typeof(ViewXY));
        public static readonly DependencyProperty PointLineSeriesProperty =
            DependencyProperty.Register("PointLineSeries", typeof(PointLineSeriesCollection), typeof(ViewXY));

        internal LightningChartUltimate Owner;

        public ViewXY()
        {
            SetValue(XAxesProperty, new AxisXCollection());
            SetValue(YAxesProperty, new AxisYCollection());
            SetValue(PointLineSeriesProperty, new PointLineSeriesCollection());
        }

        public AxisXCollection XAxes => (AxisXCollection)GetValue(XAxesProperty);

        public AxisYCollection YAxes => (AxisYCollection)GetValue(YAxesProperty);

        public PointLineSeriesCollection PointLineSeries => (PointLineSeriesCollection)GetValue(PointLineSeriesProperty);

        /// <summary>Always empty here.</summary>
        public List<PointLineSeriesBase> HighLowSeries { get; } = new List<PointLineSeriesBase>();

        public ZoomPanOptions ZoomPanOptions { get; } = new ZoomPanOptions();

        public event EventHandler<BeforeZoomingXYEventArgs> BeforeZooming;

        public event EventHandler<ZoomedXYEventArgs> Zoomed;

        /// <summary>
        /// Fits every X axis to the visible series' points and every Y axis to its visible series (leaving
        /// ViewFitYMarginPixels above and below). BeforeZooming may cancel; if its handler moved an axis itself,
        /// the handler's ranges stand and the fit is not applied. Zoomed follows unless cancelled.
        /// </summary>
        public void ZoomToFit()
        {
            List<PointLineSeries> shown = PointLineSeries.Where(s => s.Visible && s.Points.Length > 0).ToList();
            var e = new BeforeZoomingXYEventArgs();
            foreach (AxisX axis in XAxes)
                e.XRanges.Add(Fit(axis, shown.Where(s => s.XAxis == axis).SelectMany(s => s.Points.Select(p => p.X)), 0));
            double height = Owner == null ? 0 : LightningChartUltimate.PlotArea(Owner.RenderSize).Height, margin = ZoomPanOptions.ViewFitYMarginPixels;
            double marginShare = height > 2 * margin + 1 ? margin / (height - 2 * margin) : 0;
            foreach (AxisY axis in YAxes)
                e.YRanges.Add(Fit(axis, shown.Where(s => s.YAxis == axis).SelectMany(s => s.Points.Select(p => p.Y)), marginShare));

            BeforeZooming?.Invoke(this, e);
            if (e.Cancel)
                return;
            List<RangeChangeInfo> all = e.XRanges.Concat(e.YRanges).ToList();
            if (!all.Any(r => Math.Abs(r.Axis.Minimum - r.OldMin) > 1e-3 || Math.Abs(r.Axis.Maximum - r.OldMax) > 1e-3))
            {
                foreach (RangeChangeInfo range in all)
                    range.Axis.SetRange(range.NewMin, range.NewMax);
            }
            Zoomed?.Invoke(this, new ZoomedXYEventArgs());
        }

        private static RangeChangeInfo Fit(AxisBase axis, IEnumerable<double> values, double marginShare)
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (double value in values)
            {
                if (value < min) min = value;
                if (value > max) max = value;
            }
            if (min > max)
            {
                min = axis.Minimum;
                max = axis.Maximum;
            }
            else
            {
                if (min == max)
                {
                    min -= 1;
                    max += 1;
                }
                double margin = (max - min) * marginShare;
                min -= margin;
                max += margin;
            }
            return new RangeChangeInfo(axis, axis.Minimum, axis.Maximum, min, max);
        }

        protected override Freezable CreateInstanceCore() => new ViewXY();
    }
}
