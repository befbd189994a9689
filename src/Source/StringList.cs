using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace Automatics.ModUtils
{
    /// <summary>
    /// A list of strings as a setting, written to the config file as "a, b, c".
    /// </summary>
    internal sealed class StringList : List<string>
    {
        public StringList()
        {
        }

        public StringList(IEnumerable<string> collection) : base(collection)
        {
        }

        [AutomaticsInitializerAttribute(0)]
        private static void RegisterConverter()
        {
            TomlTypeConverter.AddConverter(typeof(StringList), new TypeConverter
            {
                ConvertToString = (value, type) => string.Join(", ", (StringList)value),
                ConvertToObject = (text, type) => new StringList(text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)),
            });
        }
    }
}
