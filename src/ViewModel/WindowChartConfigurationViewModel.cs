/*
 * Backs the chart configuration dialog. It holds editable temperature, humidity and date ranges,
 * validates the two numeric ranges in their setters, and writes every range to the chart's axes on
 * save. A value that fails validation is still stored in its field, and then the setter throws
 * ValidationException. NotifyValidationResult, reached through IValidationErrorObserver, keeps a
 * running error count that decides whether SaveCommand is enabled. Cancel restores the values
 * passed to the constructor, and Save, Cancel and SetDefaults each end by setting CloseTrigger.
 */
using System.Runtime.CompilerServices;
using Cyviria.MostraLog.Model;
using Prism.Commands;
using Prism.Mvvm;

namespace Cyviria.MostraLog.ViewModel
{
    public class WindowChartConfigurationViewModel : BindableBase, IValidationErrorObserver
    {
        /// <summary>
        /// X-axis values on the chart are seconds after this moment, and Save converts the chosen
        /// dates with it.
        /// </summary>
        public static readonly System.DateTime Origin = new System.DateTime(2015, 1, 1);

        /// <summary>
        /// Allowed temperature range in Celsius. SetTempValue switches to the Fahrenheit pair when
        /// the chart's Tag holds that unit.
        /// </summary>
        private static readonly double TempMinC = -30;
        private static readonly double TempMaxC = 120;

        private static readonly double TempMinF = -22;
        private static readonly double TempMaxF = 248;

        private static readonly double HumidityMin = -10;
        private static readonly double HumidityMax = 110;

        /// <summary>
        /// One decimal place, used for the limits quoted in the out-of-range message.
        /// </summary>
        private static readonly string DoubleValuesFormat = "F1";

        private bool closeTrigger;

        /// <summary>
        /// Number of bounds currently reported invalid. Save is allowed only while this is 0.
        /// </summary>
        private int validationErrors;
        /// <summary>
        /// Guards the re-check in SetDoubleMinMaxValue so that it does not run again from inside
        /// itself.
        /// </summary>
        private bool isRechecking;

        private double temperatureMinimum;
        private double temperatureMaximum;

        private double humidityMinimum;
        private double humidityMaximum;

        private System.DateTime dateMinimum;
        private System.DateTime dateMaximum;

        private Arction.Wpf.SemibindableCharting.LightningChartUltimate chart;
        private int axisIndexTemperature;
        private int axisIndexHumidity;

        /// <summary>
        /// Starting values, kept so that Cancel can restore them.
        /// </summary>
        private double temperatureMinimumOrig;
        private double temperatureMaximumOrig;
        private double humidityMinimumOrig;
        private double humidityMaximumOrig;
        private System.DateTime dateMinimumOrig;
        private System.DateTime dateMaximumOrig;

        public WindowChartConfigurationViewModel(double tempMin, double tempMax, double humMin, double humMax, System.DateTime dateMin, System.DateTime dateMax, int axisIndexTemperature, int axisIndexHumidity,
                                                 Arction.Wpf.SemibindableCharting.LightningChartUltimate charting)
        {
            this.temperatureMinimum = tempMin;
            this.temperatureMaximum = tempMax;

            this.humidityMinimum = humMin;
            this.humidityMaximum = humMax;

            this.dateMinimum = dateMin;
            this.dateMaximum = dateMax;

            this.axisIndexTemperature = axisIndexTemperature;
            this.axisIndexHumidity = axisIndexHumidity;

            chart = charting;

            this.temperatureMinimumOrig = tempMin;
            this.temperatureMaximumOrig = tempMax;

            this.humidityMinimumOrig = humMin;
            this.humidityMaximumOrig = humMax;

            this.dateMinimumOrig = dateMin;
            this.dateMaximumOrig = dateMax;

            this.SetDefaultsCommand = new DelegateCommand(this.SetDefaults);

            this.SaveCommand = new DelegateCommand(this.Save, this.CanSave);

            this.CancelCommand = new DelegateCommand(this.Cancel);
        }

