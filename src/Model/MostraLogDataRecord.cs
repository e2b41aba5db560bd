/*
 * Parses one tab-separated reading line from the device's text file into a record with internal
 * readings, optional external readings and alarm limits. Parse checks the field count, then reads
 * the timestamp, the temperature unit and the values. It converts every temperature to the
 * requested unit before filling the record. Any value it cannot read makes the whole line come
 * back as null rather than as an exception.
 */
using ProtoBuf;
using System;
using System.Globalization;

namespace Cyviria.MostraLog.Model
{
    [ProtoContract(SkipConstructor = true)]
    internal sealed class MostraLogDataRecord : DataRecord
    {
        private static readonly Char[] FieldSeparators = { '\t' };
        private static readonly String EmptyValuePlaceholder = "---";

        /// <summary>
        /// The positions below are zero-based indexes into the 19 fields; each alarm pair holds the
        /// above limit at the listed index and the below limit right after it.
        /// </summary>
        private static readonly Int32 DataFieldsCount = 19;
        private static readonly Int32 DateField = 0;
        private static readonly Int32 TimeField = 1;
        private static readonly Int32 TempUnitField = 2;
        private static readonly Int32 HumIntField = 3;
        private static readonly Int32 TempIntField = 4;
        private static readonly Int32 HumExtField = 9;
        private static readonly Int32 TempExtField = 10;
        private static readonly Int32 TempAlarmField = 15;
        private static readonly Int32 HumAlarmField = 17;

        private MostraLogDataRecord(DateTime timestamp)
            : base(timestamp)
        {
        }

        public static MostraLogDataRecord Parse(String input, TemperatureUnit temperatureUnit)
        {
            try
            {
                // RemoveEmptyEntries merges repeated tabs, so empty columns do not count toward
                // the 19 fields.
                var fields = input.Split(FieldSeparators, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != DataFieldsCount)
                    return null;

                var timestamp = DateTime.ParseExact(fields[DateField] + " " + fields[TimeField], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                var record = new MostraLogDataRecord(timestamp);
                var tempUnits = ParseUnits(fields[TempUnitField]);
                // Internal readings and all alarm limits are required: a "---" value yields null,
                // .Value on it throws into the catch, and the line is dropped. External readings
                // may stay null.
                var hum_int = record.ParseValue(fields[HumIntField]).Value;
                var temp_int = record.ParseValue(fields[TempIntField]).Value;
                var hum_ext = record.ParseValue(fields[HumExtField]);
                var temp_ext = record.ParseValue(fields[TempExtField]);
                var alarm_temp_above = record.ParseValue(fields[TempAlarmField]).Value;
                var alarm_temp_below = record.ParseValue(fields[TempAlarmField + 1]).Value;
                var alarm_hum_above = record.ParseValue(fields[HumAlarmField]).Value;
                var alarm_hum_below = record.ParseValue(fields[HumAlarmField + 1]).Value;
                // Only temperatures are converted; humidity keeps its value whatever the unit.
                if (temperatureUnit != tempUnits)
                {
                    temp_int = PhysicsUtilities.ConvertTemperature(temp_int, tempUnits, temperatureUnit);
                    alarm_temp_above = PhysicsUtilities.ConvertTemperature(alarm_temp_above, tempUnits, temperatureUnit);
                    alarm_temp_below = PhysicsUtilities.ConvertTemperature(alarm_temp_below, tempUnits, temperatureUnit);
                    if (temp_ext != null)
                        temp_ext = PhysicsUtilities.ConvertTemperature(temp_ext.Value, tempUnits, temperatureUnit);
                }
                record.SetInternalValues(temp_int, temperatureUnit, hum_int);
                record.SetExternalValues(temp_ext, hum_ext);
                record.SetAlarmValues(alarm_temp_below, alarm_temp_above, alarm_hum_below, alarm_hum_above);
                return record;
            }
            catch
            {
                return null;    // Unexpected input
            }
        }

        private static TemperatureUnit ParseUnits(String input)
        {
            // Only the last character counts, so "°C" and "C" both mean Celsius.
            if (input.EndsWith("C"))
                return TemperatureUnit.Celsius;

            if (input.EndsWith("F"))
                return TemperatureUnit.Fahrenheit;

            throw new InvalidOperationException("Unexpected temperature unit encountered");
        }

        /// <summary>
        /// Strips all spaces, maps the placeholder to null and drops one trailing unit letter, then
        /// parses with a fixed culture: "12 C" becomes "12C", then "12", giving 12.
        /// </summary>
        private Double? ParseValue(String input)
        {
            var v = input.Replace(" ", String.Empty);
            if (v.StartsWith(EmptyValuePlaceholder))
                return null;

            if (v.EndsWith("C") || v.EndsWith("F"))
                v = v.Remove(v.Length - 1);

            return Double.Parse(v, CultureInfo.GetCultureInfo(3079));
        }
    }
}
