// Stand-in for the Skyline message library: error codes, query entries and the configuration
// sections that the configuration manager would send.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.Skyline.SkylineMessageLibrary
{
    public static class WebServicesErrorCodes
    {
        public const string Unauthorized = "WebServices.Unauthorized";
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.CommonMessageBusDefinitions
{
    public enum QueryOperator
    {
        Equal
    }

    public class StringQueryEntry
    {
        public QueryOperator Operation { get; set; }
        public string Value { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class SectionKeyValues
    {
        public SectionKeyValues(string name, Dictionary<string, string> keyValues)
        {
            Name = name;
            KeyValues = keyValues;
        }

        public string Name { get; }
        public Dictionary<string, string> KeyValues { get; }
    }

    public static class ConfigurationManagerService
    {
        /// <summary>
        /// Gets the key/values of the named section, or null when there is none.
        /// </summary>
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
        {
            return sections?.FirstOrDefault(s => s.Name == name)?.KeyValues;
        }

        public static string GetValue(Dictionary<string, string> section, string key, string defaultValue)
        {
            return section != null && section.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static double GetValue(Dictionary<string, string> section, string key, double defaultValue)
        {
            var value = GetValue(section, key, null);
            return value == null ? defaultValue : double.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
