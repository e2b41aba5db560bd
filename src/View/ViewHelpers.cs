/*
 * Converters and attached properties for the XAML views: radio buttons bound to enum values, the
 * temperature unit symbol, enum texts from their description attributes, and a behaviour that
 * closes dialogs and reports binding validation errors. The converters hold no state;
 * DialogBehavior acts through property-changed callbacks on the element it is set on, reaching
 * that element's view model through its DataContext.
 */
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.ViewModel;

using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyviria.MostraLog.View
{
    /// <summary>
    /// Checks a radio button when the bound enum value equals the converter parameter.
    /// </summary>
    public sealed class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compares the enum value's name with the string parameter, case-sensitively: with
            // parameter "A" the button is checked only while the value's name is A; null gives
            // false.
            return value != null && value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a button that becomes checked writes back, parsing the parameter into the bound
            // enum type; an unchecked button returns DoNothing, so it does not overwrite the value
            // another button just set.
            return true.Equals(value) ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }
    }

    /// <summary>
    /// Shows a <see cref="TemperatureUnit"/> as the unit symbol of the temperature axis.
    /// </summary>
    public sealed class TemperatureUnitToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other value, null included, shows the Celsius symbol.
            return value is TemperatureUnit unit && unit == TemperatureUnit.Fahrenheit ? "\u00B0F" : "\u00B0C";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shows an enum value by the <see cref="DescriptionAttribute"/> of its field, or by its name without one.
    /// </summary>
    public sealed class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // For an enum value ToString gives the field name, so GetField finds the member; an
            // undefined number or a flag combination has no such field, and the value itself is
            // returned.
            var field = value?.GetType().GetField(value.ToString());
            // LocalizedDescriptionAttribute derives from DescriptionAttribute and is found here
            // too, so its text is read in the current language at each conversion.
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Attached properties the dialogs share: <c>CloseTrigger</c> ends a dialog with a positive result,
    /// <c>ObserveValidation</c> reports validation errors of the window's bindings to its view model.
    /// </summary>
    public static class DialogBehavior
    {
        /// <summary>
        /// Meant to be bound to a view model property; only a change to true has an effect.
        /// </summary>
        public static readonly DependencyProperty CloseTriggerProperty = DependencyProperty.RegisterAttached(
            "CloseTrigger", typeof(bool), typeof(DialogBehavior), new PropertyMetadata(false, OnCloseTriggerChanged));

        public static readonly DependencyProperty ObserveValidationProperty = DependencyProperty.RegisterAttached(
            "ObserveValidation", typeof(bool), typeof(DialogBehavior), new PropertyMetadata(false, OnObserveValidationChanged));

        public static bool GetCloseTrigger(DependencyObject element) { return (bool)element.GetValue(CloseTriggerProperty); }

        public static void SetCloseTrigger(DependencyObject element, bool value) { element.SetValue(CloseTriggerProperty, value); }

        public static bool GetObserveValidation(DependencyObject element) { return (bool)element.GetValue(ObserveValidationProperty); }

        public static void SetObserveValidation(DependencyObject element, bool value) { element.SetValue(ObserveValidationProperty, value); }

        private static void OnCloseTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // DialogResult is set through BeginInvoke, after the current property change finishes;
            // setting it requires a window shown with ShowDialog, and it closes that window with a
            // true result.
            if (d is Window window && (bool)e.NewValue)
                _ = window.Dispatcher.BeginInvoke(new Action(() => window.DialogResult = true));
        }

        private static void OnObserveValidationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Validation.Error is raised only for bindings with NotifyOnValidationError set;
            // Removed reports true and Added false, and the DataContext is read at each error, so
            // the current view model is told.
            if (d is FrameworkElement element && (bool)e.NewValue)
                Validation.AddErrorHandler(element, (sender, args) =>
                    (element.DataContext as IValidationErrorObserver)?.NotifyValidationResult(args.Action == ValidationErrorEventAction.Removed));
        }
    }
}
