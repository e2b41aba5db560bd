using System.Windows;
using System.Windows.Interactivity;

using Arction.Wpf.SemibindableCharting.Views.ViewXY;
using Arction.Wpf.SemibindableCharting;

using Cyviria.MostraLog.ViewModel;
using Cyviria.MostraLog.Model;
using Arction.Wpf.SemibindableCharting.SeriesXY;


namespace Cyviria.MostraLog.View
{
    /// <summary>
    /// Attached to a LightningChartUltimate whose ViewXY must already hold at least 32 point line
    /// series; every method here writes fixed indices 0 to 31, laid out as three blocks of ten for
    /// the three loggers (0-11, 12-21, 22-31), with 2 and 5 only in the first block for imported
    /// readings.
    /// </summary>
    sealed class DataSeriesSyncBehavior : Behavior<Arction.Wpf.SemibindableCharting.LightningChartUltimate>
    {
        public ChartDataContainer ChartData
        {
            get { return (ChartDataContainer)GetValue(DataSetsProperty); }
            set { SetValue(DataSetsProperty, value); }
        }
        public WorkspaceSettings ChartDataSettings
        {
            get { return (WorkspaceSettings)GetValue(DataSetsSettingsProperty); }
            set { SetValue(DataSetsSettingsProperty, value); }
        }
        public bool IsAbsoluteHumidityModeActive
        {
            get { return (bool)GetValue(IsAbsoluteHumidityModeActiveProperty); }
            set { SetValue(IsAbsoluteHumidityModeActiveProperty, value); }
        }
        public static readonly DependencyProperty DataSetsProperty =
            DependencyProperty.Register("ChartData",
                                        typeof(ChartDataContainer),
                                        typeof(DataSeriesSyncBehavior),
                                        new PropertyMetadata(default(ChartDataContainer), ChartDataChanged));

        public static readonly DependencyProperty DataSetsSettingsProperty =
            DependencyProperty.Register("ChartDataSettings",
                                        typeof(WorkspaceSettings),
                                        typeof(DataSeriesSyncBehavior),
                                        new PropertyMetadata(default(WorkspaceSettings), ChartDataSettingsChanged));
        public static readonly DependencyProperty IsAbsoluteHumidityModeActiveProperty =
            DependencyProperty.Register("IsAbsoluteHumidityModeActive",
                                        typeof(bool),
                                        typeof(DataSeriesSyncBehavior),
                                        new PropertyMetadata(false, HumidityModeChanged));

        static void ChartDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataSeriesSyncBehavior behavior = d as DataSeriesSyncBehavior;
            if (behavior != null)
            {
                // AssociatedObject is read before any null check, so this must only run while the
                // behaviour is attached to a chart.
                ViewXY viewXY = behavior.AssociatedObject.ViewXY;
                if (viewXY != null && viewXY.PointLineSeries != null)
                {
                    // All series are changed inside one BeginUpdate/EndUpdate pair so the chart
                    // renders once instead of once per assignment.
                    behavior.AssociatedObject.BeginUpdate();
                    try
                    {
                        ChartDataContainer data = (ChartDataContainer)e.NewValue;
                        // A null container clears every line. Data is applied before the alerts
                        // and the zoom, so ZoomToFit measures the new points rather than the
                        // previous set.
                        ApplyNewData(viewXY.PointLineSeries, data, behavior.IsAbsoluteHumidityModeActive);
                        ApplyNewAlerts(viewXY.PointLineSeries, data, behavior.IsAbsoluteHumidityModeActive);
                        // Zooming is left to the container, which lets a refresh keep the
                        // user's current zoom.
                        if (data != null && data.ZoomToFit)
                        {
                            viewXY.ZoomToFit();
                        }
                    }
                    catch { }
                    finally
                    {
                        behavior.AssociatedObject.EndUpdate();
                    }
                }
            }
        }

