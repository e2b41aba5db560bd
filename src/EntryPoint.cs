using Cyviria.MostraLog.Model;
using Cyviria.MostraLog.Services;
using Cyviria.MostraLog.ViewModel;

using log4net;
using log4net.Config;

using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Cyviria.MostraLog
{
    /// <summary>
    /// Starts the program: logging, the saved language, then the main window.
    /// </summary>
    internal static class EntryPoint
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(EntryPoint));

        /// <summary>
        /// The log file, in the user's local application data; the support request packs the *.xlog files of its folder.
        /// </summary>
        public static string GetLogFileName()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MostraLog", "MostraLog.xlog");
        }

        [STAThread]
        public static void Main()
        {
            GlobalContext.Properties["LogFileName"] = GetLogFileName();
            _ = XmlConfigurator.Configure();
            Logger.Info("Starting");

            var app = new App();
            app.InitializeComponent();
            Localization.LanguageChanged += (sender, e) => ApplyLanguage(app);
            Localization.SelectLanguage(ApplicationSettings.Current.LanguageIndex);

            // The view models' commands capture this context to raise their changes on the UI thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            var viewModel = new MainWindowViewModel();
            var window = new MainWindow { DataContext = viewModel };
            UserInteractionService.Instance.Register(window, viewModel);
            _ = app.Run(window);
        }

        /// <summary>
        /// Puts the texts of the selected language into the application's resources, where the views
        /// find them as dynamic resources.
        /// </summary>
        private static void ApplyLanguage(Application app)
        {
            var texts = Properties.Resources.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.InvariantCulture, true, true);
            foreach (System.Collections.DictionaryEntry entry in texts)
                app.Resources[entry.Key] = Localization.GetValue((string)entry.Key);
        }
    }
}
