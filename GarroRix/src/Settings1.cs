/*
 * Exposes one user-scoped string setting, nextAvailableDeviceID, through a single shared instance;
 * a read gives SWD001 until another value is stored, and a set changes the value only in memory
 * until Save is called on the instance.
 */
namespace GarroRix
{
    /// <summary>
    /// The service's user settings, kept between runs by the framework's settings provider.
    /// </summary>
    internal sealed class Settings1 : System.Configuration.ApplicationSettingsBase
    {
        private static Settings1 defaultInstance = (Settings1)System.Configuration.ApplicationSettingsBase.Synchronized(new Settings1());

        public static Settings1 Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [System.Configuration.UserScopedSetting()]
        [System.Configuration.DefaultSettingValue("SWD001")]
        public string nextAvailableDeviceID
        {
            get
            {
                return (string)this["nextAvailableDeviceID"];
            }
            set
            {
                this["nextAvailableDeviceID"] = value;
            }
        }
    }
}
