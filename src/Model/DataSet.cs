using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

namespace Cyviria.MostraLog.Model
{
	/// <summary>
	/// Abstract base class for all data sets.
	/// </summary>
	[ProtoContract(SkipConstructor = true)]
	[ProtoInclude(100, typeof(MostraLogDataSet))]
	[ProtoInclude(101, typeof(ExternalDataSet))]
	internal abstract class DataSet
	{
		/// <summary>
		/// Field numbers 1 to 4 and 6 belong to the stored format; number 5 is not used here.
		/// </summary>
		[ProtoMember(1)]
		private List<DataRecord> records;

		[ProtoMember(6)]
		private WorkspaceSettings settings;

		/// <summary>
		/// Name is the file name without extension; it becomes each added record's DataSet value.
		/// </summary>
		protected DataSet(string sourceFile, TemperatureUnit units)
		{
			SourceFile = sourceFile;
			// For example "C:\\logs\\Cellar.csv" gives the name "Cellar".
			Name = Path.GetFileNameWithoutExtension(sourceFile);
			TemperatureUnit = units;

			Initialize();
		}

		public event PropertyChangedEventHandler OnSettingsChanged;

		/// <summary>
		/// User visible friendly name for this data set.
		/// </summary>
		[ProtoMember(2)]
		public string Name { get; private set; }

		/// <summary>
		/// Absolute name and path to the data file.
		/// </summary>
		[ProtoMember(3)]
		public string SourceFile { get; private set; }

		/// <summary>
		/// Measurement unit used for recording the values. Equal for all measurements of one dataset.
		/// </summary>
		[ProtoMember(4)]
		public TemperatureUnit TemperatureUnit { get; set; }

		/// <summary>
		/// Gets or sets settings to be stored with data set.
		/// </summary>
		public WorkspaceSettings Settings
		{
			get { return settings; }
			set
			{
				if (settings != null)
					settings.PropertyChanged -= Settings_PropertyChanged;
				settings = value;
				if (settings != null)
					settings.PropertyChanged += Settings_PropertyChanged;
			}
		}

		/// <summary>
		/// Contains the data records inside this data set.
		/// </summary>
		public ReadOnlyCollection<DataRecord> Records { get; private set; }

		/// <summary>
		/// Converts the entire chain of data to the specified temperature unit.
		/// </summary>
		/// <param name="newUnit">The units to convert the data to.</param>
		public void ConvertToUnits(TemperatureUnit newUnit)
		{
			// Skipping empty sets leaves their TemperatureUnit unchanged, so an empty set can keep
			// the old unit after a workspace conversion.
			if (Records.Count == 0 || TemperatureUnit == newUnit)
				return;

			foreach (var record in Records)
				record.ConvertToUnits(newUnit);

			// Derived classes convert their own extra fields before the unit is updated, so they
			// still see the old unit.
			ConvertToUnitsEx(newUnit);

			TemperatureUnit = newUnit;
		}

		/// <summary>
		/// Virtual to conversion function for derived classes.
		/// </summary>
		/// <param name="newUnit">New temperature unit to convert to.</param>
		protected virtual void ConvertToUnitsEx(TemperatureUnit newUnit)
		{
			// default does nothing
		}

		/// <summary>
		/// Adds a data record to the end of the collection.
		/// </summary>
		/// <param name="record">Data record.</param>
		protected void AddRecord(DataRecord record)
		{
			if (record == null)
				throw new ArgumentNullException(nameof(record));

			records.Add(record);
			// Records store the parent's name, not a reference; renaming the set does not update
			// existing records.
			record.DataSet = Name;
		}

		private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnSettingsChanged?.Invoke(sender, e);
		}

		/// <summary>
		/// Perform initialization after full object deserialization has occurred.
		/// </summary>
		[ProtoAfterDeserialization]
		private void Initialize()
		{
			if (records == null)
				records = new List<DataRecord>();

			// The read-only view wraps the same list, so later AddRecord calls show through
			// Records.
			Records = new ReadOnlyCollection<DataRecord>(records);

			if (settings == null)
				settings = new WorkspaceSettings();

			// The Settings setter moves this handler to a replacing settings object.
			settings.PropertyChanged += Settings_PropertyChanged;
		}
	}
}
