using ProtoBuf;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Cyviria.MostraLog.Model
{
	/// <summary>
	/// An abstract base class for all types of measurement records.
	/// </summary>
	[ProtoContract(SkipConstructor = true)]
	[ProtoInclude(100, typeof(MostraLogDataRecord))]
	[ProtoInclude(101, typeof(ExternalDataRecord))]
	internal abstract class DataRecord
	{
		/// <summary>
		/// Equality comparer based on timestamp.
		/// </summary>
		public static readonly TimestampEqualityComparer TimestampEqualityCompare = new TimestampEqualityComparer();

		/// <summary>
		/// Compares timestamps between two sets.
		/// </summary>
		public class TimestampEqualityComparer : IEqualityComparer<DataRecord>
		{
			/// <summary>
			/// Equality uses only the UTC timestamp; two records of different data sets at the same
			/// instant compare equal.
			/// </summary>
			public bool Equals(DataRecord x, DataRecord y)
			{
				return x.TimestampUtc == y.TimestampUtc;
			}

			public int GetHashCode(DataRecord obj)
			{
				// The hash combines local and UTC time; Timestamp derives from TimestampUtc, so
				// equal records still hash equally.
				return obj.Timestamp.GetHashCode() ^ obj.TimestampUtc.GetHashCode();
			}
		}

		private double humidityAbs;
		private double dewPoint;
		private double? humidityExternalAbs;

		/// <summary>
		/// The timestamp is stored as given; ToLocalTime in Initialize treats an unspecified kind
		/// as UTC, so callers should pass UTC.
		/// </summary>
		protected DataRecord(DateTime timestamp)
		{
			// this is for internal storage only
			TimestampUtc = timestamp;
			// Date holds the full UTC value, not a date-only value.
			Date = TimestampUtc;

			Initialize();
		}

		/// <summary>
		/// Name of the parent data set.
		/// </summary>
		[ProtoMember(1, AsReference = true, IsRequired = true)]
		public string DataSet { get; set; }

		/// <summary>
		/// Record timestamp in local time zone.
		/// </summary>
		public DateTime Timestamp { get; private set; }

		/// <summary>
		/// Record date, set from the UTC timestamp.
		/// </summary>
		[ProtoMember(2, IsRequired = true)]
		public DateTime Date { get; private set; }

		/// <summary>
		/// Record timestamp in UTC, including seconds.
		/// </summary>
		[ProtoMember(3, IsRequired = true)]
		public DateTime TimestampUtc { get; private set; }

		/// <summary>
		/// Measurement unit used for recording the values. Equal for all measurements of one record.
		/// </summary>
		[ProtoMember(4, IsRequired = true)]
		public TemperatureUnit TemperatureUnit { get; private set; }

		/// <summary>
		/// Temperature inside the WebStor.
		/// </summary>
		[ProtoMember(5, IsRequired = true)]
		public double Temperature { get; private set; }

		/// <summary>
		/// Temperature outside the WebStor. Can be null.
		/// </summary>
		[ProtoMember(6), DefaultValue(null)]
		public double? TemperatureExternal { get; private set; }

		/// <summary>
		/// Relative humidity inside the WebStor.
		/// </summary>
		[ProtoMember(7, IsRequired = true)]
		public double Humidity { get; private set; }

		/// <summary>
		/// Absolute humidity of air inside the WebStor.
		/// </summary>
		[ProtoMember(8, IsRequired = true)]
		public double HumidityAbs { get { return humidityAbs; } private set { humidityAbs = value; } }

		/// <summary>
		/// Relative humidity outside the WebStor. Can be null.
		/// </summary>
		[ProtoMember(9), DefaultValue(null)]
		public double? HumidityExternal { get; private set; }

		/// <summary>
		/// Absolute humidity outside the WebStor. Can be null.
		/// </summary>
		[ProtoMember(10), DefaultValue(null)]
		public double? HumidityExternalAbs { get { return humidityExternalAbs; } private set { humidityExternalAbs = value; } }

		/// <summary>
		/// Dewpoint inside the WebStor.
		/// </summary>
		[ProtoMember(11, IsRequired = true)]
		public double DewPoint { get { return dewPoint; } private set { dewPoint = value; } }

		/// <summary>
		/// Dewpoint outside the WebStor. Can be null.
		/// </summary>
		[ProtoMember(12), DefaultValue(null)]
		public double? DewPointExternal { get; private set; }

		/// <summary>
		/// Minimum temperature alarm setting valid at the time this record was stored.
		/// </summary>
		[ProtoMember(13), DefaultValue(null)]
		public double TempAlarmMin { get; private set; }

		/// <summary>
		/// Maximum temperature alarm setting valid at the time this record was stored.
		/// </summary>
		[ProtoMember(14), DefaultValue(null)]
		public double TempAlarmMax { get; private set; }

		/// <summary>
		/// Minimum humidity alarm setting valid at the time this record was stored.
		/// </summary>
		[ProtoMember(15), DefaultValue(null)]
		public double HumAlarmMin { get; private set; }

		/// <summary>
		/// Maximum humidity alarm setting valid at the time this record was stored.
		/// </summary>
		[ProtoMember(16), DefaultValue(null)]
		public double HumAlarmMax { get; private set; }

		/// <summary>
		/// Converts the data type to different temperature units.
		/// </summary>
		/// <param name="newUnit">New temperature unit to convert to.</param>
		public void ConvertToUnits(TemperatureUnit newUnit)
		{
			// Every temperature-valued field is converted from the current unit before
			// TemperatureUnit changes; reordering would convert with the wrong source unit.
			Temperature = PhysicsUtilities.ConvertTemperature(Temperature, TemperatureUnit, newUnit);
			DewPoint = PhysicsUtilities.ConvertTemperature(DewPoint, TemperatureUnit, newUnit);

			// Alarm limits are temperatures too and follow the record unit; humidity limits stay
			// unchanged.
			TempAlarmMax = PhysicsUtilities.ConvertTemperature(TempAlarmMax, TemperatureUnit, newUnit);
			TempAlarmMin = PhysicsUtilities.ConvertTemperature(TempAlarmMin, TemperatureUnit, newUnit);
			if (TemperatureExternal != null)
				TemperatureExternal = PhysicsUtilities.ConvertTemperature(TemperatureExternal.Value, TemperatureUnit, newUnit);
			if (DewPointExternal != null)
				DewPointExternal = PhysicsUtilities.ConvertTemperature(DewPointExternal.Value, TemperatureUnit, newUnit);

			// Set last so each conversion above used the old unit as its source; the dew point was
			// already converted rather than recomputed.
			TemperatureUnit = newUnit;
		}

		/// <summary>
		/// Sets the internal measurement values while recalculating all meta values relative to them.
		/// </summary>
		/// <param name="temperature">Measurement temperature value.</param>
		/// <param name="units">Temperature unit for measurements.</param>
		/// <param name="humidityRel">Relative humidity value.</param>
		protected void SetInternalValues(double temperature, TemperatureUnit units, double humidityRel)
		{
			Temperature = temperature;
			TemperatureUnit = units;
			Humidity = humidityRel;

			// Writes straight to the backing fields so the derived values always match the stored
			// temperature, unit and humidity.
			PhysicsUtilities.CalculateAbsHumidityAndDewPoint(temperature, TemperatureUnit, humidityRel, out humidityAbs, out dewPoint);
		}

		/// <summary>
		/// Sets the external measurement values while recalculating all meta values relative to them.
		/// </summary>
		/// <param name="temperature">Measurement temperature value.</param>
		/// <param name="humidityRel">Relative humidity value.</param>
		protected void SetExternalValues(double? temperature, double? humidityRel)
		{
			TemperatureExternal = temperature;
			HumidityExternal = humidityRel;

			// The external derived values are computed only when both inputs exist; otherwise they
			// keep previous values.
			if (temperature != null && humidityRel != null)
			{
				// Uses the record's TemperatureUnit, so SetInternalValues must be called first to
				// set it.
				PhysicsUtilities.CalculateAbsHumidityAndDewPoint(temperature.Value, TemperatureUnit, humidityRel.Value, out double humAbsExternal, out double dewPointExternal);
				HumidityExternalAbs = humAbsExternal;
				DewPointExternal = dewPointExternal;
			}
		}

		/// <summary>
		/// Sets the alarms values valid for this data record.
		/// </summary>
		/// <param name="tempAlarmMin">Minimum temperature alarm setting.</param>
		/// <param name="tempAlarmMax">Maximum temperature alarm setting.</param>
		/// <param name="humAlarmMin">Minimum humidity alarm setting.</param>
		/// <param name="humAlarmMax">Maximum humidity alarm setting.</param>
		protected void SetAlarmValues(double tempAlarmMin, double tempAlarmMax, double humAlarmMin, double humAlarmMax)
		{
			TempAlarmMin = tempAlarmMin;
			TempAlarmMax = tempAlarmMax;
			HumAlarmMin = humAlarmMin;
			HumAlarmMax = humAlarmMax;
		}

		/// <summary>
		/// Perform initialization after full object deserialization has occurred.
		/// </summary>
		[ProtoAfterDeserialization]
		private void Initialize()
		{
			// internal timestamps are in UTC only for serialization, but we always want local time
			// once deserialized, so convert it.
			Timestamp = TimestampUtc.ToLocalTime();
		}
	}
}
