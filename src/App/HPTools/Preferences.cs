using System.Configuration;

namespace Com.HP.App.HPTools
{
    /// <summary>
    /// The program's settings, from the appSettings of its config file.
    /// </summary>
    public static class Preferences
    {
        /// <summary>
        /// Returns the setting's value, or string.Empty when it is absent.
        /// </summary>
        public static string GetValue(string name)
        {
            return ConfigurationManager.AppSettings[name] ?? string.Empty;
        }
    }
}
