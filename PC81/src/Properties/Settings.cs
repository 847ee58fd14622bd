using System.Configuration;

namespace PC81.Properties
{
    /// <summary>
    /// Program settings, kept in PC81.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        // Адрес сервера обновлений
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://updates.example/upload/update_PC81/")]
        public string UpdateServer
        {
            get { return (string)this["UpdateServer"]; }
        }
    }
}
