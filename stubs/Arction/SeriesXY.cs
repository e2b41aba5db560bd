// Stands in for the Arction LightningChart library (XY series); written from the program's callers.
using System.Windows;
using System.Windows.Media;
using Arction.Wpf.SemibindableCharting.Axes;
using Arction.Wpf.SemibindableCharting.Titles;
using Arction.Wpf.SemibindableCharting.Views.ViewXY;

namespace Arction.Wpf.SemibindableCharting.SeriesXY
{
    public enum Shape { RoundMetal }

    public enum GradientFillPoint { Solid }

    public enum LinePattern { Solid, DashDot }

    public class LineStyle
    {
        public Color Color { get; set; } = Colors.Black;
        public double Width { get; set; } = 1;
        public LinePattern Pattern { get; set; }
    }

    public class PointStyle
    {
        public Shape Shape { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public GradientFillPoint GradientFill { get; set; }
        public Color Color1 { get; set; }
    }

    public abstract class PointLineSeriesBase : Freezable
    {
        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register("Visible", typeof(bool), typeof(PointLineSeriesBase), new PropertyMetadata(true));

        private SeriesPoint[] points = new SeriesPoint[0];
        internal AxisX XAxis;
        internal AxisY YAxis;

        /// <summary>Hidden series are left out of drawing and ZoomToFit.</summary>
        public bool Visible
        {
            get { return (bool)GetValue(VisibleProperty); }
            set { SetValue(VisibleProperty, value); }
        }

        public int AssignYAxisIndex { get; protected set; }

        public TitleBase Title { get; } = new TitleBase();

        public LineStyle LineStyle { get; } = new LineStyle();

        /// <summary>Assigning replaces the data.</summary>
        public SeriesPoint[] Points
        {
            get { return points; }
            set
            {
                points = value ?? new SeriesPoint[0];
                WritePostscript();
            }
        }

        /// <summary>Min and max Y of the points with X in [xMin, xMax]; false (MaxValue, MinValue) if there are none.</summary>
        public bool GetMinMaxFromXRange(out double yMin, out double yMax, double xMin, double xMax, bool unused)
        {
            yMin = double.MaxValue;
            yMax = double.MinValue;
            foreach (SeriesPoint point in points)
            {
                if (point.X < xMin || point.X > xMax)
                    continue;
                if (point.Y < yMin) yMin = point.Y;
                if (point.Y > yMax) yMax = point.Y;
            }
            return yMin <= yMax;
        }
    }

    public class PointLineSeries : PointLineSeriesBase
    {
        private PointLineSeries() { }

        /// <summary>Draws against the given axes; the caller adds it to view.PointLineSeries.</summary>
        public PointLineSeries(ViewXY view, AxisX axisX, AxisY axisY)
        {
            XAxis = axisX;
            YAxis = axisY;
            AssignYAxisIndex = view.YAxes.IndexOf(axisY);
        }

        public bool MouseInteraction { get; set; } = true;
        public bool LineVisible { get; set; } = true;
        public bool PointsVisible { get; set; }
        public PointStyle PointStyle { get; } = new PointStyle();

        protected override Freezable CreateInstanceCore() => new PointLineSeries();
    }

    public class PointLineSeriesCollection : FreezableCollection<PointLineSeries>
    {
        protected override Freezable CreateInstanceCore() => new PointLineSeriesCollection();
    }
}
