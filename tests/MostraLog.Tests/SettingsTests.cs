/*
 * Tests ApplicationSettings loading and saving, and Localization switching language. Both run in a
 * non-parallel collection because they touch process-wide state. Each settings step runs in a new
 * AppDomain through InNewDomain and passes its result back in the domain data slot "r", so every
 * step starts without a settings instance in memory. The file test goes through missing, saved and
 * broken settings files in turn.
 */
using System;
using System.ComponentModel;
using System.IO;
using Cyviria.MostraLog;
using Cyviria.MostraLog.Model;
using Xunit;

namespace MostraLog.Tests
{
    /// <summary>Runs alone, after the parallel tests: it changes the language and the settings file.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class SharedStateCollection
    {
        /// <summary>
        /// The name ties the Collection attribute on SettingsTests to this definition.
        /// </summary>
        public const string Name = "Shared state";
    }

    [Collection(SharedStateCollection.Name)]
    public class SettingsTests
    {
        // This assembly's App.config gives the SettingsFilePath through this variable, in a folder not yet made.
        static readonly string Home = Path.Combine(Path.GetTempPath(), "MostraLogSettingsTest");
        /// <summary>
        /// Where the settings are expected to be saved under Home.
        /// </summary>
        static readonly string SettingsFile = Path.Combine(Home, "MostraLog", "MostraLogSettings.xml");

        /// <summary>
        /// The instance read in the new domain crosses back to the test's domain through GetData.
        /// </summary>
        static void Read() => AppDomain.CurrentDomain.SetData("r", ApplicationSettings.Current);

        static void Edit()
        {
            var s = ApplicationSettings.Current;
            s.LanguageIndex = 1;
            s.TemperatureUnit = TemperatureUnit.Fahrenheit;
            s.StandardConfiguration.RecordingInterval = 30;
            // Save's result goes back through "r"; the test expects true.
            AppDomain.CurrentDomain.SetData("r", s.Save());
        }

        // ApplicationSettings keeps its instance in a static field, so each step runs in a new domain.
        static object InNewDomain(CrossAppDomainDelegate step)
        {
            // Copying the current setup information gives the new domain the same configuration
            // file and base folder.
            var domain = AppDomain.CreateDomain("settings", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(step);
                return domain.GetData("r");
            }
            finally
            {
                // Unloading in finally drops the static settings instance with the domain.
                AppDomain.Unload(domain);
            }
        }

        static void AssertDefaults(ApplicationSettings s)
        {
            Assert.Equal(0, s.LanguageIndex);
            Assert.Equal(TemperatureUnit.Celsius, s.TemperatureUnit);
            Assert.True(s.DownloadedDataAutoView);
            // The defaults that a missing or unreadable file must give.
            Assert.Equal(5, s.StandardConfiguration.RecordingInterval);
        }

        [Fact]
        public void SavesAtExpandedConfiguredPathAndReadsBack_MissingOrBrokenFileGivesDefaults()
        {
            // Set in the process, so the new domains see the same value.
            Environment.SetEnvironmentVariable("MOSTRALOG_TEST_HOME", Home);
            // Deleting the folder makes the first read find no file.
            if (Directory.Exists(Home))
                Directory.Delete(Home, true);
            try
            {
                AssertDefaults((ApplicationSettings)InNewDomain(Read));

                Assert.True((bool)InNewDomain(Edit));
                Assert.True(File.Exists(SettingsFile));
                var s = (ApplicationSettings)InNewDomain(Read);
                Assert.Equal(1, s.LanguageIndex);
                Assert.Equal(TemperatureUnit.Fahrenheit, s.TemperatureUnit);
                Assert.Equal(30, s.StandardConfiguration.RecordingInterval);

                // Cut-off XML must give defaults instead of an exception or partial values.
                File.WriteAllText(SettingsFile, "<ApplicationSettings><LanguageIndex>1</Lang");
                AssertDefaults((ApplicationSettings)InNewDomain(Read));
            }
            finally
            {
                Directory.Delete(Home, true);
            }
        }

        [Fact]
        public void SelectLanguageSwitchesTexts()
        {
            var changes = 0;
            EventHandler counter = (s, e) => changes++;
            // The Description on RequiredDataType.Temperature is read through reflection; its text
            // follows the selected language.
            var temperature = (DescriptionAttribute)Attribute.GetCustomAttribute(
                typeof(RequiredDataType).GetField(nameof(RequiredDataType.Temperature)), typeof(DescriptionAttribute));
            Localization.LanguageChanged += counter;
            try
            {
                Assert.Equal("Please wait...", Localization.GetValue("stringWait"));
                // Index 1 selects German; index 2 brings back the English texts.
                Localization.SelectLanguage(1);
                Assert.Equal("de", Localization.CurrentLanguage.Name);
                Assert.Equal("Bitte warten ...", Localization.GetValue("stringWait"));
                Assert.Equal("Temperatur", temperature.Description);
                Localization.SelectLanguage(2);
                Assert.Equal("Please wait...", Localization.GetValue("stringWait"));
                Assert.Equal("Temperature", temperature.Description);
                // Each of the two switches raises LanguageChanged once.
                Assert.Equal(2, changes);
            }
            finally
            {
                Localization.LanguageChanged -= counter;
                // Returns to language 0 so later tests see the English texts.
                Localization.SelectLanguage(0);
            }
        }
    }
}
