/*
 * Settings[key] reads the appSetting section of the currently loaded YAML on each access, so a
 * reload changes later results. A missing key throws.
 */
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Settings
{
    public enum WEBSITE_SETTING
    {
        DorrevioServiceAccount,
        DorrevioServicePassword
    }

    public class AppSetting
    {
        ///<summary>
        /// The appSetting section of the loaded configuration.
        ///</summary>
        public static readonly AppSetting Settings = new AppSetting();

        public string this[string key]
        {
            get { return YamlConfManager.GetScalarValue("appSetting", key); }
        }
    }
}
