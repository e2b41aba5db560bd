/*
 * Holds one data file path for a checkable list, with a display name derived from it. Rename moves
 * the view model to a new path and recomputes the name, and the nested comparer lets file sets be
 * matched by path alone. The container view model watches IsChecked and sets IsSelectable to
 * control which files may be checked.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using System.IO;

namespace Cyviria.MostraLog.ViewModel
{
	/// <summary>
	/// View model class for a device data file.
	/// </summary>
	internal sealed class DataFileViewModel : BindableBase
	{
		#region Inner Classes

		/// <summary>
		/// An equality comparer that only checks the full file path.
		/// </summary>
		public sealed class FullPathEqualityComparer : IEqualityComparer<DataFileViewModel>
		{
			#region IEqualityComparer<DataFileViewModel> Implementation

			public bool Equals(DataFileViewModel x, DataFileViewModel y)
			{
				// Two view models count as equal when their full paths match exactly, compared
				// case-sensitively, whatever their check or selectable state.
				return x.FullPath == y.FullPath;
			}

			public int GetHashCode(DataFileViewModel obj)
			{
				// Name comes from FullPath, so equal paths always give equal hash codes, as Equals
				// needs.
				return obj.FullPath.GetHashCode() ^ obj.Name.GetHashCode();
			}

			#endregion
		}

		#endregion

		#region Static Fields

		/// <summary>
		/// A singleton instance for a <see cref="FullPathEqualityComparer"/>.
		/// </summary>
		public static readonly FullPathEqualityComparer FullPathEqualityCompare = new FullPathEqualityComparer();

		#endregion

		#region Private Fields

		private bool isChecked;

		/// <summary>
		/// Starts as true, so a new file can be checked until something clears this flag.
		/// </summary>
		private bool isSelectable = true;

		#endregion

		#region Constructor

		public DataFileViewModel(string path)
		{
			FullPath = path;
			Name = Path.GetFileNameWithoutExtension(path);
		}

		#endregion

		#region Public Properties

		public string Name
		{
			get;
			private set;
		}

		public string FullPath
		{
			get;
			private set;
		}

		public bool IsChecked
		{
			get { return isChecked; }
			set { SetProperty(ref isChecked, value); }
		}

		public bool IsSelectable
		{
			get { return isSelectable; }
			set { SetProperty(ref isSelectable, value); }
		}

		/// <summary>
		/// Name is recomputed from the new path; no change notification is raised for either
		/// property.
		/// </summary>
		public void Rename(string newPath)
		{
			FullPath = newPath;
			Name = Path.GetFileNameWithoutExtension(newPath);
		}

		#endregion
	}
}
