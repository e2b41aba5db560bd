// Stands in for the Arction LightningChart library (titles); written from the program's callers.
using System.Windows;

namespace Arction.Wpf.SemibindableCharting.Titles
{
    /// <summary>A title; usable in XAML, e.g. as AxisY.Units with a bound Text.</summary>
    public class TitleBase : Freezable
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TitleBase), new PropertyMetadata(""));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        protected override Freezable CreateInstanceCore() => new TitleBase();
    }
}