        public bool CloseTrigger
        {
            get
            {
                return closeTrigger;
            }
            protected set
            {
                SetProperty(ref closeTrigger, value);
            }
        }

        public double TemperatureMinimum
        {
            get { return temperatureMinimum; }
            set
            {
                // Each bound is checked against the other one: the minimum must stay below the
                // current maximum.
                SetTempValue(ref temperatureMinimum, value, LimitType.LessThan, this.TemperatureMaximum);
            }
        }

        public double TemperatureMaximum
        {
            get { return temperatureMaximum; }
            set
            {
                SetTempValue(ref temperatureMaximum, value, LimitType.GreaterThan, this.TemperatureMinimum);
            }
        }

        public double HumidityMinimum
        {
            get { return humidityMinimum; }
            set
            {
                SetDoubleMinMaxValue(ref humidityMinimum, value, HumidityMin, HumidityMax, LimitType.LessThan, this.HumidityMaximum);
            }
        }

        public double HumidityMaximum
        {
            get { return humidityMaximum; }
            set
            {
                SetDoubleMinMaxValue(ref humidityMaximum, value, HumidityMin, HumidityMax, LimitType.GreaterThan, this.HumidityMinimum);
            }
        }

        /// <summary>
        /// Dates are stored without validation or change notification.
        /// </summary>
        public System.DateTime DateMinimum
        {
            get { return dateMinimum; }
            set
            {
                dateMinimum = value;
            }
        }

        public System.DateTime DateMaximum
        {
            get { return dateMaximum; }
            set
            {
                dateMaximum = value;
            }
        }

        public DelegateCommand SetDefaultsCommand
        {
            get;
            private set;
        }

        public DelegateCommand SaveCommand
        {
            get;
            private set;
        }

        public DelegateCommand CancelCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Each false adds one error and each true removes one. The count is right only if every
        /// invalid report is later matched by exactly one valid report. Save's availability is
        /// refreshed in both cases.
        /// </summary>
        public void NotifyValidationResult(bool isValid)
        {
            if (isValid)
            {
                validationErrors--;
            }
            else
            {
                validationErrors++;
            }

            this.UpdateCommandsAvailability();
        }

        private void UpdateCommandsAvailability()
        {
            this.SaveCommand.RaiseCanExecuteChanged();
        }

        private enum LimitType
        {
            LessThan,
            GreaterThan
        }

        private void SetTempValue(ref double target, double value, LimitType limitType, double limitValue, [CallerMemberName] string propertyName = null)
        {
            double rangeMin = 0;
            double rangeMax = 0;
            // A chart Tag that is not a TemperatureUnit falls back to Celsius.
            switch (chart.Tag is TemperatureUnit ? (TemperatureUnit) chart.Tag : TemperatureUnit.Celsius)
            {
                case TemperatureUnit.Celsius:
                    rangeMin = TempMinC;
                    rangeMax = TempMaxC;
                    break;
                case TemperatureUnit.Fahrenheit:
                    rangeMin = TempMinF;
                    rangeMax = TempMaxF;
                    break;
            }

            this.SetDoubleMinMaxValue(ref target, value, rangeMin, rangeMax, limitType,  limitValue, propertyName);
        }

