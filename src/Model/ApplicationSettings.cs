/*
 * Holds the user's preferences as one process-wide instance, read from an XML file on first use,
 * with built-in defaults when that read fails. Current takes a lock and, while no instance exists,
 * tries LoadSettings once; it builds a default object only if that returns false. LoadSettings and
 * Save both find the file through GetFileName, which reads the path from the application's
 * localConfig section. Defaults are not written back to disk until a caller runs Save.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;

namespace Cyviria.MostraLog.Model
{
    [Serializable]
    [XmlRoot]
    public sealed class ApplicationSettings
    {
        private const string SettingsFileName = "MostraLogSettings.xml";

        private static readonly object SyncObject = new object();

        private static ApplicationSettings instance;

        /// <summary>
        /// XmlSerializer creates the object through this constructor before it applies the file's
        /// elements, so any element absent from the file keeps the default set here.
        /// </summary>
        private ApplicationSettings()
        {
            this.LanguageIndex = 0;
            this.DownloadTarget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MostraLog");
            this.AbsoluteHumidityMode = false;
            this.TemperatureUnit = TemperatureUnit.Celsius;
            this.DownloadedDataAutoView = true;
            this.StandardConfiguration = new DeviceConfiguration();
            this.WindowPlacement = "0/0/0;0/1920;1080/100;100;1440;810";
        }

        public static ApplicationSettings Current
        {
            get
            {
                // The lock also stops two threads from loading the file at the same time on first
                // access; every later call still takes it.
                lock (SyncObject)
                {
                    // Since the constructor is private, we have to create the instance from within the parent class.
                    if (instance == null && !LoadSettings())
                        instance = new ApplicationSettings();
                    return instance;
                }
            }
        }

        [XmlElement]
        public string DownloadTarget { get; set; }

        [XmlElement]
        public int LanguageIndex { get; set; }

        [XmlElement]
        public bool AbsoluteHumidityMode { get; set; }

        [XmlElement]
        public bool DownloadedDataAutoView { get; set; }

        [XmlElement]
        public TemperatureUnit TemperatureUnit { get; set; }

        [XmlElement]
        public string WindowPlacement { get; set; }

        [XmlElement]
        public DeviceConfiguration StandardConfiguration { get; set; }

        /// <summary>
        /// Replaces the whole settings file, creating its folder first. Any failure returns false instead of throwing.
        /// </summary>
        public Boolean Save()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ApplicationSettings));
                string fileName = GetFileName();
                _ = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                // FileMode.Create truncates an existing file, and FileShare.None keeps other
                // readers out while it is written.
                using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, this);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The path comes from the "SettingsFilePath" entry of the localConfig section, with its
        /// environment variables expanded. A missing section or entry makes this throw, and both
        /// callers catch it.
        /// </summary>
        private static String GetFileName()
        {
            var localSettings = (LocalConfigSection)ConfigurationManager.GetSection(LocalConfigSection.SectionName);
            return Environment.ExpandEnvironmentVariables(localSettings.Instances["SettingsFilePath"].Value);
        }

        /// <summary>
        /// Sets instance directly on success. On any failure, such as no file, unreadable XML or a
        /// missing config entry, it returns false and leaves instance unchanged.
        /// </summary>
        private static Boolean LoadSettings()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ApplicationSettings));
                using (FileStream stream = new FileStream(GetFileName(), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    instance = (ApplicationSettings)serializer.Deserialize(stream);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
