/*
 * Edits a DeviceConfiguration through bindable properties. LoadConfiguration copies its values in,
 * StoreConfig writes them back into the same object, and Save runs that write followed by the
 * SaveEx hook. Alert limits are kept as text in the current language and checked in their setters,
 * which throw ValidationException for a value out of range or not strictly ordered against its
 * paired limit. Outcomes reported through NotifyValidationResult keep a count of pending errors.
 * Save is enabled only while that count is zero and no save is running. Protected virtual hooks
 * let derived classes add defaults, settings, the actual save and shutdown.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Commands;
using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.Services;

namespace Cyviria.MostraLog.ViewModel
{
    internal class WindowStandardConfigurationViewModel : BindableBase, IValidationErrorObserver
    {
        /// <summary>
        /// Which side of its paired limit a value must lie on: LessThan for a lower limit, which
        /// must be strictly below the upper one, and GreaterThan for an upper limit.
        /// </summary>
        enum LimitType { LessThan, GreaterThan }

        /// <summary>
        /// Allowed range for temperature alert limits, first in Celsius, then in Fahrenheit;
        /// SetAlertTempValue picks the pair by the current unit.
        /// </summary>
        private static readonly double AlertTempMinC = -9.0;
        private static readonly double AlertTempMaxC = 99.9;
        private static readonly double AlertTempMinF = 16.0;
        private static readonly double AlertTempMaxF = 211.8;
        private static readonly double AlertHumidityMin = 0.0;
        private static readonly double AlertHumidityMax = 99.9;
        /// <summary>
        /// One decimal place, used both to display limits and to format range messages; a loaded 25
        /// becomes "25.0" in en-US or "25,0" in de-DE.
        /// </summary>
        private static readonly string DoubleValuesFormat = "F1";
        
        /// <summary>
        /// The caller's object: StoreConfig writes into it, so edits reach it only when Save runs,
        /// and SetDefaults reads from a separate new instance instead.
        /// </summary>
        private readonly DeviceConfiguration config;
        private bool closeTrigger;
        private bool isBusy;
        /// <summary>
        /// Count of fields currently reported invalid, moved by NotifyValidationResult; saving
        /// requires zero, and the limit setters re-check the paired field only while it is
        /// non-zero.
        /// </summary>
        private int validationErrors;
        /// <summary>
        /// Set during the paired re-check in SetDoubleMinMaxValue so that checking one side does
        /// not in turn re-check the other.
        /// </summary>
        private bool isRechecking;
        private int recordingInterval;
        private int irSampleInterval;
        private bool isIrActive;
        private int lcdContrast;
        private TemperatureUnit temperatureUnit;
        private int alertDelay;
        private int alertInsensitiveDelay;
        private string temperatureAlertBelow;
        private string temperatureAlertAbove;
        private string humidityAlertBelow;
        private string humidityAlertAbove;
        
        
        
        public WindowStandardConfigurationViewModel(DeviceConfiguration config)
        {
            this.config = config;
            LoadConfiguration(config);
            
            SetDefaultsCommand = new DelegateCommand(SetDefaults);
            // Save runs as an async handler gated by CanSave, which is re-queried through
            // UpdateCommandsAvailability.
            SaveCommand = DelegateCommand.FromAsyncHandler(Save, CanSave);
            ShutdownCommand = new DelegateCommand(Shutdown);
        }

        #region Public interface

        /// <summary>
        /// Set only after a successful save, and Save never resets it.
        /// </summary>
        public bool CloseTrigger
        {
            get { return this.closeTrigger; }
            protected set { SetProperty(ref this.closeTrigger, value); }
        }
        public DelegateCommand SetDefaultsCommand { get; private set; }
        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand ShutdownCommand { get; private set; }

        public int IrSampleInterval
        {
            get { return this.irSampleInterval; }
            set { SetProperty(ref this.irSampleInterval, value); }
        }

        public bool IsIrActive
        {
            get { return this.isIrActive; }
            set { SetProperty(ref this.isIrActive, value); }
        }

        public int LcdContrast
        {
            get { return this.lcdContrast; }
            set { SetProperty(ref this.lcdContrast, value); }
        }

        public TemperatureUnit TemperatureUnit
        {
            get { return this.temperatureUnit; }
            set
            {
                // The old unit is kept so both temperature limits can be converted from it to the
                // new one. The converted text is written straight into the fields, which skips
                // range and order checks. A limit that does not parse keeps its text unchanged.
                TemperatureUnit oldValue = this.temperatureUnit;
                if (SetProperty(ref this.temperatureUnit, value))
                {
                    // Re-convert and format values on change
                    double doubleValue;
                    if (double.TryParse(this.TemperatureAlertBelow, NumberStyles.Float, Localization.CurrentLanguage, out doubleValue))
                    {
                        this.temperatureAlertBelow = PhysicsUtilities.ConvertTemperature(doubleValue, oldValue, value).ToString(DoubleValuesFormat, Localization.CurrentLanguage);
                        OnPropertyChanged("TemperatureAlertBelow");
                    }

                    if (double.TryParse(this.TemperatureAlertAbove, NumberStyles.Float, Localization.CurrentLanguage, out doubleValue))
                    {
                        this.temperatureAlertAbove = PhysicsUtilities.ConvertTemperature(doubleValue, oldValue, value).ToString(DoubleValuesFormat, Localization.CurrentLanguage);
                        OnPropertyChanged("TemperatureAlertAbove");
                    }
                }
            }
        }

        public int RecordingInterval
        {
            get { return this.recordingInterval; }
            set { SetProperty(ref this.recordingInterval, value); }
        }

        public int AlertDelay
        {
            get { return this.alertDelay; }
            set { SetProperty(ref this.alertDelay, value); }
        }

        public int AlertInsensitiveDelay
        {
            get { return this.alertInsensitiveDelay; }
            set { SetProperty(ref this.alertInsensitiveDelay, value); }
        }

        public string TemperatureAlertBelow
        {
            get { return this.temperatureAlertBelow; }
            // Passes the current upper limit, so a new lower limit must stay strictly below it.
            set { SetAlertTempValue(ref this.temperatureAlertBelow, value, LimitType.LessThan, TemperatureAlertAbove); }
        }

        public string TemperatureAlertAbove
        {
            get { return this.temperatureAlertAbove; }
            // Passes the current lower limit, so a new upper limit must stay strictly above it.
            set { SetAlertTempValue(ref this.temperatureAlertAbove, value, LimitType.GreaterThan, TemperatureAlertBelow); }
        }

        public string HumidityAlertBelow
        {
            get { return this.humidityAlertBelow; }
            set { SetDoubleMinMaxValue(ref this.humidityAlertBelow, value, AlertHumidityMin, AlertHumidityMax, LimitType.LessThan, HumidityAlertAbove); }
        }

        public string HumidityAlertAbove
        {
            get { return this.humidityAlertAbove; }
            set { SetDoubleMinMaxValue(ref this.humidityAlertAbove, value, AlertHumidityMin, AlertHumidityMax, LimitType.GreaterThan, HumidityAlertBelow); }
        }

        public void NotifyValidationResult(bool isValid)
        {
            // Each report moves the count by one, down for valid and up for invalid, so it returns
            // to zero only if each failure is later reported as cleared.
            if (isValid)
            {
                this.validationErrors--;
            }
            else
            {
                this.validationErrors++;
            }

            UpdateCommandsAvailability();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs after the defaults are loaded in SetDefaults, for settings a derived class adds.
        /// </summary>
        protected virtual void SetDefaultsEx()
        {
        }

        /// <summary>
        /// Runs after StoreConfig has written every base setting into config.
        /// </summary>
        protected virtual void StoreConfigEx()
        {
        }
        
        /// <summary>
        /// Called by Save after StoreConfig; returning false shows the failure message and
        /// re-enables Save. This base version always reports success.
        /// </summary>
        protected virtual async Task<bool> SaveEx()
        {
            return await Task.FromResult(true).ConfigureAwait(false);
        }

        /// <summary>
        /// Target of ShutdownCommand; it does nothing at this level.
        /// </summary>
        protected virtual void Shutdown()
        {
        }

        private static string GetLocalizedDoubleValue(double value)
        {
            return value.ToString(DoubleValuesFormat, Localization.CurrentLanguage);
        }

        private void UpdateCommandsAvailability()
        {
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Uses the Celsius bounds for Celsius and the Fahrenheit bounds for any other unit, then
        /// checks the value like the humidity limits; propertyName defaults to the calling setter's
        /// name.
        /// </summary>
        private void SetAlertTempValue(ref string target, string value, LimitType limitType, string limitValue, [CallerMemberName] string propertyName = null)
        {
            double min;
            double max;
            switch (this.TemperatureUnit)
            {
                case TemperatureUnit.Celsius:
                    min = AlertTempMinC;
                    max = AlertTempMaxC;
                    break;

                default:
                    min = AlertTempMinF;
                    max = AlertTempMaxF;
                    break;
            }

            SetDoubleMinMaxValue(ref target, value, min, max, limitType, limitValue, propertyName);
        }

        /// <summary>
        /// Checks the text and stores it, raising PropertyChanged only when every check passes. A
        /// rejected value is still stored before the throw, so the field keeps what was typed while
        /// the exception reports the error.
        /// </summary>
        private void SetDoubleMinMaxValue(ref string target, string value, double min, double max, LimitType limitType, string limitValue, [CallerMemberName] string propertyName = null)
        {
            double doubleValue;
            if (double.TryParse(value, NumberStyles.Float, Localization.CurrentLanguage, out doubleValue))
            {
                // Example with the Celsius bounds: "100" exceeds 99.9 and throws a message naming
                // -9.0 and 99.9.
                if (doubleValue < min || doubleValue > max)
                {
                    target = value;
                    throw new ValidationException(string.Format(Localization.GetValue("stringValueInRange"), min.ToString(DoubleValuesFormat, Localization.CurrentLanguage), max.ToString(DoubleValuesFormat, Localization.CurrentLanguage)));
                }

                // Reformatting is skipped while the text ends in the decimal separator, so typing
                // "12." in en-US is not rewritten to "12.0" before the next digit; "7" becomes
                // "7.0".
                if (!value.EndsWith(Localization.CurrentLanguage.NumberFormat.NumberDecimalSeparator))
                {
                    // Update value on valid input to match this format
                    value = doubleValue.ToString(DoubleValuesFormat, Localization.CurrentLanguage);
                }

                double doubleLimitValue;
                // Order is checked only when the paired limit parses; equal values are rejected on
                // either side, so a lower "10.0" against an upper "10.0" fails.
                if (double.TryParse(limitValue, NumberStyles.Float, Localization.CurrentLanguage, out doubleLimitValue))
                {
                    if (doubleValue <= doubleLimitValue && limitType == LimitType.GreaterThan)
                    {
                        target = value;
                        throw new ValidationException(Localization.GetValue("stringUpperValueWrong"));
                    }

                    if (doubleValue >= doubleLimitValue && limitType == LimitType.LessThan)
                    {
                        target = value;
                        throw new ValidationException(Localization.GetValue("stringLowerValueWrong"));
                    }
                }
            }

            target = value;
            OnPropertyChanged(propertyName);

            // While any validation error is pending, the paired field is checked again so an error
            // on it can clear once this side is fixed; if that field is still invalid, it keeps its
            // error and this valid value stands. A re-check does not check this bound again in turn.
            if (isRechecking)
                return;
            isRechecking = true;
            try
            {
                // The paired field is set again with its own stored text, using the value just
                // accepted as its limit.
                if (propertyName == "TemperatureAlertBelow" && this.validationErrors != 0)
                {
                    SetAlertTempValue(ref this.temperatureAlertAbove, this.temperatureAlertAbove, LimitType.GreaterThan, this.TemperatureAlertBelow, "TemperatureAlertAbove");
                }
                if (propertyName == "TemperatureAlertAbove" && this.validationErrors != 0)
                {
                    SetAlertTempValue(ref this.temperatureAlertBelow, this.temperatureAlertBelow, LimitType.LessThan, this.TemperatureAlertAbove, "TemperatureAlertBelow");
                }

                if (propertyName == "HumidityAlertBelow" && this.validationErrors != 0)
                {
                    SetDoubleMinMaxValue(ref this.humidityAlertAbove, this.humidityAlertAbove, AlertHumidityMin, AlertHumidityMax, LimitType.GreaterThan, this.HumidityAlertBelow, "HumidityAlertAbove");
                }
                if (propertyName == "HumidityAlertAbove" && this.validationErrors != 0)
                {
                    SetDoubleMinMaxValue(ref this.humidityAlertBelow, this.humidityAlertBelow, AlertHumidityMin, AlertHumidityMax, LimitType.LessThan, this.HumidityAlertAbove, "HumidityAlertBelow");
                }
            }
            catch (ValidationException)
            {
            }
            finally
            {
                isRechecking = false;
            }
        }

        private void LoadConfiguration(DeviceConfiguration config)
        {
            this.RecordingInterval = config.RecordingInterval;
            // Both Off and IrOff mean IR is off; in that case the editor falls back to an
            // interval of 1.
            if(config.IrSampleInterval != DeviceConfiguration.Off && config.IrSampleInterval != DeviceConfiguration.IrOff)
            {
                this.IsIrActive = true;
                this.IrSampleInterval = config.IrSampleInterval;
            }
            else
            {
                this.IsIrActive = false;
                this.IrSampleInterval = 1;
            }
            // Contrast is held negated in the editor and negated back in StoreConfig, so a stored
            // 3 shows as -3.
            this.LcdContrast = config.LcdContrast * -1;
            // The unit is loaded before the alert limits so their range checks use that unit's
            // bounds.
            this.TemperatureUnit = config.TemperatureUnit;
            this.AlertDelay = config.AlertDelay;
            this.AlertInsensitiveDelay = config.AlertInsensitiveDelay;

           
            // A limit that fails its check falls back to an end of its allowed range. The lower
            // limit is loaded first, so the upper one is checked against it. Example in Celsius:
            // below 20 and above 10 load "20.0", then "10.0" fails the order check and the upper
            // limit becomes "99.9".
            try
            {
                this.TemperatureAlertBelow = GetLocalizedDoubleValue(config.TemperatureAlertBelow);
            }
            catch (ValidationException)
            {
                this.TemperatureAlertBelow = GetLocalizedDoubleValue(this.TemperatureUnit == TemperatureUnit.Celsius ? AlertTempMinC : AlertTempMinF);
            }

            try
            {
                this.TemperatureAlertAbove = GetLocalizedDoubleValue(config.TemperatureAlertAbove);
            }
            catch (ValidationException)
            {
                this.TemperatureAlertAbove = GetLocalizedDoubleValue(this.TemperatureUnit == TemperatureUnit.Celsius ? AlertTempMaxC : AlertTempMaxF);
            }
            
            try
            {
                this.HumidityAlertBelow = GetLocalizedDoubleValue(config.HumidityAlertBelow);
            }
            catch (ValidationException)
            {
                this.HumidityAlertBelow = GetLocalizedDoubleValue(AlertHumidityMin);
            }

            try
            {
                this.HumidityAlertAbove = GetLocalizedDoubleValue(config.HumidityAlertAbove);
            }
            catch (ValidationException)
            {
                this.HumidityAlertAbove = GetLocalizedDoubleValue(AlertHumidityMax);
            }
        }

        private void SetDefaults()
        {
            // Defaults come from a fresh instance, so the caller's config changes only on Save.
            var config = new DeviceConfiguration();
            // Pending invalid limits are dropped first, so loading the defaults does not re-check them.
            temperatureAlertBelow = temperatureAlertAbove = humidityAlertBelow = humidityAlertAbove = null;
            this.LoadConfiguration(config);

            this.SetDefaultsEx();
        }

        private void StoreConfig()
        {
            this.config.RecordingInterval = this.RecordingInterval;
            if(this.IsIrActive)
            {
                this.config.IrSampleInterval = this.IrSampleInterval;
            }
            else
            {
                // Disabled IR is always written as IrOff, never as Off.
                this.config.IrSampleInterval = DeviceConfiguration.IrOff;
            }
            // Undoes the negation applied in LoadConfiguration.
            this.config.LcdContrast = this.LcdContrast * -1;
            this.config.TemperatureUnit = this.TemperatureUnit;
            this.config.AlertDelay = this.AlertDelay;
            this.config.AlertInsensitiveDelay = this.AlertInsensitiveDelay;

            // If one value fails to parse, a message is shown and the exception stops the save.
            try
            {
                // The limits were formatted in Localization.CurrentLanguage, so they are parsed
                // back in that same culture.
                this.config.TemperatureAlertBelow = double.Parse(this.TemperatureAlertBelow, Localization.CurrentLanguage);
                this.config.TemperatureAlertAbove = double.Parse(this.TemperatureAlertAbove, Localization.CurrentLanguage);
                this.config.HumidityAlertBelow = double.Parse(this.HumidityAlertBelow, Localization.CurrentLanguage);
                this.config.HumidityAlertAbove = double.Parse(this.HumidityAlertAbove, Localization.CurrentLanguage);
            }
            catch
            {
                UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringUnknownError"));
                throw;
            }

            this.StoreConfigEx();
        }

        private bool CanSave()
        {
            // Either a pending validation error or a running save disables saving.
            return this.validationErrors == 0 && !this.isBusy;
        }

        private async Task Save()
        {
            try
            {
                // Marked busy and Save disabled before any work, so the command cannot start again
                // while this save runs.
                this.isBusy = true;
                this.UpdateCommandsAvailability();
                this.StoreConfig();
                
                bool success = await this.SaveEx().ConfigureAwait(false);
                if (success)
                {
                    // On success isBusy stays set, so Save remains disabled.
                    this.CloseTrigger = true;
                }
                else
                {
                    this.isBusy = false;
                    this.UpdateCommandsAvailability();
                    UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedConfiguringDevice"));
                }
            }
            catch
            {
                this.isBusy = false;
                this.UpdateCommandsAvailability();
                UserInteractionService.Instance.ShowMessage(Localization.GetValue("stringFailedConfiguringDevice"));
            }
        }

        #endregion
    }
}