        /// <summary>
        /// Checks run in order: first the absolute range, then that an upper bound is above the
        /// lower one, then that a lower bound is below the upper one, throwing on the first
        /// failure. Example for humidity with a maximum of 60: setting the minimum to 70 passes the
        /// -10 to 110 check, but 70 &gt;= 60 throws the lower-value message. The field is written
        /// before every throw, so the rejected value is kept.
        /// </summary>
        private void SetDoubleMinMaxValue(ref double target, double value, double min, double max, LimitType limitType, double limitValue, [CallerMemberName] string propertyName = null)
        {
            if (value < min || value > max)
            {
                target = value;
                throw new ValidationException(string.Format(Localization.GetValue("stringValueInRange"), min.ToString(DoubleValuesFormat, Localization.CurrentLanguage),
                                                            max.ToString(DoubleValuesFormat, Localization.CurrentLanguage)));
            }

            if (value <= limitValue && limitType == LimitType.GreaterThan)
            {
                target = value;
                throw new ValidationException(Localization.GetValue("stringUpperValueWrong"));
            }

            if (value >= limitValue && limitType == LimitType.LessThan)
            {
                target = value;
                throw new ValidationException(Localization.GetValue("stringLowerValueWrong"));
            }

            // Only a valid value raises PropertyChanged. Equal bounds are rejected in both
            // directions.
            target = value;
            this.OnPropertyChanged(propertyName);

            // When the other bound is still in error, it is checked again against the new value so
            // its error can clear; if it is still invalid, it keeps its error and this valid value
            // stands. A re-check does not check this bound again in turn.
            if (isRechecking)
                return;
            // Example in Celsius with a minimum of 10: setting the maximum to 5 is rejected, but 5
            // is stored. Setting the minimum to 0 is then valid, and with an error pending, the
            // maximum of 5 is checked again against 0, passes, and raises its own PropertyChanged.
            isRechecking = true;
            try
            {
                if (propertyName == nameof(this.TemperatureMinimum) && validationErrors != 0)
                {
                    this.SetTempValue(ref temperatureMaximum, temperatureMaximum, LimitType.GreaterThan, this.TemperatureMinimum, nameof(TemperatureMaximum));
                }
                if (propertyName == nameof(this.TemperatureMaximum) && validationErrors != 0)
                {
                    this.SetTempValue(ref temperatureMinimum, temperatureMinimum, LimitType.LessThan, this.TemperatureMaximum, nameof(TemperatureMinimum));
                }

                if (propertyName == nameof(this.HumidityMinimum) && validationErrors != 0)
                {
                    SetDoubleMinMaxValue(ref humidityMaximum, humidityMaximum, HumidityMin, HumidityMax, LimitType.GreaterThan, this.HumidityMinimum, nameof(HumidityMaximum));
                }

                if (propertyName == nameof(this.HumidityMaximum) && validationErrors != 0)
                {
                    SetDoubleMinMaxValue(ref humidityMinimum, humidityMinimum, HumidityMin, HumidityMax, LimitType.LessThan, this.HumidityMaximum, nameof(HumidityMinimum));
                }
            }
            catch (ValidationException)
            {
            }
            finally
            {
                // Cleared in finally, so a re-check that throws cannot leave later setters
                // skipping their own re-check.
                isRechecking = false;
            }
        }

        private void SetDefaults()
        {
            CloseTrigger = true;
        }

        private bool CanSave()
        {
            return validationErrors == 0;
        }

        private void Save()
        {
            // Writes the edited ranges to the chart. The dates become X-axis seconds after Origin;
            // for example, one hour after Origin gives 3600.
            chart.ViewXY.YAxes[axisIndexTemperature].SetRange(this.temperatureMinimum, this.temperatureMaximum);
            chart.ViewXY.YAxes[axisIndexHumidity].SetRange(this.humidityMinimum, this.humidityMaximum);
            var deltaFrom = dateMinimum - Origin;
            var deltaTo = dateMaximum - Origin;
            chart.ViewXY.XAxes[0].SetRange(deltaFrom.TotalSeconds, deltaTo.TotalSeconds);


            this.UpdateCommandsAvailability();

            CloseTrigger = true;
        }

        private void Cancel()
        {
            // The fields are reset directly, without change notification, just before the window
            // is asked to close.
            this.temperatureMinimum = this.temperatureMinimumOrig;
            this.temperatureMaximum = this.temperatureMaximumOrig;

            this.humidityMinimum = this.humidityMinimumOrig;
            this.humidityMaximum = this.humidityMaximumOrig;

            this.dateMinimum = this.dateMinimumOrig;
            this.dateMaximum = this.dateMaximumOrig;

            CloseTrigger = true;
        }
    }
}
