using System.Collections.Generic;
using System.IO;
using YamlDotNet.Serialization;

namespace Dorrevio.Net.Utility
{
    ///<summary>
    /// The program's YAML configuration: sections of key/value settings.
    ///</summary>
    public static class YamlConfManager
    {
        /// <summary>
        /// This is null until loaded, and any lookup before then throws.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> mConfiguration;

        ///<summary>
        /// Reads the configuration from the YAML file at path.
        ///</summary>
        public static void LoadYamlConfiguration(string path)
        {
            using (ScopeLog Scope = new ScopeLog())
            {
                // Each load replaces the whole configuration. Every top-level value must be a
                // mapping of scalars, or deserializing throws.
                mConfiguration = new DeserializerBuilder().Build()
                    .Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
            }
        }

        ///<summary>
        /// The value of key in section.
        ///</summary>
        public static string GetScalarValue(string section, string key)
        {
            // A missing section or key throws KeyNotFoundException.
            return mConfiguration[section][key];
        }

        ///<summary>
        /// The value named "section:key".
        ///</summary>
        public static string Get(string name)
        {
            // Splits at the first ':' only: "appSetting:a:b" gives section appSetting and key
            // "a:b". A name with no colon throws on parts[1].
            string[] parts = name.Split(':', 2);
            return GetScalarValue(parts[0], parts[1]);
        }
    }
}
