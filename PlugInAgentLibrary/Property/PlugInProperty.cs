/*
 * Stores named settings in four dictionaries, split by value type. Add parses the text value
 * according to a type name that is matched without regard to case. Each getter reads only its own
 * dictionary and returns null when the key is absent.
 */
using System;
using System.Collections.Generic;

namespace PlugInAgentLibrary.Property
{
    public sealed class PlugInProperty
    {

        public Dictionary<string, bool> BoolProperties { get; private set; }
        public Dictionary<string, string> StrProperties { get; private set; }
        public Dictionary<string, double> DblProperties { get; private set; }
        public Dictionary<string, int> IntProperties { get; private set; }

        public PlugInProperty()
        {
            BoolProperties = new Dictionary<string, bool>();
            StrProperties = new Dictionary<string, string>();
            DblProperties = new Dictionary<string, double>();
            IntProperties = new Dictionary<string, int>();
        }

        /// <summary>
        /// The type name is upper-cased first, so "Double" and "DOUBLE" match. INT and INTEGER are
        /// synonyms, as are BOOL and BOOLEAN. Any other type, including STRING, SELECT and REGEX,
        /// stores the raw string. Adding a key again under the same type overwrites it.
        /// </summary>
        public void Add(string key, string type, string value)
        {
            switch (type.ToUpper())
            {
                case "DOUBLE":
                    // double.Parse and the other parsers throw FormatException on text they cannot
                    // read, for example type "int" with value "1.5".
                    DblProperties[key] = double.Parse(value);
                    break;
                case "INT":
                case "INTEGER":
                    IntProperties[key] = int.Parse(value);
                    break;
                case "BOOL":
                case "BOOLEAN":
                    BoolProperties[key] = bool.Parse(value);
                    break;
                case "STRING":
                case "SELECT":
                case "REGEX":
                default:
                    StrProperties[key] = value;
                    break;
            }
        }

        public bool? GetBoolProperty(string name)
        {
            return BoolProperties.ContainsKey(name) ? BoolProperties[name] : (bool?)null;
        }

        public string GetStringProperty(string name)
        {
            return StrProperties.ContainsKey(name) ? StrProperties[name] : null;
        }

        public double? GetDoubleProperty(string name)
        {
            return DblProperties.ContainsKey(name) ? DblProperties[name] : (double?)null;
        }

        public int? GetIntProperty(string name)
        {
            return IntProperties.ContainsKey(name) ? IntProperties[name] : (int?)null;
        }

    }
}
