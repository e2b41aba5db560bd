using Cyviria.MostraLog.Properties;

using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cyviria.MostraLog
{
    /// <summary>
    /// Gives the texts of <see cref="Resources"/> in the language the user selected.
    /// </summary>
    internal static class Localization
    {
        private static readonly CultureInfo[] Languages = { new CultureInfo("en"), new CultureInfo("de") };

        /// <summary>
        /// Raised after <see cref="SelectLanguage"/> changed the language, so the views can swap their texts.
        /// </summary>
        public static event EventHandler LanguageChanged;

        public static IReadOnlyList<CultureInfo> AvailableLanguages { get { return Languages; } }

        public static CultureInfo CurrentLanguage { get; private set; } = Languages[0];

        public static string GetValue(string key)
        {
            return Resources.ResourceManager.GetString(key, CurrentLanguage);
        }

        /// <summary>
        /// Selects a language by its index in <see cref="AvailableLanguages"/>; an unknown index selects the first.
        /// </summary>
        public static void SelectLanguage(int index)
        {
            CurrentLanguage = Languages[index >= 0 && index < Languages.Length ? index : 0];
            Resources.Culture = CurrentLanguage;
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
