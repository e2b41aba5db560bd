/*
 * Builds a record from imported values, converting the temperature to the target unit only when
 * the source unit differs; humidity passes through unchanged.
 */
using ProtoBuf;
using System;

namespace Cyviria.MostraLog.Model
{
    /// <summary>
    /// SkipConstructor lets protobuf-net create instances without running the private constructor.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    internal sealed class ExternalDataRecord : DataRecord
    {
        private ExternalDataRecord(DateTime timestamp)
            : base(timestamp)
        {

        }

        public static ExternalDataRecord Create(DateTime timestamp, Double temperature, TemperatureUnit units, TemperatureUnit targetUnits, Double humidity)
        {
            var result = new ExternalDataRecord(timestamp);
            if (units != targetUnits)
                temperature = PhysicsUtilities.ConvertTemperature(temperature, units, targetUnits);
            result.SetInternalValues(temperature, targetUnits, humidity);
            return result;
        }
    }
}
