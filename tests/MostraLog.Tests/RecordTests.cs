/*
 * Tests MostraLogDataRecord.Parse on logger lines in Celsius and Fahrenheit, the lines it rejects,
 * and PhysicsUtilities' absolute humidity and dew point at fixed points.
 */
using System;
using Cyviria.MostraLog.Model;
using Xunit;

namespace MostraLog.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// {0} and {1} fill the external humidity and external temperature columns; "---" there
        /// means no external reading.
        /// </summary>
        const string Line = "11.03.2024\t08:00:00\tC\t46,7\t22,4C\t10,4C\t9,2\t0\t0\t{0}\t{1}\t8,8C\t8,3\t0\t0\t25,0C\t5,0C\t80,0\t20,0";

        [Fact]
        public void ParseReadsLoggerLine()
        {
            // "---" in both external columns leaves all three external values null.
            var r = MostraLogDataRecord.Parse(string.Format(Line, "---", "---"), TemperatureUnit.Celsius);
            Assert.Equal(new DateTime(2024, 3, 11, 8, 0, 0), r.TimestampUtc);
            Assert.Equal(TemperatureUnit.Celsius, r.TemperatureUnit);
            Assert.Equal(22.4, r.Temperature, 9);
            Assert.Equal(46.7, r.Humidity, 9);
            Assert.Null(r.TemperatureExternal);
            Assert.Null(r.HumidityExternal);
            Assert.Null(r.HumidityExternalAbs);
            // The alarm columns come in above, below order for temperature, then for humidity:
            // 25,0C above gives TempAlarmMax 25 and 5,0C below gives TempAlarmMin 5.
            Assert.Equal(5, r.TempAlarmMin, 9);
            Assert.Equal(25, r.TempAlarmMax, 9);
            Assert.Equal(20, r.HumAlarmMin, 9);
            Assert.Equal(80, r.HumAlarmMax, 9);

            // Asking for Fahrenheit converts the C-marked values: 22.4 becomes 72.32, 19.6 becomes
            // 67.28, and alarms 5 and 25 become 41 and 77; humidity stays as written.
            r = MostraLogDataRecord.Parse(string.Format(Line, "49,6", "19,6C"), TemperatureUnit.Fahrenheit);
            Assert.Equal(TemperatureUnit.Fahrenheit, r.TemperatureUnit);
            Assert.Equal(72.32, r.Temperature, 9);
            Assert.Equal(67.28, r.TemperatureExternal.Value, 9);
            Assert.Equal(49.6, r.HumidityExternal.Value, 9);
            Assert.Equal(41, r.TempAlarmMin, 9);
            Assert.Equal(77, r.TempAlarmMax, 9);
            Assert.Equal(20, r.HumAlarmMin, 9);
        }

        [Theory]
        [InlineData("11.03.2024\t08:00:00\tC\t46,7\t22,4C\t10,4C\t9,2\t0\t0\t---\t---\t---\t---\t0\t0\t25,0C\t5,0C\t80,0\t20,0\t0")]
        [InlineData("11.03.2024\t08:00:00\tC\t---\t22,4C\t10,4C\t9,2\t0\t0\t---\t---\t---\t---\t0\t0\t25,0C\t5,0C\t80,0\t20,0")]
        [InlineData("Date\tTime\tUnit\tRH int\tT int\tDP int\tAH int\tT alarm\tRH alarm\tRH ext\tT ext\tDP ext\tAH ext\tT ext alarm\tRH ext alarm\tT alarm above\tT alarm below\tRH alarm above\tRH alarm below")]
        public void ParseRejectsLineThatDoesNotFit(string line)
        {
            Assert.Null(MostraLogDataRecord.Parse(line, TemperatureUnit.Celsius));
        }

        [Fact]
        public void AbsoluteHumidityAndDewPointAtKnownPoints()
        {
            // 20 °C at 50 % gives 8.64 and a dew point of 9.27.
            PhysicsUtilities.CalculateAbsHumidityAndDewPoint(20, TemperatureUnit.Celsius, 50, out var abs, out var dew);
            Assert.Equal(8.64, abs, 2);
            Assert.Equal(9.27, dew, 2);
            PhysicsUtilities.CalculateAbsHumidityAndDewPoint(-10, TemperatureUnit.Celsius, 80, out abs, out dew);
            Assert.Equal(1.88, abs, 2);
            Assert.Equal(-12.8, dew, 1);
            // 68 °F is the same air as 20 °C, so the absolute humidity is again 8.64 and the dew
            // point comes out in Fahrenheit as 48.7, that is 9.27 × 1.8 + 32.
            PhysicsUtilities.CalculateAbsHumidityAndDewPoint(68, TemperatureUnit.Fahrenheit, 50, out abs, out dew);
            Assert.Equal(8.64, abs, 2);
            Assert.Equal(48.7, dew, 1);
            Assert.Equal(1.88, PhysicsUtilities.CalculateAbsHumidity(14, TemperatureUnit.Fahrenheit, 80), 2);
        }
    }
}
