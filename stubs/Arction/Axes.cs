// Stands in for the Arction LightningChart library (axes); written from the program's callers.
using System;
using System.Windows;
using System.Windows.Media;
using Arction.Wpf.SemibindableCharting.Titles;

namespace Arction.Wpf.SemibindableCharting.Axes
{
    public enum AxisValueType { Number, DateTime }

    public class GridOptions
    {
        public Color Color { get; set; } = Colors.LightGray;
        public bool Visible { get; set; } = true;
    }

    public class RangeChangeInfo
    {
        public RangeChangeInfo(AxisBase axis, double oldMin, double oldMax, double newMin, double newMax)
        {
            Axis = axis;
            OldMin = oldMin;
            OldMax = oldMax;
            NewMin = newMin;
            NewMax = newMax;
        }

        public AxisBase Axis { get; }
        public double OldMin { get; }
        public double OldMax { get; }
        public double NewMin { get; }
        public double NewMax { get; }
    }

    public class RangeChangedEventArgs : EventArgs
    {
        public RangeChangedEventArgs(AxisBase axis, double newMin, double newMax)
        {
            Axis = axis;
            NewMin = newMin;
            NewMax = newMax;
        }

        public AxisBase Axis { get; }
        public double NewMin { get; }
        public double NewMax { get; }
        /// <summary>Set by a handler to skip the redraw for this change.</summary>
        public bool CancelRendering { get; set; }
    }

    public abstract class AxisBase : Freezable
    {
        private double minimum, maximum = 10;

        /// <summary>
        /// Always true and read-only in this stub, unlike LightningChart, where Visible can be set
        /// to hide the axis.
        /// </summary>
        public bool Visible => true;

        /// <summary>
        /// AxisX has no setters for Minimum and Maximum in this stub, so its range changes only
        /// through SetRange, whereas LightningChart's AxisX lets both be set directly.
        /// </summary>
        public double Minimum => minimum;

        public double Maximum => maximum;

        /// <summary>Raised after the range changed (not when SetRange gets the current range).</summary>
        public event EventHandler<RangeChangedEventArgs> RangeChanged;

        public void SetRange(double minimum, double maximum)
        {
            if (minimum == this.minimum && maximum == this.maximum)
                return;
            this.minimum = minimum;
            this.maximum = maximum;
            var e = new RangeChangedEventArgs(this, minimum, maximum);
            RangeChanged?.Invoke(this, e);
            if (!e.CancelRendering)
                WritePostscript();
        }
    }

    public class AxisX : AxisBase
    {
        public int DateOriginYear { get; set; } = 2015;
        public int DateOriginMonth { get; set; } = 1;
        public int DateOriginDay { get; set; } = 1;
        public bool AutoFormatLabels { get; set; } = true;
        /// <summary>Date format of the labels when ValueType is DateTime.</summary>
        public string LabelsTimeFormat { get; set; }
        public AxisValueType ValueType { get; set; }

        internal DateTime DateOrigin => new DateTime(DateOriginYear, DateOriginMonth, DateOriginDay);

        /// <summary>Seconds since the date origin.</summary>
        public double DateTimeToAxisValue(DateTime value) => (value - DateOrigin).TotalSeconds;

        protected override Freezable CreateInstanceCore() => new AxisX();
    }

    public class AxisY : AxisBase
    {
        public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register("Units", typeof(TitleBase), typeof(AxisY));

        public AxisY()
        {
            Units = new TitleBase();
        }

        public new double Minimum
        {
            get { return base.Minimum; }
            set { SetRange(value, Maximum); }
        }

        public new double Maximum
        {
            get { return base.Maximum; }
            set { SetRange(Minimum, value); }
        }

        public GridOptions MajorGrid { get; } = new GridOptions();

        /// <summary>Unit title shown with the labels; its Text can be bound.</summary>
        public TitleBase Units
        {
            get { return (TitleBase)GetValue(UnitsProperty); }
            set { SetValue(UnitsProperty, value); }
        }

        protected override Freezable CreateInstanceCore() => new AxisY();
    }

    public class AxisXCollection : FreezableCollection<AxisX>
    {
        protected override Freezable CreateInstanceCore() => new AxisXCollection();
    }

    public class AxisYCollection : FreezableCollection<AxisY>
    {
        protected override Freezable CreateInstanceCore() => new AxisYCollection();
    }
}
