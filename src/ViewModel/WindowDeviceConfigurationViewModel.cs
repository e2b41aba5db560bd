/*
 * Device-specific configuration dialog built on WindowStandardConfigurationViewModel. It adds an
 * editable device name and a read-only device clock, and fills the base class hooks for defaults,
 * storing the name, saving and shutdown. A DispatcherTimer started in the constructor refreshes
 * the clock once a second and closes the window once the device reports that it is disconnected.
 * Shutdown stops that timer.
 */
using System;
using System.Windows.Threading;
using Cyviria.MostraLog.Model;
using Prism.Commands;
using Prism.Mvvm;
using System.Threading.Tasks;



namespace Cyviria.MostraLog.ViewModel
{
    internal sealed class WindowDeviceConfigurationViewModel : WindowStandardConfigurationViewModel
    {
        private readonly Device device;
        private readonly DispatcherTimer clockTimer;
        private string deviceName;
        private DateTime deviceClock;


        public WindowDeviceConfigurationViewModel(Device device) : base(device.Config)
        {
            // A DispatcherTimer ticks on its dispatcher's thread, so the property updates need no
            // marshalling. It runs until Shutdown.
            clockTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            clockTimer.Tick += ClockTimer_Tick;
            clockTimer.Start();

            this.device = device;

            DeviceName = device.Name;
            DeviceClock = device.Clock;
        }

        public string DeviceName
        {
            get
            {
                return deviceName;
            }
            set
            {
                SetProperty(ref deviceName, value);
            }
        }

        public DateTime DeviceClock
        {
            get
            {
                return deviceClock;
            }
            private set
            {
                SetProperty(ref deviceClock, value);
            }
        }

        protected override void SetDefaultsEx()
        {
            DeviceName = "MostraLog";
        }

        protected override void StoreConfigEx()
        {
            device.Name = DeviceName;
        }

        protected override async Task<bool> SaveEx()
        {
            // device.SaveConfiguration runs on the thread pool, and its result is returned
            // unchanged.
            var result = await Task.Run(() => device.SaveConfiguration());
            return result;
        }

        protected override void Shutdown()
        {
            clockTimer.Stop();
            clockTimer.Tick -= ClockTimer_Tick;
        }

        private void UpdateDeviceClock()
        {
            // The shown clock follows the device's own clock, which the polling timer reads.
            DeviceClock = device.Clock;
        }

        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            this.UpdateDeviceClock();

            if (!device.IsConnected)
            {
                // Once the device is no longer connected, the dialog is asked to close.
                this.CloseTrigger = true;
            }
        }
    }
}
