/*
 * Keeps a folder's check box in step with the check boxes of its files, in both directions.
 * Checking or unchecking the folder pushes that state down to the files, and checking a single
 * file recomputes the folder as checked, unchecked or mixed (null). The updateChildren flag is
 * shared by both directions, so that a change made by one direction does not trigger the other and
 * loop. Files must be added and removed one at a time; clearing the collection throws.
 */
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Cyviria.MostraLog.ViewModel
{
	/// <summary>
	/// View model class for a folder containing device data.
	/// </summary>
	internal sealed class DeviceFolderViewModel : BindableBase
	{
		#region Private Fields

		/// <summary>
		/// True while no synchronisation is running; it is set false during either direction of the
		/// update, so file notifications are ignored and a null folder state is allowed.
		/// </summary>
		private bool updateChildren = true;

		private bool? isChecked = false;

		private bool isSelectable = true;

		#endregion

		#region Constructor

		public DeviceFolderViewModel(string path)
		{
			Files = new ObservableCollection<DataFileViewModel>();
			Files.CollectionChanged += Files_CollectionChanged;
			this.FullPath = path;
			this.Name = Path.GetFileName(path);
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

		public bool? IsChecked
		{
			get { return isChecked; }
			set
			{
				// A null from outside, such as a three-state check box clicked past the mixed
				// state, becomes false. Only File_PropertyChanged, which clears updateChildren,
				// may store null.
				if ((!value.HasValue) && updateChildren)
				{
					value = false;
				}
				SetProperty(ref isChecked, value);
				if (value.HasValue)
				{
					// Also runs when the folder is recomputed from its files, which unchecks any
					// non-selectable file that was checked.
					UpdateChildren(value.Value);
				}
			}
		}

		public bool IsSelectable
		{
			get { return isSelectable; }
			set { SetProperty(ref isSelectable, value); }
		}

		public ObservableCollection<DataFileViewModel> Files
		{
			get;
			private set;
		}

		#endregion

		#region Private Methods

		private void Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
				case NotifyCollectionChangedAction.Remove:
				case NotifyCollectionChangedAction.Replace:
					// The handler is moved from removed files to added files, so only files still
					// in the collection report check changes.
					if (e.OldItems != null)
					{
						foreach (DataFileViewModel f in e.OldItems)
						{
							f.PropertyChanged -= File_PropertyChanged;
						}
					}
					if (e.NewItems != null)
					{
						foreach (DataFileViewModel f in e.NewItems)
						{
							f.PropertyChanged += File_PropertyChanged;
						}
					}
					break;

				case NotifyCollectionChangedAction.Move:
					break;

				case NotifyCollectionChangedAction.Reset:
					// A Reset gives no old items, so the handlers on the removed files could not
					// be detached.
					throw new NotSupportedException("Clearing the collection is not supported, remove the items manually instead.");
			}
		}

		private void UpdateChildren(bool state)
		{
			updateChildren = false;
			try
			{
				foreach (DataFileViewModel f in Files)
				{
					// Files that can't be selected are always left unchecked, whatever state the
					// folder pushes down.
					if (f.IsSelectable)
					{
						f.IsChecked = state;
					}
					else
					{
						f.IsChecked = false;
					}
				}
			}
			finally
			{
				updateChildren = true;
			}
		}

		private void File_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!updateChildren)
			{
				return;
			}

			if (e.PropertyName == "IsChecked")
			{
				updateChildren = false;
				try
				{
					// Example: with 3 files, 0 checked gives false, 3 give true and 1 or 2 give
					// null. Files.Count includes files that can't be selected.
					int checkedFilesCount = Files.Where(f => f.IsChecked).Count();
					if (checkedFilesCount == 0)
					{
						IsChecked = false;
					}
					else if (checkedFilesCount == Files.Count)
					{
						IsChecked = true;
					}
					else
					{
						IsChecked = null;
					}
				}
				finally
				{
					updateChildren = true;
				}
			}
		}

		#endregion
	}
}
