using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using Dratavo;
using Dratavo.FenlaLia.Common.Properties;

namespace WPF.Themes
{
    /// <summary>
    /// Applies themes from the theme pack (Dratavo.FenlaLia.ThemePack.dll in the data folder) to the
    /// application's resources. A theme is a loose XAML ResourceDictionary embedded in the pack as
    /// a manifest resource named "&lt;name&gt;.xaml" (or ending in ".&lt;name&gt;.xaml"); user themes go by
    /// name, campaign themes by token. Call on the UI thread.
    /// </summary>
    public static class ThemeManager
    {
        private static readonly string _themePackFilename = Path.Combine(Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dratavo"), "FenlaLia"), "Dratavo.FenlaLia.ThemePack.dll");
        private static Assembly _themePack;
        private static ResourceDictionary _applied;
        private static Theme _currentTheme = new Theme(string.Empty, null);

        public static Theme CurrentTheme { get { return _currentTheme; } }

        public static void SafelyApplyUserTheme()
        {
            try
            {
                string name = Settings.Default.Theme;
                Apply(name, new Theme(name, null));
            }
            catch (Exception ex)
            {
                Logger.Log("ThemeManager - Unable to apply the user theme: {0}", ELogLevel.Error, ex.Message);
            }
        }

        public static void SafelyApplyCampaignTheme(string themeToken)
        {
            try
            {
                Apply(themeToken, new Theme(themeToken, themeToken));
            }
            catch (Exception ex)
            {
                Logger.Log("ThemeManager - Unable to apply campaign theme {0}: {1}", ELogLevel.Error, themeToken, ex.Message);
            }
        }

        /// <summary>
        /// Loads the pack anew (from its bytes, so a replaced file is picked up) and re-applies the current theme.
        /// </summary>
        public static void ReloadThemePack()
        {
            try
            {
                _themePack = File.Exists(_themePackFilename) ? Assembly.Load(File.ReadAllBytes(_themePackFilename)) : null;
                Theme current = _currentTheme;
                Apply(current.ThemeToken ?? current.ThemeName, current);
            }
            catch (Exception ex)
            {
                Logger.Log("ThemeManager - Unable to reload the theme pack: {0}", ELogLevel.Error, ex.Message);
            }
        }

        private static void Apply(string resourceName, Theme theme)
        {
            if (_themePack == null && File.Exists(_themePackFilename))
                _themePack = Assembly.Load(File.ReadAllBytes(_themePackFilename));

            ResourceDictionary dictionary = null;
            string manifestName = _themePack == null || string.IsNullOrEmpty(resourceName) ? null : _themePack.GetManifestResourceNames()
                .FirstOrDefault(n => n.Equals(resourceName + ".xaml", StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith("." + resourceName + ".xaml", StringComparison.OrdinalIgnoreCase));
            if (manifestName != null)
            {
                using (Stream stream = _themePack.GetManifestResourceStream(manifestName))
                {
                    dictionary = (ResourceDictionary)XamlReader.Load(stream);
                }
            }

            // Without a matching theme the application falls back to its own default look.
            ResourceDictionary resources = Application.Current.Resources;
            if (_applied != null) resources.MergedDictionaries.Remove(_applied);
            _applied = dictionary;
            if (dictionary != null) resources.MergedDictionaries.Add(dictionary);
            _currentTheme = theme;
        }
    }
}
