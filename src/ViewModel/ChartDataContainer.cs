/*
 * Builds chart series for an analysis view from lists of logged records, on a background task.
 * FromDataRecords passes its arguments to CreateContainer through Task.Run. CreateContainer sizes
 * a ChartDataContainer from the record counts, then walks each of the three device lists and the
 * imported list once, turning every record into SeriesPoints whose x value is seconds since
 * AnalyzeView.Origin. For each device list it fills fixed-size arrays of measured values and alarm
 * thresholds index by index, and gathers the optional external values into lists that become
 * arrays only when at least one record carried them. The container comes back through the task, or
 * null when both the first device list and the imported list are empty.
 */
using Arction.Wpf.SemibindableCharting;
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.View;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyviria.MostraLog.ViewModel
{
    /// <summary>
    /// Holds every series the chart needs as parallel SeriesPoint arrays. It can only be built
    /// through FromDataRecords, because the constructor is private and every array property has a
    /// private setter.
    /// </summary>
    internal sealed class ChartDataContainer
    {
        /// <summary>
        /// Allocates each array at its final length, so CreateContainer can write by index without
        /// resizing. Example: counts of 5, 0, 0 and 2 give 5-point first-device arrays, empty
        /// Additional and Third arrays, and 2-point imported arrays.
        /// </summary>
        private ChartDataContainer(int deviceDataSize, int deviceDataSizeAdditional,int deviceDataSizeThird, int importedDataSize, bool zoomToFit)
        {
            // These four arrays get exactly one point per first-device record, at the same index
            // as that record in the input list.
            TemperatureInternal = new SeriesPoint[deviceDataSize];
            HumidityRelativeInternal = new SeriesPoint[deviceDataSize];
            HumidityAbsoluteInternal = new SeriesPoint[deviceDataSize];
            DewPointInternal = new SeriesPoint[deviceDataSize];

            // Sized from the second device list, so their length can differ from the first
            // device's arrays.
            TemperatureInternalAdditional = new SeriesPoint[deviceDataSizeAdditional];
            HumidityRelativeInternalAdditional = new SeriesPoint[deviceDataSizeAdditional];
            HumidityAbsoluteInternalAdditional = new SeriesPoint[deviceDataSizeAdditional];
            DewPointInternalAdditional = new SeriesPoint[deviceDataSizeAdditional];

            // Sized from the third device list, on the same pattern as the first two devices.
            TemperatureInternalThird = new SeriesPoint[deviceDataSizeThird];
            HumidityRelativeInternalThird = new SeriesPoint[deviceDataSizeThird];
            HumidityAbsoluteInternalThird = new SeriesPoint[deviceDataSizeThird];
            DewPointInternalThird = new SeriesPoint[deviceDataSizeThird];

            // Alarm threshold arrays share the device count, so index i in an alert array and in
            // the matching measured array come from the same record.
            TemperatureAlertAbove = new SeriesPoint[deviceDataSize];
            TemperatureAlertBelow = new SeriesPoint[deviceDataSize];
            HumidityRelativeAlertAbove = new SeriesPoint[deviceDataSize];
            HumidityRelativeAlertBelow = new SeriesPoint[deviceDataSize];
            HumidityAbsoluteAlertAbove = new SeriesPoint[deviceDataSize];
            HumidityAbsoluteAlertBelow = new SeriesPoint[deviceDataSize];

            TemperatureAlertAboveAdditional = new SeriesPoint[deviceDataSizeAdditional];
            TemperatureAlertBelowAdditional = new SeriesPoint[deviceDataSizeAdditional];
            HumidityRelativeAlertAboveAdditional = new SeriesPoint[deviceDataSizeAdditional];
            HumidityRelativeAlertBelowAdditional = new SeriesPoint[deviceDataSizeAdditional];
            HumidityAbsoluteAlertAboveAdditional = new SeriesPoint[deviceDataSizeAdditional];
            HumidityAbsoluteAlertBelowAdditional = new SeriesPoint[deviceDataSizeAdditional];


            TemperatureAlertAboveThird = new SeriesPoint[deviceDataSizeThird];
            TemperatureAlertBelowThird = new SeriesPoint[deviceDataSizeThird];
            HumidityRelativeAlertAboveThird = new SeriesPoint[deviceDataSizeThird];
            HumidityRelativeAlertBelowThird = new SeriesPoint[deviceDataSizeThird];
            HumidityAbsoluteAlertAboveThird = new SeriesPoint[deviceDataSizeThird];
            HumidityAbsoluteAlertBelowThird = new SeriesPoint[deviceDataSizeThird];

            // Sized from the imported list. There is no imported dew point array.
            TemperatureImported = new SeriesPoint[importedDataSize];
            HumidityAbsoluteImported = new SeriesPoint[importedDataSize];
            HumidityRelativeImported = new SeriesPoint[importedDataSize];

            // "External" in MostraLogApp is the sensor on mostralog2 for mostralog1 and vice versa.
            TemperatureExternal = new SeriesPoint[0];
            // The first device's external arrays start empty rather than null. CreateContainer
            // replaces them only when at least one record has the matching external value.
            HumidityRelativeExternal = new SeriesPoint[0];
            HumidityAbsoluteExternal = new SeriesPoint[0];
            DewPointExternal = new SeriesPoint[0];

            // Stored as given. Nothing in this class reads it after that.
            ZoomToFit = zoomToFit;
        }

        /// <summary>
        /// Internal arrays have one point per record. External arrays hold only the records where
        /// that external value was present, so their indices do not line up with the internal
        /// arrays.
        /// </summary>
        public SeriesPoint[] TemperatureInternal { get; private set; }
        public SeriesPoint[] TemperatureExternal { get; private set; }
        public SeriesPoint[] HumidityRelativeInternal { get; private set; }
        public SeriesPoint[] HumidityRelativeExternal { get; private set; }
        public SeriesPoint[] HumidityAbsoluteInternal { get; private set; }
        public SeriesPoint[] HumidityAbsoluteExternal { get; private set; }
        public SeriesPoint[] DewPointInternal { get; private set; }
        public SeriesPoint[] DewPointExternal { get; private set; }

        /// <summary>
        /// The constructor never assigns the Additional external properties. They stay null unless
        /// some record in the second device list carries the matching external value.
        /// </summary>
        public SeriesPoint[] TemperatureInternalAdditional { get; private set; }
        public SeriesPoint[] TemperatureExternalAdditional { get; private set; }
        public SeriesPoint[] HumidityRelativeInternalAdditional { get; private set; }
        public SeriesPoint[] HumidityRelativeExternalAdditional { get; private set; }
        public SeriesPoint[] HumidityAbsoluteInternalAdditional { get; private set; }
        public SeriesPoint[] HumidityAbsoluteExternalAdditional { get; private set; }
        public SeriesPoint[] DewPointInternalAdditional { get; private set; }
        public SeriesPoint[] DewPointExternalAdditional { get; private set; }

        /// <summary>
        /// Third external properties follow the same rule as the Additional ones: null unless a
        /// record in the third list supplies that value.
        /// </summary>
        public SeriesPoint[] TemperatureInternalThird { get; private set; }
        public SeriesPoint[] TemperatureExternalThird { get; private set; }
        public SeriesPoint[] HumidityRelativeInternalThird { get; private set; }
        public SeriesPoint[] HumidityRelativeExternalThird { get; private set; }
        public SeriesPoint[] HumidityAbsoluteInternalThird { get; private set; }
        public SeriesPoint[] HumidityAbsoluteExternalThird { get; private set; }
        public SeriesPoint[] DewPointInternalThird { get; private set; }
        public SeriesPoint[] DewPointExternalThird { get; private set; }

        /// <summary>
        /// Filled from the imported record list, one point per record, in list order.
        /// </summary>
        public SeriesPoint[] TemperatureImported { get; private set; }
        public SeriesPoint[] HumidityRelativeImported { get; private set; }
        public SeriesPoint[] HumidityAbsoluteImported { get; private set; }

        /// <summary>
        /// Each point holds the threshold in force for that record's timestamp, so a threshold that
        /// changes over time is drawn as a stepped line.
        /// </summary>
        public SeriesPoint[] TemperatureAlertAbove { get; private set; }
        public SeriesPoint[] TemperatureAlertBelow { get; private set; }
        public SeriesPoint[] HumidityRelativeAlertAbove { get; private set; }
        public SeriesPoint[] HumidityRelativeAlertBelow { get; private set; }
        public SeriesPoint[] HumidityAbsoluteAlertAbove { get; private set; }
        public SeriesPoint[] HumidityAbsoluteAlertBelow { get; private set; }

        public SeriesPoint[] TemperatureAlertAboveAdditional { get; private set; }
        public SeriesPoint[] TemperatureAlertBelowAdditional { get; private set; }
        public SeriesPoint[] HumidityRelativeAlertAboveAdditional { get; private set; }
        public SeriesPoint[] HumidityRelativeAlertBelowAdditional { get; private set; }
        public SeriesPoint[] HumidityAbsoluteAlertAboveAdditional { get; private set; }
        public SeriesPoint[] HumidityAbsoluteAlertBelowAdditional { get; private set; }

        /// <summary>
        /// Alert arrays for the third device. They are filled by the same rules as the first
        /// device's alert arrays.
        /// </summary>
        public SeriesPoint[] TemperatureAlertAboveThird { get; private set; }
        public SeriesPoint[] TemperatureAlertBelowThird { get; private set; }
        public SeriesPoint[] HumidityRelativeAlertAboveThird { get; private set; }
        public SeriesPoint[] HumidityRelativeAlertBelowThird { get; private set; }
        public SeriesPoint[] HumidityAbsoluteAlertAboveThird { get; private set; }
        public SeriesPoint[] HumidityAbsoluteAlertBelowThird { get; private set; }

        /// <summary>
        /// Unlike the series arrays, this flag has a public setter, so callers can change it after
        /// the container is built.
        /// </summary>
        public bool ZoomToFit { get; set; }

        /// <summary>
        /// Converts device records to a ChartDataContainer of series points for the chart.
        /// </summary>
        public static Task<ChartDataContainer> FromDataRecords(
            List<DataRecord> deviceRecords,
            List<DataRecord> additionalDeviceRecords,
            List<DataRecord> thirdDeviceRecords,
            List<DataRecord> externalRecords,
            IEnumerable<DataSet> dataSets,
            bool zoomToFit = true)
        {
            // The conversion runs on a thread-pool thread. Any exception, for example from a null
            // list, faults the returned task and is raised where the task is awaited. The lists
            // are read on that thread, so callers should not change them until the task completes.
            return Task.Run(() =>
            {
                return CreateContainer(deviceRecords, additionalDeviceRecords, thirdDeviceRecords, externalRecords, dataSets, zoomToFit);
            });
        }

        /// <summary>
        /// Does the actual conversion synchronously. Each list is read once with indexed access,
        /// and record i always lands in slot i of that list's fixed-size arrays.
        /// </summary>
        private static ChartDataContainer CreateContainer(List<DataRecord> deviceRecords,List<DataRecord> additionalDeviceRecords, List<DataRecord> thirdDeviceRecords, List<DataRecord> externalRecords,
                                                                       IEnumerable<DataSet> dataSets, bool zoomToFit = true)
        {
            // The counts are read once and then reused for sizing the arrays, so they must match
            // the lists the loops walk over.
            int deviceRecordsCount = deviceRecords.Count;
            int additionalDeviceRecordsCount = additionalDeviceRecords.Count;
            int thirdDeviceRecordsCount = thirdDeviceRecords.Count;

            // Only the first device list and the imported list decide the null result. With no
            // first-device or imported records but ten second-device records, the sum is 0 and the
            // method returns null.
            if (deviceRecordsCount + externalRecords.Count == 0)
            {
                return null;
            }
            else
            {
                // The imported list's count sizes the imported arrays, which are filled by the
                // final loop.
                ChartDataContainer container = new ChartDataContainer(deviceRecordsCount, additionalDeviceRecordsCount,thirdDeviceRecordsCount, externalRecords.Count, zoomToFit);

                #region Device Data

                // Skipped when the first device list is empty. In that case the first device's
                // external arrays keep their empty defaults.
                if (deviceRecordsCount > 0)
                {
                    // Capacity is set to the record count, the most points any external list can
                    // receive, so adding never reallocates.
                    List<SeriesPoint> externalTemperature = new List<SeriesPoint>(deviceRecordsCount);
                    List<SeriesPoint> externalHumidityRel = new List<SeriesPoint>(deviceRecordsCount);
                    List<SeriesPoint> externalHumidityAbs = new List<SeriesPoint>(deviceRecordsCount);
                    List<SeriesPoint> externalDewPoint = new List<SeriesPoint>(deviceRecordsCount);

                    for (int i = 0; i < deviceRecords.Count; i++)
                    {
                        DataRecord record = deviceRecords[i];
                        // The x value is the elapsed seconds from AnalyzeView.Origin, so a record
                        // stamped 90 seconds after the origin gives x = 90.0. Timestamps before
                        // the origin give negative x values.
                        double x = (record.Timestamp - AnalyzeView.Origin).TotalSeconds;

                        // These measured values are copied for every record with no null check,
                        // unlike the external values below.
                        container.TemperatureInternal[i] = new SeriesPoint(x, record.Temperature);
                        container.HumidityRelativeInternal[i] = new SeriesPoint(x, record.Humidity);
                        container.HumidityAbsoluteInternal[i] = new SeriesPoint(x, record.HumidityAbs);
                        container.DewPointInternal[i] = new SeriesPoint(x, record.DewPoint);

                        // The min and max thresholds become the lower and upper alert lines for
                        // temperature and relative humidity.
                        container.TemperatureAlertBelow[i] = new SeriesPoint(x, record.TempAlarmMin);
                        container.TemperatureAlertAbove[i] = new SeriesPoint(x, record.TempAlarmMax);
                        container.HumidityRelativeAlertBelow[i] = new SeriesPoint(x, record.HumAlarmMin);
                        container.HumidityRelativeAlertAbove[i] = new SeriesPoint(x, record.HumAlarmMax);

                        // Humidty relative -> absolute for mol. Segmented line can only be connected to one value -.-
                        container.HumidityAbsoluteAlertBelow[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                            record.Temperature, record.TemperatureUnit, record.HumAlarmMin));
                        container.HumidityAbsoluteAlertAbove[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                            record.Temperature, record.TemperatureUnit, record.HumAlarmMax));

                        // When an external temperature exists, the absolute-humidity alert points
                        // just computed from the internal temperature are overwritten. With
                        // external temperature 20 instead of internal 25, the thresholds are
                        // converted at 20.
                        if (record.TemperatureExternal != null)
                        {
                            externalTemperature.Add(new SeriesPoint(x, record.TemperatureExternal.Value));
                            // Alarms are always based on external temperature <-> hum. conversion.
                            container.HumidityAbsoluteAlertBelow[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                                record.TemperatureExternal.Value, record.TemperatureUnit, record.HumAlarmMin));
                            container.HumidityAbsoluteAlertAbove[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                                record.TemperatureExternal.Value, record.TemperatureUnit, record.HumAlarmMax));
                        }
                        // Records without a value are skipped rather than written as gaps, so
                        // these lists can be shorter than the record list.
                        if (record.HumidityExternal != null)
                            externalHumidityRel.Add(new SeriesPoint(x, record.HumidityExternal.Value));
                        if (record.HumidityExternalAbs != null)
                            externalHumidityAbs.Add(new SeriesPoint(x, record.HumidityExternalAbs.Value));
                        if (record.DewPointExternal != null)
                            externalDewPoint.Add(new SeriesPoint(x, record.DewPointExternal.Value));
                    }

                    // An array is replaced only if at least one point was collected. Otherwise the
                    // empty array from the constructor stays.
                    if (externalTemperature.Count > 0)
                        container.TemperatureExternal = externalTemperature.ToArray();
                    if (externalHumidityRel.Count > 0)
                        container.HumidityRelativeExternal = externalHumidityRel.ToArray();
                    if (externalHumidityAbs.Count > 0)
                        container.HumidityAbsoluteExternal = externalHumidityAbs.ToArray();
                    if (externalDewPoint.Count > 0)
                        container.DewPointExternal = externalDewPoint.ToArray();
                }
                #endregion
                #region Device Data Additional

                // Same conversion as for the first device, writing into the Additional arrays. The
                // external temperature again overrides the temperature used for the
                // absolute-humidity alerts.
                if (additionalDeviceRecordsCount > 0)
                {
                    List<SeriesPoint> externalTemperature = new List<SeriesPoint>(additionalDeviceRecordsCount);
                    List<SeriesPoint> externalHumidityRel = new List<SeriesPoint>(additionalDeviceRecordsCount);
                    List<SeriesPoint> externalHumidityAbs = new List<SeriesPoint>(additionalDeviceRecordsCount);
                    List<SeriesPoint> externalDewPoint = new List<SeriesPoint>(additionalDeviceRecordsCount);

                    // Index i addresses the Additional arrays, which were sized from this same
                    // list's count.
                    for (int i = 0; i < additionalDeviceRecords.Count; i++)
                    {
                        DataRecord record = additionalDeviceRecords[i];
                        double x = (record.Timestamp - AnalyzeView.Origin).TotalSeconds;

                        container.TemperatureInternalAdditional[i] = new SeriesPoint(x, record.Temperature);
                        container.HumidityRelativeInternalAdditional[i] = new SeriesPoint(x, record.Humidity);
                        container.HumidityAbsoluteInternalAdditional[i] = new SeriesPoint(x, record.HumidityAbs);
                        container.DewPointInternalAdditional[i] = new SeriesPoint(x, record.DewPoint);

                        container.TemperatureAlertBelowAdditional[i] = new SeriesPoint(x, record.TempAlarmMin);
                        container.TemperatureAlertAboveAdditional[i] = new SeriesPoint(x, record.TempAlarmMax);
                        container.HumidityRelativeAlertBelowAdditional[i] = new SeriesPoint(x, record.HumAlarmMin);
                        container.HumidityRelativeAlertAboveAdditional[i] = new SeriesPoint(x, record.HumAlarmMax);

                        // Humidty relative -> absolute for mol. Segmented line can only be connected to one value -.-
                        container.HumidityAbsoluteAlertBelowAdditional[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                            record.Temperature, record.TemperatureUnit, record.HumAlarmMin));
                        container.HumidityAbsoluteAlertAboveAdditional[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                            record.Temperature, record.TemperatureUnit, record.HumAlarmMax));

                        // With no external temperature on a record, that record's
                        // absolute-humidity alerts keep the values converted from the internal
                        // temperature.
                        if (record.TemperatureExternal != null)
                        {
                            externalTemperature.Add(new SeriesPoint(x, record.TemperatureExternal.Value));
                            // Alarms are always based on external temperature <-> hum. conversion.
                            container.HumidityAbsoluteAlertBelowAdditional[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                                record.TemperatureExternal.Value, record.TemperatureUnit, record.HumAlarmMin));
                            container.HumidityAbsoluteAlertAboveAdditional[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                                record.TemperatureExternal.Value, record.TemperatureUnit, record.HumAlarmMax));
                        }
                        if (record.HumidityExternal != null)
                            externalHumidityRel.Add(new SeriesPoint(x, record.HumidityExternal.Value));
                        if (record.HumidityExternalAbs != null)
                            externalHumidityAbs.Add(new SeriesPoint(x, record.HumidityExternalAbs.Value));
                        if (record.DewPointExternal != null)
                            externalDewPoint.Add(new SeriesPoint(x, record.DewPointExternal.Value));
                    }

                    // If no record carried a value, the Additional external property is not
                    // assigned and stays null, not empty.
                    if (externalTemperature.Count > 0)
                        container.TemperatureExternalAdditional = externalTemperature.ToArray();
                    if (externalHumidityRel.Count > 0)
                        container.HumidityRelativeExternalAdditional = externalHumidityRel.ToArray();
                    if (externalHumidityAbs.Count > 0)
                        container.HumidityAbsoluteExternalAdditional = externalHumidityAbs.ToArray();
                    if (externalDewPoint.Count > 0)
                        container.DewPointExternalAdditional = externalDewPoint.ToArray();
                }
                #endregion
                #region Device Data Additional Third

                // Third-device pass, identical in logic to the other two device passes but writing
                // into the Third arrays.
                if (thirdDeviceRecordsCount > 0)
                {
                    List<SeriesPoint> externalTemperature = new List<SeriesPoint>(thirdDeviceRecordsCount);
                    List<SeriesPoint> externalHumidityRel = new List<SeriesPoint>(thirdDeviceRecordsCount);
                    List<SeriesPoint> externalHumidityAbs = new List<SeriesPoint>(thirdDeviceRecordsCount);
                    List<SeriesPoint> externalDewPoint = new List<SeriesPoint>(thirdDeviceRecordsCount);

                    for (int i = 0; i < thirdDeviceRecords.Count; i++)
                    {
                        DataRecord record = thirdDeviceRecords[i];
                        double x = (record.Timestamp - AnalyzeView.Origin).TotalSeconds;

                        container.TemperatureInternalThird[i] = new SeriesPoint(x, record.Temperature);
                        container.HumidityRelativeInternalThird[i] = new SeriesPoint(x, record.Humidity);
                        container.HumidityAbsoluteInternalThird[i] = new SeriesPoint(x, record.HumidityAbs);
                        container.DewPointInternalThird[i] = new SeriesPoint(x, record.DewPoint);

                        container.TemperatureAlertBelowThird[i] = new SeriesPoint(x, record.TempAlarmMin);
                        container.TemperatureAlertAboveThird[i] = new SeriesPoint(x, record.TempAlarmMax);
                        container.HumidityRelativeAlertBelowThird[i] = new SeriesPoint(x, record.HumAlarmMin);
                        container.HumidityRelativeAlertAboveThird[i] = new SeriesPoint(x, record.HumAlarmMax);

                        // Humidty relative -> absolute for mol. Segmented line can only be connected to one value -.-
                        container.HumidityAbsoluteAlertBelowThird[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                            record.Temperature, record.TemperatureUnit, record.HumAlarmMin));
                        container.HumidityAbsoluteAlertAboveThird[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                            record.Temperature, record.TemperatureUnit, record.HumAlarmMax));

                        // As in the other passes, the external temperature replaces the internal
                        // one for this record's absolute-humidity alert conversion.
                        if (record.TemperatureExternal != null)
                        {
                            externalTemperature.Add(new SeriesPoint(x, record.TemperatureExternal.Value));
                            // Alarms are always based on external temperature <-> hum. conversion.
                            container.HumidityAbsoluteAlertBelowThird[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                                record.TemperatureExternal.Value, record.TemperatureUnit, record.HumAlarmMin));
                            container.HumidityAbsoluteAlertAboveThird[i] = new SeriesPoint(x, PhysicsUtilities.CalculateAbsHumidity(
                                record.TemperatureExternal.Value, record.TemperatureUnit, record.HumAlarmMax));
                        }
                        if (record.HumidityExternal != null)
                            externalHumidityRel.Add(new SeriesPoint(x, record.HumidityExternal.Value));
                        if (record.HumidityExternalAbs != null)
                            externalHumidityAbs.Add(new SeriesPoint(x, record.HumidityExternalAbs.Value));
                        if (record.DewPointExternal != null)
                            externalDewPoint.Add(new SeriesPoint(x, record.DewPointExternal.Value));
                    }

                    // Unassigned Third external properties remain null when no record supplied the
                    // value.
                    if (externalTemperature.Count > 0)
                        container.TemperatureExternalThird = externalTemperature.ToArray();
                    if (externalHumidityRel.Count > 0)
                        container.HumidityRelativeExternalThird = externalHumidityRel.ToArray();
                    if (externalHumidityAbs.Count > 0)
                        container.HumidityAbsoluteExternalThird = externalHumidityAbs.ToArray();
                    if (externalDewPoint.Count > 0)
                        container.DewPointExternalThird = externalDewPoint.ToArray();
                }
                #endregion

                // Runs whether or not any device list had records. With an empty imported list it
                // does nothing, and the imported arrays stay empty.
                for (int i = 0; i < externalRecords.Count; i++)
                {
                    DataRecord record = externalRecords[i];
                    // Uses the same origin as the device records, so imported and device points
                    // share one time axis.
                    double x = (record.Timestamp - AnalyzeView.Origin).TotalSeconds;

                    // Imported records contribute only measured values: no alarm thresholds, no
                    // external values and no dew point.
                    container.TemperatureImported[i] = new SeriesPoint(x, record.Temperature);
                    container.HumidityRelativeImported[i] = new SeriesPoint(x, record.Humidity);
                    container.HumidityAbsoluteImported[i] = new SeriesPoint(x, record.HumidityAbs);
                }
                // All arrays are fully written at this point. The only holes are the external
                // properties that were never assigned.
                return container;
            }
        }
    }
}
