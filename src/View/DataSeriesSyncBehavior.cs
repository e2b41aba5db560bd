/*
 * Keeps a LightningChartUltimate chart's point-line series in step with three bindable values: a
 * data container, workspace color settings and a humidity mode flag. Each value has a change
 * callback. Each callback checks that the chart's ViewXY and its PointLineSeries exist, wraps its
 * writes in BeginUpdate/EndUpdate so the chart takes them as one batch, and swallows any exception
 * thrown inside. Data changes fill the measured series, then the alert series, and may zoom.
 * Settings changes only recolor. Mode changes swap the humidity and humidity alert points between
 * absolute and relative arrays. Every series is addressed by an index constant on AnalyzeView, so
 * the chart must already hold a series at each of those indexes.
 */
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
    /// The generic argument makes AssociatedObject the chart itself. The behavior keeps no private
    /// fields; all of its state lives in the three dependency properties below, and every method is
    /// static and reaches the chart through the DependencyObject the callback receives.
    /// </summary>
    sealed class DataSeriesSyncBehavior : Behavior<Arction.Wpf.SemibindableCharting.LightningChartUltimate>
    {
        /// <summary>
        /// Setting this to a different container instance runs ChartDataChanged. WPF does not call
        /// a change callback when the new value equals the old one, so changing the arrays inside
        /// the same container does not redraw until a new container is assigned.
        /// </summary>
        public ChartDataContainer ChartData
        {
            get { return (ChartDataContainer)GetValue(ChartDataProperty); }
            set { SetValue(ChartDataProperty, value); }
        }
        /// <summary>
        /// Only colors are read from this object; ApplySettings does nothing when it is null, so
        /// clearing the binding leaves the last colors on the chart.
        /// </summary>
        public WorkspaceSettings ChartDataSettings
        {
            get { return (WorkspaceSettings)GetValue(ChartDataSettingsProperty); }
            set { SetValue(ChartDataSettingsProperty, value); }
        }
        /// <summary>
        /// True selects the HumidityAbsolute arrays and false the HumidityRelative arrays. Both
        /// ChartDataChanged and HumidityModeChanged read the current value, so whichever of the two
        /// changes last decides what the humidity series show.
        /// </summary>
        public bool IsAbsoluteHumidityModeActive
        {
            get { return (bool)GetValue(IsAbsoluteHumidityModeActiveProperty); }
            set { SetValue(IsAbsoluteHumidityModeActiveProperty, value); }
        }
        /// <summary>
        /// Defaults to null, which the callback treats as a request to empty every series.
        /// </summary>
        public static readonly DependencyProperty ChartDataProperty =
            DependencyProperty.Register("ChartData",
                                        typeof(ChartDataContainer),
                                        typeof(DataSeriesSyncBehavior),
                                        new PropertyMetadata(default(ChartDataContainer), ChartDataChanged));

        /// <summary>
        /// Defaults to null, so no colors are applied until a settings object is bound.
        /// </summary>
        public static readonly DependencyProperty ChartDataSettingsProperty =
            DependencyProperty.Register("ChartDataSettings",
                                        typeof(WorkspaceSettings),
                                        typeof(DataSeriesSyncBehavior),
                                        new PropertyMetadata(default(WorkspaceSettings), ChartDataSettingsChanged));
        /// <summary>
        /// Defaults to false, so relative humidity is shown until the flag is set.
        /// </summary>
        public static readonly DependencyProperty IsAbsoluteHumidityModeActiveProperty =
            DependencyProperty.Register("IsAbsoluteHumidityModeActive",
                                        typeof(bool),
                                        typeof(DataSeriesSyncBehavior),
                                        new PropertyMetadata(false, HumidityModeChanged));

        /// <summary>
        /// Rewrites the points of every series from the new container taken from e.NewValue, so the
        /// callback never reads a stale property value.
        /// </summary>
        static void ChartDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only for this type, so the cast fails only if the
            // metadata is reused elsewhere; a failed cast makes the callback do nothing.
            DataSeriesSyncBehavior behavior = d as DataSeriesSyncBehavior;
            if (behavior != null)
            {
                ViewXY viewXY = behavior.AssociatedObject.ViewXY;
                // Without a ViewXY or a series collection there is nowhere to write points, so the
                // change is ignored. The next data change rewrites all points anyway.
                if (viewXY != null && viewXY.PointLineSeries != null)
                {
                    // Pairs with EndUpdate in the finally block, so the chart leaves update mode
                    // even when a series index is missing and the write throws.
                    behavior.AssociatedObject.BeginUpdate();
                    try
                    {
                        ChartDataContainer data = (ChartDataContainer)e.NewValue;
                        // A null container clears every line. Data is applied before the alerts
                        // and the zoom, so ZoomToFit measures the new points rather than the
                        // previous set.
                        ApplyNewData(viewXY.PointLineSeries, data, behavior.IsAbsoluteHumidityModeActive);
                        ApplyNewAlerts(viewXY.PointLineSeries, data, behavior.IsAbsoluteHumidityModeActive);
                        // Zooming happens only when the container asks for it. When ZoomToFit is
                        // false the axes keep their current ranges, so a refresh does not undo the
                        // user's zoom.
                        if (data != null && data.ZoomToFit)
                        {
                            viewXY.ZoomToFit();
                        }
                    }
                    catch { }
                    finally
                    {
                        // Runs on success, on a swallowed exception and on the early exit from the
                        // try.
                        behavior.AssociatedObject.EndUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Applies only colors. Point arrays are left as they are, so a settings change does not
        /// reload data or change the zoom.
        /// </summary>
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
                        // A null settings object passes through to ApplySettings, which then
                        // leaves every color unchanged.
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
        /// Fills the alert series for three sets of sensors. The temperature alerts always take the
        /// same arrays. The six humidity alert series take either the absolute or the relative
        /// arrays, so their indexes stay fixed while their contents follow the mode.
        /// </summary>
        static void ApplyNewAlerts(PointLineSeriesCollection series, ChartDataContainer data, bool isAbsoluteHumidityModeActive)
        {
            // With a null container the else branch empties every series in the collection, not
            // only the alert series.
            if (data != null)
            {
                series[AnalyzeView.AlertSeriesTemperatureMax].Points = data.TemperatureAlertAbove;
                series[AnalyzeView.AlertSeriesTemperatureMin].Points = data.TemperatureAlertBelow;
                series[AnalyzeView.AlertSeriesTemperatureMaxAdditional].Points = data.TemperatureAlertAboveAdditional;
                series[AnalyzeView.AlertSeriesTemperatureMinAdditional].Points = data.TemperatureAlertBelowAdditional;
                series[AnalyzeView.AlertSeriesTemperatureMaxThird].Points = data.TemperatureAlertAboveThird;
                series[AnalyzeView.AlertSeriesTemperatureMinThird].Points = data.TemperatureAlertBelowThird;
                // Must match the branch SetHumiditySeries takes for the same flag, or the humidity
                // alert lines would use a different unit than the humidity lines they bound.
                if (isAbsoluteHumidityModeActive == true)
                {
                    series[AnalyzeView.AlertSeriesHumidityMax].Points = data.HumidityAbsoluteAlertAbove;
                    series[AnalyzeView.AlertSeriesHumidityMin].Points = data.HumidityAbsoluteAlertBelow;
                    series[AnalyzeView.AlertSeriesHumidityMaxAdditional].Points = data.HumidityAbsoluteAlertAboveAdditional;
                    series[AnalyzeView.AlertSeriesHumidityMinAdditional].Points = data.HumidityAbsoluteAlertBelowAdditional;
                    series[AnalyzeView.AlertSeriesHumidityMaxThird].Points = data.HumidityAbsoluteAlertAboveThird;
                    series[AnalyzeView.AlertSeriesHumidityMinThird].Points = data.HumidityAbsoluteAlertBelowThird;
                }
                else
                {
                    series[AnalyzeView.AlertSeriesHumidityMax].Points = data.HumidityRelativeAlertAbove;
                    series[AnalyzeView.AlertSeriesHumidityMin].Points = data.HumidityRelativeAlertBelow;
                    series[AnalyzeView.AlertSeriesHumidityMaxAdditional].Points = data.HumidityRelativeAlertAboveAdditional;
                    series[AnalyzeView.AlertSeriesHumidityMinAdditional].Points = data.HumidityRelativeAlertBelowAdditional;
                    series[AnalyzeView.AlertSeriesHumidityMaxThird].Points = data.HumidityRelativeAlertAboveThird;
                    series[AnalyzeView.AlertSeriesHumidityMinThird].Points = data.HumidityRelativeAlertBelowThird;
                }
            }
            else
            {
                // An empty array is assigned rather than null, so each series stays valid with
                // zero points.
                foreach (PointLineSeries serie in series) serie.Points = new SeriesPoint[] { };
            }
        }

        /// <summary>
        /// Swaps the humidity lines and humidity alert lines to the other unit using the container
        /// that is already bound. Unlike ChartDataChanged it needs ChartData to be non-null; if no
        /// data is bound the change only updates the flag, and the next data change reads it.
        /// </summary>
        static void HumidityModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataSeriesSyncBehavior behavior = d as DataSeriesSyncBehavior;
            // All three chart checks sit in one condition, so a missing ViewXY or series
            // collection leaves the chart untouched.
            if (behavior != null && behavior.ChartData != null && behavior.AssociatedObject.ViewXY != null && behavior.AssociatedObject.ViewXY.PointLineSeries != null)
            {
                behavior.AssociatedObject.BeginUpdate();
                try
                {
                    // Only humidity points are replaced here. Temperature and dew point series
                    // keep their points, while ApplyNewAlerts below also reassigns the temperature
                    // alert arrays from the same container.
                    SetHumiditySeries(behavior.AssociatedObject.ViewXY.PointLineSeries, behavior.ChartData, behavior.IsAbsoluteHumidityModeActive);
                    ApplyNewAlerts(behavior.AssociatedObject.ViewXY.PointLineSeries, behavior.ChartData, behavior.IsAbsoluteHumidityModeActive);
                    // Zooms every time, unlike ChartDataChanged, which checks data.ZoomToFit
                    // first. The axes are refit to the swapped humidity values whatever that flag
                    // holds.
                    behavior.AssociatedObject.ViewXY.ZoomToFit(); 
                }
                catch {}
                finally
                {
                    // Ends the batch opened above even when the series writes throw.
                    behavior.AssociatedObject.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Copies the temperature and dew point arrays for internal and external sensors in three
        /// sets, plus the imported temperature, then delegates the humidity series to
        /// SetHumiditySeries. For example, with the mode set to false, SeriesIndexHumInt ends up
        /// with HumidityRelativeInternal.
        /// </summary>
        static void ApplyNewData(PointLineSeriesCollection series, ChartDataContainer data, bool absoluteHumidityMode)
        {
            // With a null container the else branch clears every series in the collection, alert
            // series included.
            if (data != null)
            {
                series[AnalyzeView.SeriesIndexTempInt].Points = data.TemperatureInternal;
                series[AnalyzeView.SeriesIndexTempExt].Points = data.TemperatureExternal;
                series[AnalyzeView.SeriesIndexTempIntAdditional].Points = data.TemperatureInternalAdditional;
                series[AnalyzeView.SeriesIndexTempExtAdditional].Points = data.TemperatureExternalAdditional;
                series[AnalyzeView.SeriesIndexTempIntThird].Points = data.TemperatureInternalThird;
                series[AnalyzeView.SeriesIndexTempExtThird].Points = data.TemperatureExternalThird;

                // Temperature is the only series here with an imported variant; the imported
                // humidity is set in SetHumiditySeries.
                series[AnalyzeView.SeriesIndexTempImp].Points = data.TemperatureImported;

                series[AnalyzeView.SeriesIndexDewPointInt].Points = data.DewPointInternal;
                series[AnalyzeView.SeriesIndexDewPointExt].Points = data.DewPointExternal;
                series[AnalyzeView.SeriesIndexDewPointIntAdditional].Points = data.DewPointInternalAdditional;
                series[AnalyzeView.SeriesIndexDewPointExtAdditional].Points = data.DewPointExternalAdditional;
                series[AnalyzeView.SeriesIndexDewPointIntThird].Points = data.DewPointInternalThird;
                series[AnalyzeView.SeriesIndexDewPointExtThird].Points = data.DewPointExternalThird;

                // Humidity is filled last and by the same method HumidityModeChanged uses, so a
                // data change and a mode change choose the arrays the same way.
                SetHumiditySeries(series, data, absoluteHumidityMode);
            }
            else
            {
                // Sets each series to an empty array instead of leaving the old points.
                foreach (PointLineSeries serie in series)
                    serie.Points = new SeriesPoint[] { };
            }
        }
        /// <summary>
        /// Gives each series one color for both its line and its point markers, so both parts of a
        /// series always match. Within each set the Max and Min alert series share one color, one
        /// for temperature alerts and one for humidity alerts. A null settings object leaves every
        /// color as it was.
        /// </summary>
        static void ApplySettings(PointLineSeriesCollection series, WorkspaceSettings data)
        {
            if (data != null)
            {
                // LineStyle.Color colors the connecting line and PointStyle.Color1 colors the
                // markers; both take the same settings value.
                series[AnalyzeView.SeriesIndexTempInt].LineStyle.Color = data.ChartSeriesColorTemperatureInternal;
                series[AnalyzeView.SeriesIndexTempInt].PointStyle.Color1 = data.ChartSeriesColorTemperatureInternal;
                series[AnalyzeView.SeriesIndexTempExt].LineStyle.Color = data.ChartSeriesColorTemperatureExternal;
                series[AnalyzeView.SeriesIndexTempExt].PointStyle.Color1 = data.ChartSeriesColorTemperatureExternal;
                series[AnalyzeView.SeriesIndexTempImp].LineStyle.Color = data.ChartSeriesColorTemperatureImported;
                series[AnalyzeView.SeriesIndexTempImp].PointStyle.Color1 = data.ChartSeriesColorTemperatureImported;

                series[AnalyzeView.SeriesIndexHumInt].LineStyle.Color = data.ChartSeriesColorHumidityInternal;
                series[AnalyzeView.SeriesIndexHumInt].PointStyle.Color1 = data.ChartSeriesColorHumidityInternal;
                series[AnalyzeView.SeriesIndexHumExt].LineStyle.Color = data.ChartSeriesColorHumidityExternal;
                series[AnalyzeView.SeriesIndexHumExt].PointStyle.Color1 = data.ChartSeriesColorHumidityExternal;
                series[AnalyzeView.SeriesIndexHumImp].LineStyle.Color = data.ChartSeriesColorHumidityImported;
                series[AnalyzeView.SeriesIndexHumImp].PointStyle.Color1 = data.ChartSeriesColorHumidityImported;

                series[AnalyzeView.SeriesIndexDewPointInt].LineStyle.Color = data.ChartSeriesColorDewPointInternal;
                series[AnalyzeView.SeriesIndexDewPointInt].PointStyle.Color1 = data.ChartSeriesColorDewPointInternal;
                series[AnalyzeView.SeriesIndexDewPointExt].LineStyle.Color = data.ChartSeriesColorDewPointExternal;
                series[AnalyzeView.SeriesIndexDewPointExt].PointStyle.Color1 = data.ChartSeriesColorDewPointExternal;

                // The first-set alert colors come from ThresholdAlert values that have no suffix,
                // while the second and third sets use the Additional and Third values further
                // down.
                series[AnalyzeView.AlertSeriesTemperatureMax].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlert;
                series[AnalyzeView.AlertSeriesTemperatureMax].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlert;
                series[AnalyzeView.AlertSeriesTemperatureMin].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlert;
                series[AnalyzeView.AlertSeriesTemperatureMin].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlert;
                series[AnalyzeView.AlertSeriesHumidityMax].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlert;
                series[AnalyzeView.AlertSeriesHumidityMax].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlert;
                series[AnalyzeView.AlertSeriesHumidityMin].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlert;
                series[AnalyzeView.AlertSeriesHumidityMin].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlert;

                // The second set repeats the first set's pattern with Additional values, covering
                // temperature, humidity and dew point for internal and external sensors.
                series[AnalyzeView.SeriesIndexTempIntAdditional].LineStyle.Color = data.ChartSeriesColorTemperatureInternalAdditional;
                series[AnalyzeView.SeriesIndexTempIntAdditional].PointStyle.Color1 = data.ChartSeriesColorTemperatureInternalAdditional;
                series[AnalyzeView.SeriesIndexTempExtAdditional].LineStyle.Color = data.ChartSeriesColorTemperatureExternalAdditional;
                series[AnalyzeView.SeriesIndexTempExtAdditional].PointStyle.Color1 = data.ChartSeriesColorTemperatureExternalAdditional;
                series[AnalyzeView.SeriesIndexHumIntAdditional].LineStyle.Color = data.ChartSeriesColorHumidityInternalAdditional;
                series[AnalyzeView.SeriesIndexHumIntAdditional].PointStyle.Color1 = data.ChartSeriesColorHumidityInternalAdditional;
                series[AnalyzeView.SeriesIndexHumExtAdditional].LineStyle.Color = data.ChartSeriesColorHumidityExternalAdditional;
                series[AnalyzeView.SeriesIndexHumExtAdditional].PointStyle.Color1 = data.ChartSeriesColorHumidityExternalAdditional;
                series[AnalyzeView.SeriesIndexDewPointIntAdditional].LineStyle.Color = data.ChartSeriesColorDewPointInternalAdditional;
                series[AnalyzeView.SeriesIndexDewPointIntAdditional].PointStyle.Color1 = data.ChartSeriesColorDewPointInternalAdditional;
                series[AnalyzeView.SeriesIndexDewPointExtAdditional].LineStyle.Color = data.ChartSeriesColorDewPointExternalAdditional;
                series[AnalyzeView.SeriesIndexDewPointExtAdditional].PointStyle.Color1 = data.ChartSeriesColorDewPointExternalAdditional;

                series[AnalyzeView.AlertSeriesTemperatureMaxAdditional].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlertAdditional;
                series[AnalyzeView.AlertSeriesTemperatureMaxAdditional].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlertAdditional;
                series[AnalyzeView.AlertSeriesTemperatureMinAdditional].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlertAdditional;
                series[AnalyzeView.AlertSeriesTemperatureMinAdditional].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlertAdditional;
                series[AnalyzeView.AlertSeriesHumidityMaxAdditional].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlertAdditional;
                series[AnalyzeView.AlertSeriesHumidityMaxAdditional].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlertAdditional;
                series[AnalyzeView.AlertSeriesHumidityMinAdditional].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlertAdditional;
                series[AnalyzeView.AlertSeriesHumidityMinAdditional].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlertAdditional;

                // The third set repeats the same pattern with the Third values.
                series[AnalyzeView.SeriesIndexTempIntThird].LineStyle.Color = data.ChartSeriesColorTemperatureInternalThird;
                series[AnalyzeView.SeriesIndexTempIntThird].PointStyle.Color1 = data.ChartSeriesColorTemperatureInternalThird;
                series[AnalyzeView.SeriesIndexTempExtThird].LineStyle.Color = data.ChartSeriesColorTemperatureExternalThird;
                series[AnalyzeView.SeriesIndexTempExtThird].PointStyle.Color1 = data.ChartSeriesColorTemperatureExternalThird;
                series[AnalyzeView.SeriesIndexHumIntThird].LineStyle.Color = data.ChartSeriesColorHumidityInternalThird;
                series[AnalyzeView.SeriesIndexHumIntThird].PointStyle.Color1 = data.ChartSeriesColorHumidityInternalThird;
                series[AnalyzeView.SeriesIndexHumExtThird].LineStyle.Color = data.ChartSeriesColorHumidityExternalThird;
                series[AnalyzeView.SeriesIndexHumExtThird].PointStyle.Color1 = data.ChartSeriesColorHumidityExternalThird;
                series[AnalyzeView.SeriesIndexDewPointIntThird].LineStyle.Color = data.ChartSeriesColorDewPointInternalThird;
                series[AnalyzeView.SeriesIndexDewPointIntThird].PointStyle.Color1 = data.ChartSeriesColorDewPointInternalThird;
                series[AnalyzeView.SeriesIndexDewPointExtThird].LineStyle.Color = data.ChartSeriesColorDewPointExternalThird;
                series[AnalyzeView.SeriesIndexDewPointExtThird].PointStyle.Color1 = data.ChartSeriesColorDewPointExternalThird;

                // The third set's alert series are colored last; the order of these writes has no
                // effect on the result because each touches a different series.
                series[AnalyzeView.AlertSeriesTemperatureMaxThird].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlertThird;
                series[AnalyzeView.AlertSeriesTemperatureMaxThird].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlertThird;
                series[AnalyzeView.AlertSeriesTemperatureMinThird].LineStyle.Color = data.ChartSeriesColorTemperatureThresholdAlertThird;
                series[AnalyzeView.AlertSeriesTemperatureMinThird].PointStyle.Color1 = data.ChartSeriesColorTemperatureThresholdAlertThird;
                series[AnalyzeView.AlertSeriesHumidityMaxThird].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlertThird;
                series[AnalyzeView.AlertSeriesHumidityMaxThird].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlertThird;
                series[AnalyzeView.AlertSeriesHumidityMinThird].LineStyle.Color = data.ChartSeriesColorHumidityThresholdAlertThird;
                series[AnalyzeView.AlertSeriesHumidityMinThird].PointStyle.Color1 = data.ChartSeriesColorHumidityThresholdAlertThird;
            }
        }
        
        /// <summary>
        /// Fills the seven humidity series, internal and external for three sets plus imported,
        /// from either the absolute or the relative arrays. The container must not be null, because
        /// it is dereferenced without a check; ApplyNewData and HumidityModeChanged both check it
        /// before calling.
        /// </summary>
        static void SetHumiditySeries(PointLineSeriesCollection series, ChartDataContainer data, bool absoluteHumidityMode)
        {
            // True selects the absolute arrays; for example, SeriesIndexHumExt then gets
            // HumidityAbsoluteExternal.
            if (absoluteHumidityMode)
            {
                series[AnalyzeView.SeriesIndexHumInt].Points = data.HumidityAbsoluteInternal;
                series[AnalyzeView.SeriesIndexHumExt].Points = data.HumidityAbsoluteExternal;
                series[AnalyzeView.SeriesIndexHumIntAdditional].Points = data.HumidityAbsoluteInternalAdditional;
                series[AnalyzeView.SeriesIndexHumExtAdditional].Points = data.HumidityAbsoluteExternalAdditional;
                series[AnalyzeView.SeriesIndexHumIntThird].Points = data.HumidityAbsoluteInternalThird;
                series[AnalyzeView.SeriesIndexHumExtThird].Points = data.HumidityAbsoluteExternalThird;

                // The imported humidity follows the mode in the same way as the sensor series.
                series[AnalyzeView.SeriesIndexHumImp].Points = data.HumidityAbsoluteImported;
            }
            else
            {
                // False selects the relative arrays, which match the relative alert arrays that
                // ApplyNewAlerts chooses for the same flag.
                series[AnalyzeView.SeriesIndexHumInt].Points = data.HumidityRelativeInternal;
                series[AnalyzeView.SeriesIndexHumExt].Points = data.HumidityRelativeExternal;
                series[AnalyzeView.SeriesIndexHumIntAdditional].Points = data.HumidityRelativeInternalAdditional;
                series[AnalyzeView.SeriesIndexHumExtAdditional].Points = data.HumidityRelativeExternalAdditional;
                series[AnalyzeView.SeriesIndexHumIntThird].Points = data.HumidityRelativeInternalThird;
                series[AnalyzeView.SeriesIndexHumExtThird].Points = data.HumidityRelativeExternalThird;

                series[AnalyzeView.SeriesIndexHumImp].Points = data.HumidityRelativeImported;
            }
        }
    }
}
