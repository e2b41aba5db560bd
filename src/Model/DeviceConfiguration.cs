/*
 * Carries one set of logger settings as XML-serializable properties with defaults, and copies it
 * through Clone so that changing the copy leaves the original as it was.
 */
using System;
using System.Xml.Serialization;

namespace Cyviria.MostraLog.Model
{
    [Serializable]
    public sealed class DeviceConfiguration : ICloneable
    {
        /// <summary>
        /// Int32.MaxValue serves as the IrSampleInterval value that new configurations start with.
        /// </summary>
        public const Int32 IrOff = Int32.MaxValue;
        public const Int32 Off = -1;

        [XmlElement]
        public Int32 LcdContrast { get; set; }

        [XmlElement]
        public Int32 RecordingInterval { get; set; } = 5;

        [XmlElement]
        public Int32 IrSampleInterval { get; set; } = IrOff;

        [XmlElement]
        public Double TemperatureAlertAbove { get; set; } = 99.9;

        [XmlElement]
        public Double TemperatureAlertBelow { get; set; }

        [XmlElement]
        public TemperatureUnit TemperatureUnit { get; set; }

        [XmlElement]
        public Double HumidityAlertAbove { get; set; } = 99.9;

        [XmlElement]
        public Double HumidityAlertBelow { get; set; }

        [XmlElement]
        public Int32 AlertDelay { get; set; }

        [XmlElement]
        public Int32 AlertInsensitiveDelay { get; set; }

        /// <summary>
        /// The explicit interface member hands back the same typed copy as Clone.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }
        
        /// <summary>
        /// Copies all ten properties into a new object one by one, so a property added to the class
        /// must be added here too, or its clone keeps the default.
        /// </summary>
        public DeviceConfiguration Clone()
        {
            return new DeviceConfiguration
            {
                RecordingInterval = RecordingInterval,
                AlertDelay = AlertDelay,
                AlertInsensitiveDelay = AlertInsensitiveDelay,
                HumidityAlertAbove = HumidityAlertAbove,
                HumidityAlertBelow = HumidityAlertBelow,
                IrSampleInterval = IrSampleInterval,
                LcdContrast = LcdContrast,
                TemperatureAlertAbove = TemperatureAlertAbove,
                TemperatureAlertBelow = TemperatureAlertBelow,
                TemperatureUnit = TemperatureUnit
            };
        }
    }
}
