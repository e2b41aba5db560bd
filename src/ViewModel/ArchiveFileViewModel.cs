/*
 * Holds one archive file path for a checkable list, with a display name that has neither directory
 * nor extension; only the check state changes after construction and raises a change notification.
 */
using Prism.Mvvm;
using System.IO;

namespace Cyviria.MostraLog.ViewModel
{
	/// <summary>
	/// View model class for a Device archive file.
	/// </summary>
	internal sealed class ArchiveFileViewModel : BindableBase
	{
		#region Private Fields

		private bool isChecked;

		#endregion

		#region Constructor

		public ArchiveFileViewModel(string fileName)
		{
			FullFileName = fileName;
			// For example, a path ending in "log7.dat" gives the name "log7".
			FileName = Path.GetFileNameWithoutExtension(fileName);
		}

		#endregion

		#region Public Properties

		public bool IsChecked
		{
			get { return isChecked; }
			set { SetProperty(ref isChecked, value); }
		}

		public string FileName
		{
			get;
			private set;
		}

		public string FullFileName
		{
			get;
			private set;
		}

		#endregion
	}
}
