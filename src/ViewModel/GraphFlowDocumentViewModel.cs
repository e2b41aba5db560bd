using Prism.Mvvm;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyviria.MostraLog.ViewModel
{
	/// <summary>
	/// The view model class for a page of the MostraLog Print Preview.
	/// </summary>
	/// <seealso cref="Prism.Mvvm.BindableBase" />
	internal sealed class GraphFlowDocumentViewModel : BindableBase
	{
		#region Inner Classes

		/// <summary>
		/// An item for the "graph legend".
		/// </summary>
		/// <seealso cref="Prism.Mvvm.BindableBase" />
		internal sealed class LegendItem : BindableBase
		{
			#region Constructor

			/// <summary>
			/// The color is wrapped in a brush so the view can bind it directly.
			/// </summary>
			public LegendItem(string name, Color color, string min, string max)
			{
				Name = name;
				Color = new SolidColorBrush(color);
				Min = min;
				Max = max;
			}

			#endregion

			#region Properties

			/// <summary>
			/// Gets the color intended to use as a marker for a channel on a graph
			/// </summary>
			public SolidColorBrush Color
			{
				get;
				private set;
			}

			/// <summary>
			/// Gets the name of the legend item.
			/// </summary>
			public string Name
			{
				get;
				private set;
			}

			/// <summary>
			/// Gets the lower limit of the value range according to the current configuration
			/// </summary>
			public string Min
			{
				get;
				private set;
			}

			/// <summary>
			/// Gets the upper limit of the value range according to the current configuration
			/// </summary>
			public string Max
			{
				get;
				private set;
			}

			#endregion
		}

		#endregion


		#region Constructor

		/// <summary>
		/// Holds one print page: device name, legend rows and a graph image that is set later.
		/// </summary>
		public GraphFlowDocumentViewModel(string name)
		{
			Name = name;
			LegendItems = new List<LegendItem>();
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the name of the measuring device
		/// </summary>
		public string Name
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the legend items in use as a collection
		/// </summary>
		public List<LegendItem> LegendItems
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets or sets the image of the graph
		/// </summary>
		public BitmapSource Image
		{
			get;
			set;
		}

		#endregion
	}
}