        static void ChartDataSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataSeriesSyncBehavior behavior = d as DataSeriesSyncBehavior;
            if (behavior != null)
            {
                ViewXY viewXY = behavior.AssociatedObject.ViewXY;
                if (viewXY != null && viewXY.PointLineSeries != null)
                {
                    behavior.AssociatedObject.BeginUpdate();
                    try
                    {
                        WorkspaceSettings data = (WorkspaceSettings)e.NewValue;
                        // A null settings object is passed through; ApplySettings then leaves all
                        // colours unchanged.
                        ApplySettings(viewXY.PointLineSeries, data);
                    }
                    catch { }
                    finally
                    {
                        behavior.AssociatedObject.EndUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Fills the alert threshold lines: for each logger the first index is the upper limit and
        /// the next the lower one (8/9, 18/19, 28/29 temperature; 10/11, 20/21, 30/31 humidity).
        /// </summary>
        static void ApplyNewAlerts(PointLineSeriesCollection series, ChartDataContainer data, bool isAbsoluteHumidityModeActive)
        {
            if (data != null)
            {
                series[8].Points = data.TemperatureAlertAbove;
                series[9].Points = data.TemperatureAlertBelow;
                series[18].Points = data.TemperatureAlertAboveAdditional;
                series[19].Points = data.TemperatureAlertBelowAdditional;
                series[28].Points = data.TemperatureAlertAboveThird;
                series[29].Points = data.TemperatureAlertBelowThird;
                // The humidity thresholds must use the same unit as the humidity lines, so this
                // choice has to follow the same flag that SetHumiditySeries uses.
                if (isAbsoluteHumidityModeActive == true)
                {
                    series[10].Points = data.HumidityAbsoluteAlertAbove;
                    series[11].Points = data.HumidityAbsoluteAlertBelow;
                    series[20].Points = data.HumidityAbsoluteAlertAboveAdditional;
                    series[21].Points = data.HumidityAbsoluteAlertBelowAdditional;
                    series[30].Points = data.HumidityAbsoluteAlertAboveThird;
                    series[31].Points = data.HumidityAbsoluteAlertBelowThird;
                }
                else
                {
                    series[10].Points = data.HumidityRelativeAlertAbove;
                    series[11].Points = data.HumidityRelativeAlertBelow;
                    series[20].Points = data.HumidityRelativeAlertAboveAdditional;
                    series[21].Points = data.HumidityRelativeAlertBelowAdditional;
                    series[30].Points = data.HumidityRelativeAlertAboveThird;
                    series[31].Points = data.HumidityRelativeAlertBelowThird;
                }
            }
            else
            {
                // On null data every series in the collection is emptied, including the measured
                // lines, not only the alert lines.
                foreach (PointLineSeries serie in series) serie.Points = new SeriesPoint[] { };
            }
        }

        static void HumidityModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataSeriesSyncBehavior behavior = d as DataSeriesSyncBehavior;
            // Unlike a data change, a humidity mode change with no ChartData does nothing, so the
            // chart keeps its current lines until data arrives and is then drawn in the mode
            // current at that time.
            if (behavior != null && behavior.ChartData != null && behavior.AssociatedObject.ViewXY != null && behavior.AssociatedObject.ViewXY.PointLineSeries != null)
            {
                // Each BeginUpdate is matched by the EndUpdate in finally, so the chart redraws
                // once after all lines are replaced, even when an assignment throws.
                behavior.AssociatedObject.BeginUpdate();
                try
                {
                    // Only the humidity lines (3, 4, 5, 14, 15, 24, 25) and the alert lines are
                    // swapped; temperature and dew point lines keep their points because they do
                    // not depend on the mode.
                    SetHumiditySeries(behavior.AssociatedObject.ViewXY.PointLineSeries, behavior.ChartData, behavior.IsAbsoluteHumidityModeActive);
                    ApplyNewAlerts(behavior.AssociatedObject.ViewXY.PointLineSeries, behavior.ChartData, behavior.IsAbsoluteHumidityModeActive);
                    // Relative and absolute humidity have different value ranges, so the view
                    // always rescales here, regardless of the ZoomToFit flag on the data.
                    behavior.AssociatedObject.ViewXY.ZoomToFit(); 
                }
                catch {}
                finally
                {
                    behavior.AssociatedObject.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Writes the measured lines for all three loggers; the humidity lines come from
        /// SetHumiditySeries, so switching mode never resends temperature or dew point.
        /// </summary>
        static void ApplyNewData(PointLineSeriesCollection series, ChartDataContainer data, bool absoluteHumidityMode)
        {
            if (data != null)
            {
                series[0].Points = data.TemperatureInternal;
                series[1].Points = data.TemperatureExternal;
                series[12].Points = data.TemperatureInternalAdditional;
                series[13].Points = data.TemperatureExternalAdditional;
                series[22].Points = data.TemperatureInternalThird;
                series[23].Points = data.TemperatureExternalThird;

                // The imported readings exist only in the first block; the second and third
                // loggers have no imported line.
                series[2].Points = data.TemperatureImported;

                series[6].Points = data.DewPointInternal;
                series[7].Points = data.DewPointExternal;
                series[16].Points = data.DewPointInternalAdditional;
                series[17].Points = data.DewPointExternalAdditional;
                series[26].Points = data.DewPointInternalThird;
                series[27].Points = data.DewPointExternalThird;

                // Humidity is set last through the shared method so this path and the mode change
                // path fill the same indices.
                SetHumiditySeries(series, data, absoluteHumidityMode);
            }
            else
            {
                // Empty arrays are assigned instead of null, so each series keeps a valid, empty
                // point set.
                foreach (PointLineSeries serie in series)
                    serie.Points = new SeriesPoint[] { };
            }
        }
        /// <summary>
        /// Each series takes the same colour for its line and its points; both limits of a logger
        /// share one threshold colour.
        /// </summary>
        static void ApplySettings(PointLineSeriesCollection series, WorkspaceSettings data)
        {
            if (data != null)
            {
                series[0].LineStyle.Color = data.ChartSeriesColorTemperatureInternal;
                series[0].PointStyle.Color1 = data.ChartSeriesColorTemperatureInternal;
                series[1].LineStyle.Color = data.ChartSeriesColorTemperatureExternal;
                series[1].PointStyle.Color1 = data.ChartSeriesColorTemperatureExternal;
                series[2].LineStyle.Color = data.ChartSeriesColorTemperatureImported;
                series[2].PointStyle.Color1 = data.ChartSeriesColorTemperatureImported;

                series[3].LineStyle.Color = data.ChartSeriesColorHumidityInternal;
                series[3].PointStyle.Color1 = data.ChartSeriesColorHumidityInternal;
                series[4].LineStyle.Color = data.ChartSeriesColorHumidityExternal;
                series[4].PointStyle.Color1 = data.ChartSeriesColorHumidityExternal;
                series[5].LineStyle.Color = data.ChartSeriesColorHumidityImported;
                series[5].PointStyle.Color1 = data.ChartSeriesColorHumidityImported;

                series[6].LineStyle.Color = data.ChartSeriesColorDewPointInternal;
                series[6].PointStyle.Color1 = data.ChartSeriesColorDewPointInternal;
                series[7].LineStyle.Color = data.ChartSeriesColorDewPointExternal;
                series[7].PointStyle.Color1 = data.ChartSeriesColorDewPointExternal;

                series[8].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlert;
                series[8].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlert;
                series[9].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlert;
                series[9].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlert;
                series[10].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlert;
                series[10].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlert;
                series[11].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlert;
                series[11].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlert;

                series[12].LineStyle.Color = data.ChartSeriesColorTemperatureInternalAdditional;
                series[12].PointStyle.Color1 = data.ChartSeriesColorTemperatureInternalAdditional;
                series[13].LineStyle.Color = data.ChartSeriesColorTemperatureExternalAdditional;
                series[13].PointStyle.Color1 = data.ChartSeriesColorTemperatureExternalAdditional;
                series[14].LineStyle.Color = data.ChartSeriesColorHumidityInternalAdditional;
                series[14].PointStyle.Color1 = data.ChartSeriesColorHumidityInternalAdditional;
                series[15].LineStyle.Color = data.ChartSeriesColorHumidityExternalAdditional;
                series[15].PointStyle.Color1 = data.ChartSeriesColorHumidityExternalAdditional;
                series[16].LineStyle.Color = data.ChartSeriesColorDewPointInternalAdditional;
                series[16].PointStyle.Color1 = data.ChartSeriesColorDewPointInternalAdditional;
                series[17].LineStyle.Color = data.ChartSeriesColorDewPointExternalAdditional;
                series[17].PointStyle.Color1 = data.ChartSeriesColorDewPointExternalAdditional;

                series[18].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlertAdditional;
                series[18].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlertAdditional;
                series[19].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlertAdditional;
                series[19].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlertAdditional;
                series[20].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlertAdditional;
                series[20].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlertAdditional;
                series[21].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlertAdditional;
                series[21].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlertAdditional;

                series[22].LineStyle.Color = data.ChartSeriesColorTemperatureInternalThird;
                series[22].PointStyle.Color1 = data.ChartSeriesColorTemperatureInternalThird;
                series[23].LineStyle.Color = data.ChartSeriesColorTemperatureExternalThird;
                series[23].PointStyle.Color1 = data.ChartSeriesColorTemperatureExternalThird;
                series[24].LineStyle.Color = data.ChartSeriesColorHumidityInternalThird;
                series[24].PointStyle.Color1 = data.ChartSeriesColorHumidityInternalThird;
                series[25].LineStyle.Color = data.ChartSeriesColorHumidityExternalThird;
                series[25].PointStyle.Color1 = data.ChartSeriesColorHumidityExternalThird;
                series[26].LineStyle.Color = data.ChartSeriesColorDewPointInternalThird;
                series[26].PointStyle.Color1 = data.ChartSeriesColorDewPointInternalThird;
                series[27].LineStyle.Color = data.ChartSeriesColorDewPointExternalThird;
                series[27].PointStyle.Color1 = data.ChartSeriesColorDewPointExternalThird;

                series[28].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlertThird;
                series[28].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlertThird;
                series[29].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlertThird;
                series[29].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlertThird;
                series[30].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlertThird;
                series[30].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlertThird;
                series[31].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlertThird;
                series[31].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlertThird;
            }
        }
        
        /// <summary>
        /// Expects data to be non-null; callers check for null first. Both branches write the same
        /// seven indices, so switching modes never leaves lines from the other unit behind.
        /// </summary>
        static void SetHumiditySeries(PointLineSeriesCollection series, ChartDataContainer data, bool absoluteHumidityMode)
        {
            if (absoluteHumidityMode)
            {
                series[3].Points = data.HumidityAbsoluteInternal;
                series[4].Points = data.HumidityAbsoluteExternal;
                series[14].Points = data.HumidityAbsoluteInternalAdditional;
                series[15].Points = data.HumidityAbsoluteExternalAdditional;
                series[24].Points = data.HumidityAbsoluteInternalThird;
                series[25].Points = data.HumidityAbsoluteExternalThird;

                series[5].Points = data.HumidityAbsoluteImported;
            }
            else
            {
                series[3].Points = data.HumidityRelativeInternal;
                series[4].Points = data.HumidityRelativeExternal;
                series[14].Points = data.HumidityRelativeInternalAdditional;
                series[15].Points = data.HumidityRelativeExternalAdditional;
                series[24].Points = data.HumidityRelativeInternalThird;
                series[25].Points = data.HumidityRelativeExternalThird;

                series[5].Points = data.HumidityRelativeImported;
            }
        }
    }
}
