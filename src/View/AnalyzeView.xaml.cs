/*
 * Shows logged temperature, humidity and dew point readings on a chart with a temperature axis and
 * a humidity axis, and keeps zooming and panning within limits. The constructor sets up the time
 * axis and creates 32 line series in a fixed order. Each series has its visibility bound to a flag
 * of the current workspace, and the index constants follow the creation order. Mouse, wheel and
 * zoom events call UpdateViewData, which clamps the Y axes to scroll limits and stores the current
 * ranges in static fields. BeforeZooming reads those fields: while a reset runs it cancels zooms
 * outside them, and otherwise it restores a pending stored range once. The time-axis range handler
 * separately keeps the time axis within 0 to the zoom-out limit and at least 600 s wide.
 */
namespace Cyviria.MostraLog.View
{
    using Arction.Wpf.SemibindableCharting;
    using Arction.Wpf.SemibindableCharting.Axes;
    using Arction.Wpf.SemibindableCharting.SeriesXY;
    using Arction.Wpf.SemibindableCharting.Views.ViewXY;
    using Cyviria.MostraLog.Model;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using Localization = Cyviria.MostraLog.Localization;

    public partial class AnalyzeView : UserControl
    {
        /// <summary>
        /// Indices follow the order in which CreateSeries creates series: eight data series for the
        /// first source, then its four alert thresholds. Reordering the calls in CreateSeries
        /// shifts every index below.
        /// </summary>
        public const int SeriesIndexTempInt = 0;
        public const int SeriesIndexTempExt = 1;
        public const int SeriesIndexTempImp = 2;
        public const int SeriesIndexHumInt = 3;
        public const int SeriesIndexHumExt = 4;
        public const int SeriesIndexHumImp = 5;
        public const int SeriesIndexDewPointInt = 6;
        public const int SeriesIndexDewPointExt = 7;
        public const int AlertSeriesTemperatureMax = 8;
        public const int AlertSeriesTemperatureMin = 9;
        public const int AlertSeriesHumidityMax = 10;
        public const int AlertSeriesHumidityMin = 11;

        /// <summary>
        /// The second source repeats the layout without imported series: six data series and four
        /// thresholds, at indices 12 to 21.
        /// </summary>
        public const int SeriesIndexTempIntAdditional = 12;
        public const int SeriesIndexTempExtAdditional = 13;
        public const int SeriesIndexHumIntAdditional = 14;
        public const int SeriesIndexHumExtAdditional = 15;
        public const int SeriesIndexDewPointIntAdditional = 16;
        public const int SeriesIndexDewPointExtAdditional = 17;
        public const int AlertSeriesTemperatureMaxAdditional = 18;
        public const int AlertSeriesTemperatureMinAdditional = 19;
        public const int AlertSeriesHumidityMaxAdditional = 20;
        public const int AlertSeriesHumidityMinAdditional = 21;

        /// <summary>
        /// The third source uses the same ten-series layout as the second, at indices 22 to 31.
        /// </summary>
        public const int SeriesIndexTempIntThird = 22;
        public const int SeriesIndexTempExtThird = 23;
        public const int SeriesIndexHumIntThird = 24;
        public const int SeriesIndexHumExtThird = 25;
        public const int SeriesIndexDewPointIntThird = 26;
        public const int SeriesIndexDewPointExtThird = 27;
        public const int AlertSeriesTemperatureMaxThird = 28;
        public const int AlertSeriesTemperatureMinThird = 29;
        public const int AlertSeriesHumidityMaxThird = 30;
        public const int AlertSeriesHumidityMinThird = 31;

        /// <summary>
        /// Indices into charting.ViewXY.YAxes. UpdateViewData labels temperature as the left Y axis
        /// and humidity as the right one.
        /// </summary>
        public const int AxisIndexTemperature = 0;
        public const int AxisIndexHumidity = 1;

