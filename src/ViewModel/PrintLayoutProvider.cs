/*
 * Builds a paginated print document for a chart. A FlowDocument template is taken from a
 * PrintLayoutContainer resource, sized to the page, and given a view model that holds a legend and
 * a JPEG snapshot of the chart. CreatePrintLayout runs the steps in order. CreateViewModel builds
 * the legend from the X axis's visible range: one date-and-time row, then one row per visible
 * point-line and high-low series. RenderChart supplies the image. If any step throws,
 * CreatePrintLayout returns null instead of a paginator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cyviria.MostraLog.Services;
using Cyviria.MostraLog.View;

namespace Cyviria.MostraLog.ViewModel
{
    internal static class PrintLayoutProvider
    {
        /// <summary>
        /// Callers must check for null, because any exception in the setup is swallowed and turned
        /// into a null result. width and height set the page size and are also passed on as the
        /// image size in pixels.
        /// </summary>
        public static DocumentPaginator CreatePrintLayout(Arction.Wpf.SemibindableCharting.LightningChartUltimate chart, string name, double width, double height)
        {
            var container = new PrintLayoutContainer();
            var document = (FlowDocument) container.FindResource("PrintFlowDocument");
            try
            {
                document.PageWidth = width;
                document.PageHeight = height;
                document.ColumnGap = 0;
                // A single column fills the width inside the padding, so the content is never
                // split into columns. Example: a width of 800 with a padding of 48 on each side
                // gives a column 704 wide.
                document.ColumnWidth = document.PageWidth - document.PagePadding.Left - document.PagePadding.Right;

                var vm = CreateViewModel(chart, name);
                vm.Image = RenderChart(chart, width, height);
                document.DataContext = vm;

                // Invoking an empty delegate at Background priority blocks until the dispatcher
                // has handled its pending higher-priority work. That work includes the data
                // bindings to the new DataContext, so the paginator returned below sees a filled
                // document.
                document.Dispatcher.Invoke(delegate { }, DispatcherPriority.Background);
            }
            catch
            {
                return null;
            }
            return ((IDocumentPaginatorSource) document).DocumentPaginator;
        }

        private static GraphFlowDocumentViewModel CreateViewModel(Arction.Wpf.SemibindableCharting.LightningChartUltimate chart, string name)
        {
            var vm = new GraphFlowDocumentViewModel(name);
            // The X axis holds seconds since AnalyzeView.Origin, and the visible range becomes the
            // two dates shown in the legend. Example: a min of 3600 and a max of 7200 give a span
            // from one to two hours after the origin.
            double min = chart.ViewXY.XAxes[0].Minimum;
            double max = chart.ViewXY.XAxes[0].Maximum;

            var from = AnalyzeView.Origin + TimeSpan.FromSeconds(min);
            var to = AnalyzeView.Origin + TimeSpan.FromSeconds(max);

            var dateItem = new GraphFlowDocumentViewModel.LegendItem(Localization.GetValue("stringDateAndTime"), Colors.Black, string.Format("{0:dd.MM.yyyy HH:mm:ss}", from), string.Format("{0:dd.MM.yyyy HH:mm:ss}", to));
            vm.LegendItems.Add(dateItem);

            var pointLineSeries = chart.ViewXY.PointLineSeries;
            for (int index = 0; index < pointLineSeries.Count; index++)
            {
                AddLegendItem(vm.LegendItems, chart, pointLineSeries[index], min, max);
            }

            var highLowSeries = chart.ViewXY.HighLowSeries;
            for (int index = 0; index < highLowSeries.Count; index++)
            {
                AddLegendItem(vm.LegendItems, chart, highLowSeries[index], min, max);
            }

            return vm;
        }

        private static void AddLegendItem(IList<GraphFlowDocumentViewModel.LegendItem> container, Arction.Wpf.SemibindableCharting.LightningChartUltimate chart, Arction.Wpf.SemibindableCharting.SeriesXY.PointLineSeriesBase series, double visibleMin, double visibleMax)
        {
            if (series.Visible)
            {
                // Minimum and maximum are taken only from the data inside the visible X range.
                series.GetMinMaxFromXRange(out double minValue, out double maxValue, visibleMin, visibleMax, false);
                TailorValues(ref minValue, ref maxValue);

                // The unit text comes from the Y axis the series is assigned to, with a leading
                // space that separates it from the number.
                string unit = " " + chart.ViewXY.YAxes[series.AssignYAxisIndex].Units.Text;

                var item = new GraphFlowDocumentViewModel.LegendItem(Localization.GetValue(series.Title.Text) , series.LineStyle.Color, minValue.ToString("F2") + unit, maxValue.ToString("F2") + unit);
                container.Add(item);
            }
        }

        /// <summary>
        /// A min or max of double.MaxValue, double.MinValue or NaN is printed as 0 rather than as a
        /// huge or NaN number.
        /// </summary>
        private static void TailorValues(ref double min, ref double max)
        {
            if (min == double.MaxValue || min == double.MinValue || double.IsNaN(min))
            {
                min = 0;
            }
            if (max == double.MinValue || max == double.MaxValue || double.IsNaN(max))
            {
                max = 0;
            }
        }

        private static BitmapImage RenderChart(Arction.Wpf.SemibindableCharting.LightningChartUltimate chart, double width, double height)
        {
            var image = new BitmapImage
            {
                CacheOption = BitmapCacheOption.OnLoad
            };
            var stream = new MemoryStream();
            // The image is always rendered in landscape, with the larger of the two sizes used as
            // the width. Example: 600 by 900 renders a JPEG 900 wide and 600 high.
            chart.SaveToStream(stream, Arction.Wpf.SemibindableCharting.TargetImageFormat.JPEG, (int) Math.Max(width, height),  (int) Math.Min(width, height));
            // The chart leaves the stream at its end; the image is decoded from its start.
            stream.Position = 0;

            image.BeginInit();
            image.StreamSource = stream;
            image.EndInit();
            // With OnLoad caching the image is decoded during EndInit, and freezing it makes it
            // usable from threads other than the one that created it.
            image.Freeze();

            return image;
        }
    }
}
