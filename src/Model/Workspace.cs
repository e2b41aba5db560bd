using log4net;
using ProtoBuf;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cyviria.MostraLog.Model
{
	/// <summary>
	/// A workspace of one or more MostraLog data sets.
	/// </summary>
	[ProtoContract(SkipConstructor = true)]
	internal sealed class Workspace
	{
		#region Constants

		/// <summary>
		/// Bumping either version makes older builds refuse the new file, since Load rejects any
		/// header whose major number, or minor number under the same major, is above its own.
		/// </summary>
		private static readonly byte MajorFileVersion = 2;
		private static readonly byte MinorFileVersion = 0;

		/// <summary>
		/// The MostraLog workspace file extension.
		/// </summary>
		public const string FileExtension = ".mlw";

		/// <summary>
		/// The MostraLog workspace file extension filter for file requesters.
		/// </summary>
		public const string FileExtensionFilter = "|*" + FileExtension;

		#endregion

		#region File Types

		/// <summary>
		/// The data file header containing file format version information.
		/// </summary>
		[ProtoContract(SkipConstructor = true)]
		private class FileHeader
		{
			/// <summary>
			/// With SkipConstructor this body never runs while deserializing, so a read header
			/// carries only the values found in the file.
			/// </summary>
			public FileHeader()
			{
				// This text is written into every file but Load never compares it, so a foreign
				// file with a readable header is not rejected here.
				FileId = "MostraLog Workspace File";
				MajorVersion = MajorFileVersion;
				MinorVersion = MinorFileVersion;
			}

			/// <summary>
			/// Field numbers are part of the file format; renumbering breaks reading of existing
			/// workspace files.
			/// </summary>
			[ProtoMember(1)]
			public string FileId { get; set; }

			[ProtoMember(2)]
			public byte MajorVersion { get; set; }

			[ProtoMember(3)]
			public byte MinorVersion { get; set; }
		}

		#endregion

		#region Member Variables

		/// <summary>
		/// Field numbers 1 and 2 are stored in every file and must keep their meaning for older
		/// workspaces to load.
		/// </summary>
		[ProtoMember(1)]
		private ObservableCollection<DataSet> dataSets;

		[ProtoMember(2)]
		private WorkspaceSettings settings;

		#endregion

		#region Constructor

		/// <summary>
		/// Initialize runs first so the collection and settings exist and are hooked before the
		/// unit is set; the unit change itself marks the new workspace dirty through the settings
		/// handler.
		/// </summary>
		public Workspace(TemperatureUnit temperatureUnit)
		{
			Initialize();
			settings.TemperatureUnit = temperatureUnit;
		}

		#endregion

		#region Events

		public event PropertyChangedEventHandler OnSettingsChanged;

		#endregion

		#region Properties

		/// <summary>
		/// The source file name. Null if workspace was not loaded from a file.
		/// </summary>
		public string SourceFile { get; private set; }

		/// <summary>
		/// The collection of associated data sets.
		/// </summary>
		public IReadOnlyCollection<DataSet> DataSets { get { return dataSets; } }

		/// <summary>
		/// Determines whether this workspace has unsaved modifications.
		/// </summary>
		public bool IsDirty { get; set; }

		/// <summary>
		/// Gets or sets settings to be stored with the workspace.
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

		#endregion

		#region Public Methods

		/// <summary>
		/// Asynchronously loads a single workspace from a file.
		/// </summary>
		/// <param name="fileName">Path to the file where to the workspace is stored.</param>
		/// <param name="temperatureUnit">Temperature unit to convert the dataset to, if different from the stored
		/// workspace settings.</param>
		/// <returns>The workspace instance or null if failed.</returns>
		public static async Task<Workspace> LoadFromFileAsync(string fileName, TemperatureUnit temperatureUnit)
		{
			// ConfigureAwait(false) means the caller may resume off the UI thread, so UI-bound
			// state must be marshalled back by the caller.
			var workspace = await Task.Run(() => Load(fileName, temperatureUnit)).ConfigureAwait(false);

			return workspace;
		}

		/// <summary>
		/// Asynchronously saves this workspace instance to a file.
		/// </summary>
		/// <param name="fileName">Path to the file where to store the workspace instance</param>
		/// <returns>True if successful, false otherwise.</returns>
		public async Task<bool> SaveAsync(string fileName)
		{
			var result = await Task.Run(() => Save(fileName)).ConfigureAwait(false);

			return result;
		}

		/// <summary>
		/// Loads one or more data files into the workspace. The data sets are converted to the temperature unit
		/// of the workspace settings, if different.
		/// </summary>
		/// <param name="files">Files names to load.</param>
		public async Task<bool> LoadDataFilesAsync(IEnumerable<string> files)
		{
			// The count taken before loading lets the method report whether at least one file was
			// added; files that fail to load are skipped silently.
			var prevCount = dataSets.Count;

			foreach (var file in files)
			{
				// Each file is read on a worker thread, but the collection is changed from
				// whatever thread the await resumes on.
				var dataSet = await Task.Run(() => MostraLogDataSet.LoadFromFile(file, settings.TemperatureUnit)).ConfigureAwait(false);
				if (dataSet != null)
				{
					// for backwards compatibility
					if (dataSet.Settings == null)
						dataSet.Settings = new WorkspaceSettings();

					dataSets.Add(dataSet);
				}
			}

			// Returns false when the list is empty or no file loaded.
			return prevCount < dataSets.Count;
		}

		/// <summary>
		/// Adds a data set. The ownership of the dataset is transfered to this workspace to which it is added.
		/// </summary>
		/// <param name="dataSet">Data set to add.</param>
		/// <returns>True if added, false otherwise.</returns>
		public bool AddDataSet(DataSet dataSet)
		{
			// Null and an instance already present are both refused, so a data set appears at most
			// once; equality is by reference unless DataSet overrides it.
			if (dataSet == null || dataSets.Contains(dataSet))
				return false;
	
			dataSets.Add(dataSet);

			return true;
		}

		/// <summary>
		/// Removes a data set. Ownership of the data set is no longer kept by this workspace.
		/// </summary>
		/// <param name="dataSet">Data set to remove.</param>
		/// <returns>True if removed sucessfully, false otherwise.</returns>
		public bool RemoveDataSet(DataSet dataSet)
		{
			if (dataSet == null || !dataSets.Contains(dataSet))
				return false;

			dataSets.Remove(dataSet);
			
			return true;
		}

		/// <summary>
		/// Removes a data set. Ownership of the data set is no longer kept by this workspace.
		/// </summary>
		/// <param name="filename">Source file of the data set to remove.</param>
		/// <returns>True if removed sucessfully, false otherwise.</returns>
		public bool RemoveDataSet(string filename)
		{
			// Only the first data set with a matching source file is removed if several share it.
			var dataset = dataSets.FirstOrDefault(x => x.SourceFile == filename);

			return dataset != null && RemoveDataSet(dataset);
		}

		/// <summary>
		/// Converts the entire chain of data to the specified temperature unit.
		/// </summary>
		/// <param name="newUnit">The units to convert the data to.</param>
		public void ConvertToUnits(TemperatureUnit newUnit)
		{
			// update each data set
			foreach (var dataset in dataSets)
				dataset.ConvertToUnits(newUnit);
			
			// save new settings
			settings.TemperatureUnit = newUnit;
		}

		#endregion

		#region Misc Methods

		/// <summary>
		/// Loads a workspace from file.
		/// </summary>
		/// <param name="fileName">File name from which to load the workspace.</param>
		/// <param name="temperatureUnit">Temperature unit to convert the dataset to, if different from the stored
		/// workspace settings.</param>
		/// <returns>The workspace instance or null if failed.</returns>
		private static Workspace Load(string fileName, TemperatureUnit temperatureUnit)
		{
			// Any exception, such as a missing file or corrupt data, is swallowed and reported as
			// a null result.
			try
			{
				Workspace instance;
				using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					// The header is read as its own length-prefixed message so the version can be
					// checked before the body is parsed.
					var header = Serializer.DeserializeWithLengthPrefix<FileHeader>(file, PrefixStyle.Base128);
					if (header == null)
						return null;

					// newer file versions are not supported
					if (header.MajorVersion > MajorFileVersion || (header.MajorVersion == MajorFileVersion && header.MinorVersion > MinorFileVersion))
						return null;

					// The body is a second length-prefixed message directly after the header, in
					// the order Save writes them.
					instance = Serializer.DeserializeWithLengthPrefix<Workspace>(file, PrefixStyle.Base128);
					if (instance != null)
					{
						instance.SourceFile = fileName;
						// Cleared after deserialization because Initialize hooks change events
						// that may have set it.
						instance.IsDirty = false;

						// Conversion runs before the legacy settings fix-up; both modify the
						// loaded instance, and ConvertToUnits marks it dirty again when the units
						// differ.
						if (temperatureUnit != instance.settings.TemperatureUnit)
							instance.ConvertToUnits(temperatureUnit);

						// for backwards compatibility
						foreach (var dataset in instance.dataSets)
						{
							if (dataset.Settings == null)
								dataset.Settings = new WorkspaceSettings();
						}
					}
				}

				return instance;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Any add or remove in the data set list marks the workspace unsaved.
		/// </summary>
		private void Datasets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			IsDirty = true;
		}

		/// <summary>
		/// The original sender is forwarded, so listeners see the settings object rather than the
		/// workspace.
		/// </summary>
		private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			IsDirty = true;

			OnSettingsChanged?.Invoke(sender, e);
		}

		/// <summary>
		/// Saves this workspace instance to a file.
		/// </summary>
		/// <param name="fileName">File name to save the workspace to.</param>
		/// <returns>True if successful, false otherwise.</returns>
		private bool Save(string fileName)
		{
			try
			{
				// FileMode.Create truncates an existing file; if serialization fails part way, the
				// old contents are already lost.
				using (var file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
				{
					// The header must be written first; Load reads it before the workspace body.
					Serializer.SerializeWithLengthPrefix(file, new FileHeader(), PrefixStyle.Base128);
					Serializer.SerializeWithLengthPrefix(file, this, PrefixStyle.Base128);

					// SourceFile and IsDirty change only after both messages were written without
					// exception.
					SourceFile = fileName;
					IsDirty = false;
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion

		#region Serialization Methods

		/// <summary>
		/// Perform initialization after full object deserialization has occurred.
		/// </summary>
		[ProtoAfterDeserialization]
		private void Initialize()
		{
			// Runs both from the constructor and after deserialization; an empty list in the file
			// can come back as null, hence the fallback.
			if (dataSets == null)
				dataSets = new ObservableCollection<DataSet>();

			// Handlers are attached here, so replacing the collection elsewhere would stop dirty
			// tracking; the Settings setter moves the settings handler to a new settings object.
			dataSets.CollectionChanged += Datasets_CollectionChanged;

			if (settings == null)
				settings = new WorkspaceSettings();

			settings.PropertyChanged += Settings_PropertyChanged;
		}

		#endregion
	}
}