        /// <summary>
        /// Date origin of the time axis. Axis values are seconds after this instant, which is how
        /// UpdateViewData converts them back with Origin.AddSeconds.
        /// </summary>
        public static readonly DateTime Origin = new DateTime(2015, 1, 1);
        /// <summary>
        /// These fields are static and mutable, so every AnalyzeView shares them. The fields
        /// without "Scroll" start as default view ranges and are overwritten by UpdateViewData with
        /// the current axis range. The Scroll fields are the hard bounds UpdateViewData clamps to.
        /// The Fahrenheit values are the Celsius ones converted: -20 * 9/5 + 32 = -4, and 120 °C
        /// gives 248 °F.
        /// </summary>
        public static double MinimumTemperatureCelsius = -20;
        public static double MinimumScrollTemperatureCelsius = -30;
        public static double MaximumTemperatureCelsius = 80;
        public static double MaximumScrollTemperatureCelsius = 120;
        public static double MinimumTemperatureFahrenheit = -4;
        public static double MinimumScrollTemperatureFahrenheit = -22;
        public static double MaximumTemperatureFahrenheit = 176;
        public static double MaximumScrollTemperatureFahrenheit = 248;
        public static double MinimumRelativeHumidity = 0;
        public static double MinimumScrollRelativeHumidity = 0;
        public static double MaximumRelativeHumidity = 100;
        public static double MaximumScrollRelativeHumidity = 100;
        /// <summary>
        /// Used whenever the humidity axis unit text is anything other than "%".
        /// </summary>
        public static double MinimumAbsoluteHumidity = 0;
        public static double MinimumScrollAbsoluteHumidity = -10;
        public static double MaximumAbsoluteHumidity = 100;
        public static double MaximumScrollAbsoluteHumidity = 110;
        /// <summary>
        /// Time range stored by UpdateViewData. DateRangeIsSet marks it as pending, and
        /// BeforeZooming applies it once and then clears the flag.
        /// </summary>
        public static DateTime MinimumDate = Origin;
        public static DateTime MaximumDate = Origin;
        public static bool DateRangeIsSet = false;

        /// <summary>
        /// Initializing is only cleared, in Charting_Loaded. Resetting is true only while
        /// ResetButton_Click runs ZoomToFit, and it switches BeforeZooming to its checking branch.
        /// </summary>
        public static bool Initializing = false;
        public static bool Resetting = false;
        /// <summary>
        /// 600 s is ten minutes. It is the narrowest time span, used both to cancel zoom-ins in
        /// BeforeZooming and to widen ranges in ViewXY_Xaxis_RangeChanged.
        /// </summary>
        private static readonly double MinimumZoomInRangeTime = 600; // zoom in limit [s]
        private static readonly double MaximumZoomOutMaxTime = 2649024000; // zoom out limit [s]
        /// <summary>
        /// Compared against the old span of each visible Y axis when a zoom-in happens during a
        /// reset.
        /// </summary>
        private static readonly double MinimumZoomInRangeValue = 1; // zoom in limit [°C or %RH]
        /// <summary>
        /// Pixel margin kept above and below the data when the view is fitted, applied through
        /// ViewFitYMarginPixels.
        /// </summary>
        private static readonly int AutoZoomYMargin = 20;

        /// <summary>
        /// Configures the axes and handlers first. CreateSeries runs last because it builds every
        /// series on these axes.
        /// </summary>
        public AnalyzeView()
        {
            InitializeComponent();

            // Set chart theme.
            charting.ColorTheme = ColorTheme.LightGray;

            // Change the axes settings
            AxisX axisX = charting.ViewXY.XAxes[0];
            // With this origin, axis value 0 is Origin, matching the seconds-from-Origin
            // arithmetic in UpdateViewData.
            axisX.DateOriginYear = Origin.Year;
            axisX.DateOriginMonth = Origin.Month;
            axisX.DateOriginDay = Origin.Day;
            axisX.AutoFormatLabels = false;
            // Fixed format until the first render, when Charting_BeforeRendering replaces it with
            // the current language's patterns.
            axisX.LabelsTimeFormat = "dd.MM.yyyy\r\nHH:mm:ss";

            // Set grid colors of the Y axes.
            charting.ViewXY.YAxes[AxisIndexTemperature].MajorGrid.Color = Colors.DarkRed;
            charting.ViewXY.YAxes[AxisIndexHumidity].MajorGrid.Color = Colors.DarkBlue;

            // Hook up zooming features
            charting.ViewXY.ZoomPanOptions.AxisMouseWheelAction = AxisMouseWheelAction.Zoom;
            // The wheel zooms the axes, and this handler then stores the resulting view state
            // through UpdateViewData.
            charting.MouseWheel += Charting_MouseWheel;
            charting.ViewXY.ZoomPanOptions.ViewFitYMarginPixels = AutoZoomYMargin;
            // The time axis shows DateTime labels computed from the date origin set above.
            charting.ViewXY.XAxes[0].ValueType = AxisValueType.DateTime;

            // Create data series
            CreateSeries();
        }

        /// <summary>
        /// Creates the 32 series in the order the index constants expect. Each Visible property is
        /// bound to a flag path resolved against the DataContext, so toggling a workspace flag
        /// shows or hides a line. The max and min threshold of each pair share one flag.
        /// </summary>
        private void CreateSeries()
        {
            // First series in list must be about Internal Temperature for data length calculations to work.
            AxisYCollection yAxes = charting.ViewXY.YAxes;

            // Index 0, SeriesIndexTempInt. The imported series at indices 2 and 5 exist only in
            // this first set.
            PointLineSeries series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureInternal, "stringTempInt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTemperatureIntActive"));

            series = CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureExternal, "stringTempExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTemperatureExtActive"));

            series = CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureImported, "stringTempImp");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTemperatureImpActive"));

            series = CreateDataSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityInternal, "stringHumInt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumidityIntActive"));

            series = CreateDataSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityExternal, "stringHumExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumidityExtActive"));

            series = CreateDataSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityImported, "stringHumImp");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumidityImpActive"));

            // Dew point series are plotted against the temperature axis, not the humidity axis.
            series = CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorDewPointInternal, "stringDewPointInt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsDewPointIntActive"));

            series = CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorDewPointExternal, "stringDewPointExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsDewPointExtActive"));

            // Alert thresholds get the dashed style from CreateThresholdSeries. Both temperature
            // thresholds bind to IsTempAlarmThresholdActive and share one color.
            series = CreateThresholdSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureAlert, "stringTempAlarmThresholdMax");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTempAlarmThresholdActive"));

            series = CreateThresholdSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureAlert, "stringTempAlarmThresholdMin");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTempAlarmThresholdActive"));

            series = CreateThresholdSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityAlert, "stringHumAlarmThresholdMax");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumAlarmThresholdActive"));

            series = CreateThresholdSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityAlert, "stringHumAlarmThresholdMin");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumAlarmThresholdActive"));

            // Series of the additional data source
            series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureInternalAdditional, "stringTempInt");
            // The second set reuses the first set's titles, so only its colors and bound flags
            // tell it apart. It starts at index 12.
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTemperatureIntAdditionalActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureExternalAdditional, "stringTempExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTemperatureExtAdditionalActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityInternalAdditional, "stringHumInt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumidityIntAdditionalActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityExternalAdditional, "stringHumExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumidityExtAdditionalActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorDewPointInternalAdditional, "stringDewPointInt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsDewPointIntAdditionalActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorDewPointExternalAdditional, "stringDewPointExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsDewPointExtAdditionalActive"));

            series = 
                CreateThresholdSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureAlertAdditional, "stringTempAlarmThresholdMax");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTempAlarmThresholdAdditionalActive"));

            series = 
                CreateThresholdSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureAlertAdditional, "stringTempAlarmThresholdMin");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTempAlarmThresholdAdditionalActive"));

            series = 
                CreateThresholdSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityAlertAdditional, "stringHumAlarmThresholdMax");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumAlarmThresholdAdditionalActive"));

            series = 
                CreateThresholdSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityAlertAdditional, "stringHumAlarmThresholdMin");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumAlarmThresholdAdditionalActive"));


            // Third series are also additional data sources
            series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureInternalThird, "stringTempInt");
            // The third set starts at index 22 and mirrors the second set call for call.
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTemperatureIntThirdActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureExternalThird, "stringTempExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTemperatureExtThirdActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityInternalThird, "stringHumInt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumidityIntThirdActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityExternalThird, "stringHumExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumidityExtThirdActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorDewPointInternalThird, "stringDewPointInt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsDewPointIntThirdActive"));

            series = 
                CreateDataSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorDewPointExternalThird, "stringDewPointExt");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsDewPointExtThirdActive"));

            series = 
                CreateThresholdSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureAlertThird, "stringTempAlarmThresholdMax");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTempAlarmThresholdThirdActive"));

            series = 
                CreateThresholdSeries(yAxes[AxisIndexTemperature], WorkspaceSettings.DefaultChartSeriesColorTemperatureAlertThird, "stringTempAlarmThresholdMin");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsTempAlarmThresholdThirdActive"));

            series = 
                CreateThresholdSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityAlertThird, "stringHumAlarmThresholdMax");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumAlarmThresholdThirdActive"));

            series = 
                CreateThresholdSeries(yAxes[AxisIndexHumidity], WorkspaceSettings.DefaultChartSeriesColorHumidityAlertThird, "stringHumAlarmThresholdMin");
            BindingOperations.SetBinding(series, PointLineSeries.VisibleProperty, new Binding("CurrentWorkspace.IsHumAlarmThresholdThirdActive"));
        }

        /// <summary>
        /// Builds one solid line series on the shared time axis and the given Y axis, then appends
        /// it to the chart, so the call order fixes its index. Points are hidden but styled as 5x5
        /// solid markers in the line color, so they take that look if PointsVisible is turned on.
        /// </summary>
        private PointLineSeries CreateDataSeries(AxisY axisY, Color color, string title)
        {
            PointLineSeries series = new PointLineSeries(charting.ViewXY, charting.ViewXY.XAxes[0], axisY);
            series.MouseInteraction = false;
            series.LineVisible = true;
            series.PointsVisible = false;
            series.PointStyle.Shape = Shape.RoundMetal;
            series.PointStyle.Width = 5;
            series.PointStyle.Height = 5;
            series.PointStyle.GradientFill = GradientFillPoint.Solid;
            series.PointStyle.Color1 = color;
            series.LineStyle.Color = color;
            series.LineStyle.Width = 2f;
            series.LineStyle.Pattern = LinePattern.Solid;
            series.Title.Text = title;

            charting.ViewXY.PointLineSeries.Add(series);

            return series;
        }

        /// <summary>
        /// Same as CreateDataSeries except for the DashDot line pattern, which sets the alert
        /// threshold lines apart from the data lines.
        /// </summary>
        private PointLineSeries CreateThresholdSeries(AxisY axisY, Color color, string title)
        {
            PointLineSeries series = new PointLineSeries(charting.ViewXY, charting.ViewXY.XAxes[0], axisY);
            series.MouseInteraction = false;
            series.LineVisible = true;
            series.PointsVisible = false;
            series.PointStyle.Shape = Shape.RoundMetal;
            series.PointStyle.Width = 5;
            series.PointStyle.Height = 5;
            series.PointStyle.GradientFill = GradientFillPoint.Solid;
            series.PointStyle.Color1 = color;
            series.LineStyle.Color = color;
            series.LineStyle.Width = 2f;
            series.LineStyle.Pattern = LinePattern.DashDot;
            series.PointsVisible = false;
            series.Title.Text = title;

            charting.ViewXY.PointLineSeries.Add(series);

            // Hide the major grid of the temperature axis
            charting.ViewXY.YAxes[AxisIndexTemperature].MajorGrid.Visible = false;

            return series;
        }

        /// <summary>
        /// Returns the stored view range for an axis. The humidity axis is matched by reference and
        /// chooses its fields by unit text; any other axis is treated as temperature in the unit
        /// held in charting.Tag. These are the values UpdateViewData last stored, not the Scroll
        /// bounds.
        /// </summary>
        private void GetAxisAllowedMinMax(AxisBase axis, out double min, out double max)
        {
            if (axis == axisHumidity)
            {
                AxisY axisY = (AxisY)axis;
                // "%" selects the relative humidity fields; any other unit text selects the
                // absolute ones.
                if (axisY.Units.Text == "%")
                {
                    min = MinimumRelativeHumidity;
                    max = MaximumRelativeHumidity;
                }
                else
                {
                    min = MinimumAbsoluteHumidity;
                    max = MaximumAbsoluteHumidity;
                }
                return;
            }

            // When Tag holds anything other than a TemperatureUnit, including null, Celsius is
            // assumed. An enum value other than the two handled ones throws.
            TemperatureUnit unit = charting.Tag is TemperatureUnit ? (TemperatureUnit)charting.Tag : TemperatureUnit.Celsius;
            switch (unit)
            {
                case TemperatureUnit.Celsius:
                    min = MinimumTemperatureCelsius;
                    max = MaximumTemperatureCelsius;
                    break;
                case TemperatureUnit.Fahrenheit:
                    min = MinimumTemperatureFahrenheit;
                    max = MaximumTemperatureFahrenheit;
                    break;
                default:
                    throw new InvalidOperationException("Unexpected temperature unit encountered: " + unit);
            }
        }

        #region Controls and events

        /// <summary>
        /// Fits all data with Resetting false. If BeforeZooming runs during this fit with
        /// DateRangeIsSet true, it applies the stored range instead of checking limits.
        /// </summary>
        private void Charting_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            charting.ViewXY.ZoomToFit();
        }

        /// <summary>
        /// Once the chart has loaded, fits the view, selects the first device and clears
        /// Initializing.
        /// </summary>
        private void Charting_Loaded(object sender, RoutedEventArgs e)
        {
            charting.ViewXY.ZoomToFit();

            comboBoxDevices.SelectedIndex = 0;
            Initializing = false;
        }

        /// <summary>
        /// The chart loads only once, so for every other workspace shown (or its device list
        /// filled) this does what Charting_Loaded does: a workspace with no device chosen yet gets
        /// the first one and the view is fitted. A workspace that has one keeps it.
        /// </summary>
        private void DeviceList_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            var workspace = (DataContext as ViewModel.MainWindowViewModel)?.CurrentWorkspace;
            // The empty-list check makes the early return happen first, so DeviceSerialNumbers[0]
            // below is never read on an empty list.
            if (workspace == null || workspace.DeviceSerialNumbers.Count == 0 || !string.IsNullOrEmpty(workspace.SelectedDeviceSerialNumberFirst))
                return;

            workspace.SelectedDeviceSerialNumber = workspace.DeviceSerialNumbers[0];
            charting.ViewXY.ZoomToFit();
        }

        /// <summary>
        /// Runs before every render, so a language change appears on the next redraw. The date and
        /// time patterns go on two label lines.
        /// </summary>
        private void Charting_BeforeRendering(object sender, BeforeRenderingEventArgs e)
        {
            charting.ViewXY.XAxes[0].LabelsTimeFormat = Localization.CurrentLanguage.DateTimeFormat.ShortDatePattern + "\r\n" + Localization.CurrentLanguage.DateTimeFormat.ShortTimePattern;
        }

        /// <summary>
        /// Runs before each zoom or pan. It caps time zoom-in first. Then Resetting chooses between
        /// checking each visible Y axis against its stored range and, when a range is pending,
        /// restoring that range.
        /// </summary>
        void ViewXY_BeforeZooming(object sender, BeforeZoomingXYEventArgs e)
        {
            // Limit zooming in on the time axis
            if (e.XRanges.Count == 1)
            {
                // Cancels when the view is already under 600 s wide and the new max moves left,
                // which the code treats as zooming in. For example, an old range of 1000..1500
                // (500 s) with a new max of 1400 is cancelled, while a zoom out with a new max of
                // 1600 passes.
                if (e.XRanges[0].OldMax - e.XRanges[0].OldMin < MinimumZoomInRangeTime && e.XRanges[0].NewMax < e.XRanges[0].OldMax) // in zooming
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Verify zoom and pan to fit allowed intervals
            if (Resetting)
            {
                double min;
                double max;
                // Only visible axes are checked, so hidden axes never block the zoom. A single
                // failing axis cancels the whole zoom.
                foreach (RangeChangeInfo r in e.YRanges.Where(r => (r.Axis.Visible)))
                {
                    GetAxisAllowedMinMax(r.Axis, out min, out max);
                    // A lower new max counts as zooming in. It is allowed unless the old span is
                    // already under MinimumZoomInRangeValue; an old range of 20.0..20.5 would be
                    // cancelled.
                    if (r.NewMax < r.OldMax)
                    {
                        if (r.OldMax - r.OldMin < MinimumZoomInRangeValue)
                        {
                            e.Cancel = true;
                        }
                    }
                    else if (r.OldMin < min || r.OldMax > max)
                    {
                        // Otherwise the zoom is cancelled when the old range already reaches past
                        // the stored one. For example, humidity at -5..100 is cancelled against a
                        // stored 0..100.
                        e.Cancel = true;
                    }
                }
            }
            else if (DateRangeIsSet) // reset all views fit to selected start and end dates
            {
                // Restores the dates stored by UpdateViewData, converted back to time-axis values.
                double min = charting.ViewXY.XAxes[0].DateTimeToAxisValue(MinimumDate);
                double max = charting.ViewXY.XAxes[0].DateTimeToAxisValue(MaximumDate);

                charting.ViewXY.XAxes[0].SetRange(min, max);

                // Right Y-axis
                if (charting.ViewXY.YAxes[AxisIndexHumidity].Units.Text == "%")
                {
                    // The humidity axis gets the stored range that matches its current unit text.
                    charting.ViewXY.YAxes[AxisIndexHumidity].Minimum = MinimumRelativeHumidity;
                    charting.ViewXY.YAxes[AxisIndexHumidity].Maximum = MaximumRelativeHumidity;
                }
                else
                {
                    charting.ViewXY.YAxes[AxisIndexHumidity].Minimum = MinimumAbsoluteHumidity;
                    charting.ViewXY.YAxes[AxisIndexHumidity].Maximum = MaximumAbsoluteHumidity;
                }

                // Left Y-axis
                TemperatureUnit unit = charting.Tag is TemperatureUnit ? (TemperatureUnit)charting.Tag : TemperatureUnit.Celsius;
                // The temperature axis gets the stored range for the unit in charting.Tag, with
                // Celsius as the default.
                switch (unit)
                {
                    case TemperatureUnit.Celsius:
                        charting.ViewXY.YAxes[AxisIndexTemperature].Minimum = MinimumTemperatureCelsius;
                        charting.ViewXY.YAxes[AxisIndexTemperature].Maximum = MaximumTemperatureCelsius;
                        break;
                    case TemperatureUnit.Fahrenheit:
                        charting.ViewXY.YAxes[AxisIndexTemperature].Minimum = MinimumTemperatureFahrenheit;
                        charting.ViewXY.YAxes[AxisIndexTemperature].Maximum = MaximumTemperatureFahrenheit;
                        break;
                    default:
                        throw new InvalidOperationException("Unexpected temperature unit encountered: " + unit);
                }

                // Cleared so the stored range is applied only once, until UpdateViewData stores a
                // new one.
                DateRangeIsSet = false;
            }
        }

        /// <summary>
        /// After any zoom, clamps and stores the new axis ranges.
        /// </summary>
        void ViewXY_Zoomed(object sender, ZoomedXYEventArgs e)
        {
            UpdateViewData();
        }

        private void Charting_MouseClick(object sender, MouseButtonEventArgs e) // update digital view with latest data after view was moved around with mouse
        {
            UpdateViewData();
        }

        void Charting_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            UpdateViewData();
        }

        private void ViewXY_Xaxis_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            // Keeps the time axis within 0 to MaximumZoomOutMaxTime and at least 600 s wide. The
            // span check uses the clipped values. For example, 1000..1300 becomes 1000..1600.
            bool clipRanges = false;
            var newMax = e.NewMax;
            var newMin = e.NewMin;

            // Clip the Min value to range start.
            if (e.NewMin < 0)
            {
                clipRanges = true;
                newMin = 0;
            }

            // Clip the Max value to range end.
            if (e.NewMax >= MaximumZoomOutMaxTime)
            {
                clipRanges = true;
                newMax = MaximumZoomOutMaxTime;
            }

            // Clip the Max value to match minimum allowed zoom range.
            if (newMax - newMin < MinimumZoomInRangeTime)
            {
                clipRanges = true;
                newMax = newMin + MinimumZoomInRangeTime;
            }

            // Clip the ranges if required.
            if (clipRanges)
            {
                // Rendering of the rejected range is skipped and SetRange applies the clipped one.
                // If SetRange raises this event again, the clipped values need no further change.
                e.CancelRendering = true;
                e.Axis.SetRange(newMin, newMax);
            }
        }

        /// <summary>
        /// DateRangeIsSet is cleared first so BeforeZooming does not restore the stored range.
        /// Resetting is true only around ZoomToFit, so the limit checks apply to this fit alone.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            DateRangeIsSet = false;
            Resetting = true;
            charting.ViewXY.ZoomToFit();
            Resetting = false;
        }

        private void Button_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Clamps each Y axis to its scroll bounds, then records the resulting ranges in the static
        /// fields that GetAxisAllowedMinMax and BeforeZooming read, and finally records the time
        /// range as dates. For example, in Celsius an axis at -35..60 becomes -30..60, and
        /// MinimumTemperatureCelsius = -30, MaximumTemperatureCelsius = 60.
        /// </summary>
        private void UpdateViewData()
        {
            // Keep track of view state for zooming and panning
            if (charting.ViewXY.YAxes[AxisIndexHumidity].Units.Text == "%")  // Right Y-axis
            {
                if (charting.ViewXY.YAxes[AxisIndexHumidity].Minimum < MinimumScrollRelativeHumidity)
                {
                    // Both branches store the axis value after any clamp, so the stored minimum is
                    // never below the scroll minimum.
                    charting.ViewXY.YAxes[AxisIndexHumidity].Minimum = MinimumScrollRelativeHumidity;
                    MinimumRelativeHumidity = charting.ViewXY.YAxes[AxisIndexHumidity].Minimum;
                }
                else
                {
                    MinimumRelativeHumidity = charting.ViewXY.YAxes[AxisIndexHumidity].Minimum;
                }
                if (charting.ViewXY.YAxes[AxisIndexHumidity].Maximum > MaximumScrollRelativeHumidity)
                {
                    charting.ViewXY.YAxes[AxisIndexHumidity].Maximum = MaximumScrollRelativeHumidity;
                    MaximumRelativeHumidity = charting.ViewXY.YAxes[AxisIndexHumidity].Maximum;
                }
                else
                {
                    MaximumRelativeHumidity = charting.ViewXY.YAxes[AxisIndexHumidity].Maximum;
                }
            }
            else
            {
                // Absolute humidity may scroll across -10..110, which is wider than its 0..100
                // default.
                if (charting.ViewXY.YAxes[AxisIndexHumidity].Minimum < MinimumScrollAbsoluteHumidity)
                {
                    charting.ViewXY.YAxes[AxisIndexHumidity].Minimum = MinimumScrollAbsoluteHumidity;
                    MinimumAbsoluteHumidity = charting.ViewXY.YAxes[AxisIndexHumidity].Minimum;
                }
                else
                {
                    MinimumAbsoluteHumidity = charting.ViewXY.YAxes[AxisIndexHumidity].Minimum;
                }
                if (charting.ViewXY.YAxes[AxisIndexHumidity].Maximum > MaximumScrollAbsoluteHumidity)
                {
                    charting.ViewXY.YAxes[AxisIndexHumidity].Maximum = MaximumScrollAbsoluteHumidity;
                    MaximumAbsoluteHumidity = charting.ViewXY.YAxes[AxisIndexHumidity].Maximum;
                }
                else
                {
                    MaximumAbsoluteHumidity = charting.ViewXY.YAxes[AxisIndexHumidity].Maximum;
                }
            }

            // Left Y-axis
            TemperatureUnit unit = charting.Tag is TemperatureUnit ? (TemperatureUnit)charting.Tag : TemperatureUnit.Celsius;
            // The unit comes from charting.Tag, as in GetAxisAllowedMinMax. The Fahrenheit case
            // clamps to -22..248.
            switch (unit)
            {
                case TemperatureUnit.Celsius:
                    if (charting.ViewXY.YAxes[AxisIndexTemperature].Minimum < MinimumScrollTemperatureCelsius)
                    {
                        charting.ViewXY.YAxes[AxisIndexTemperature].Minimum = MinimumScrollTemperatureCelsius;
                        MinimumTemperatureCelsius = charting.ViewXY.YAxes[AxisIndexTemperature].Minimum;
                    }
                    else
                    {
                        MinimumTemperatureCelsius = charting.ViewXY.YAxes[AxisIndexTemperature].Minimum;
                    }
                    if (charting.ViewXY.YAxes[AxisIndexTemperature].Maximum > MaximumScrollTemperatureCelsius)
                    {
                        charting.ViewXY.YAxes[AxisIndexTemperature].Maximum = MaximumScrollTemperatureCelsius;
                        MaximumTemperatureCelsius = charting.ViewXY.YAxes[AxisIndexTemperature].Maximum;
                    }
                    else
                    {
                        MaximumTemperatureCelsius = charting.ViewXY.YAxes[AxisIndexTemperature].Maximum;
                    }
                    break;

                case TemperatureUnit.Fahrenheit:
                    if (charting.ViewXY.YAxes[AxisIndexTemperature].Minimum < MinimumScrollTemperatureFahrenheit)
                    {
                        charting.ViewXY.YAxes[AxisIndexTemperature].Minimum = MinimumScrollTemperatureFahrenheit;
                        MinimumTemperatureFahrenheit = charting.ViewXY.YAxes[AxisIndexTemperature].Minimum;
                    }
                    else
                    {
                        MinimumTemperatureFahrenheit = charting.ViewXY.YAxes[AxisIndexTemperature].Minimum;
                    }
                    if (charting.ViewXY.YAxes[AxisIndexTemperature].Maximum > MaximumScrollTemperatureFahrenheit)
                    {
                        charting.ViewXY.YAxes[AxisIndexTemperature].Maximum = MaximumScrollTemperatureFahrenheit;
                        MaximumTemperatureFahrenheit = charting.ViewXY.YAxes[AxisIndexTemperature].Maximum;
                    }
                    else
                    {
                        MaximumTemperatureFahrenheit = charting.ViewXY.YAxes[AxisIndexTemperature].Maximum;
                    }
                    break;

                default:
                    throw new InvalidOperationException("Unexpected temperature unit encountered: " + unit);
            }

            // Date-axis: only do this if we have a time stamp interval, since the X-axis is set even when there is no data to display (when zooming and only grid text is available)
            if (charting.ViewXY.XAxes[0].Minimum > 0)
            {
                // Axis values are seconds from Origin, so an axis minimum of 3600 is stored as one
                // hour after Origin.
                MinimumDate = Origin.AddSeconds(charting.ViewXY.XAxes[0].Minimum);
                MaximumDate = Origin.AddSeconds(charting.ViewXY.XAxes[0].Maximum);
                // Marks the range as pending, so the next BeforeZooming outside a reset restores
                // it.
                DateRangeIsSet = true;
            }
        }

        #endregion
    }
}
