/*
 * Provides model helper extensions: finding or creating the FriendlyName entry in a dictionary of
 * ExpandoObject, building ids from a parent's name or id plus an index, validating and trimming
 * strings, and adding or removing InOut items by building new arrays.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace TaldaZa.Models
{
    internal static class ExtensionMethods
    {
        public static string FriendlyName { get; internal set; } = "asm1.4";

        /// <summary>
        /// Mutates the dictionary. The key is FriendlyName lower-cased, and a missing entry is
        /// either moved from the first-letter-lowered key or created empty, so later calls find it
        /// directly. For example, FriendlyName FooBar looks up foobar, then fooBar.
        /// </summary>
        internal static ExpandoObject GetValue(this Dictionary<string, ExpandoObject> value)
        {
            var key = ExtensionMethods.FriendlyName.ToLower();

            // Moves data stored under a key with only the first letter lowered to the lower-case key.
            if (!value.ContainsKey(key))
            {
                var alt_key = char.ToLower(ExtensionMethods.FriendlyName[0]) + ExtensionMethods.FriendlyName.Substring(1);
                if (value.ContainsKey(alt_key))
                {
                    value.Add(key, value[alt_key]);
                    value.Remove(alt_key);
                }
                else
                {
                    value.Add(key, new ExpandoObject());
                }
            }

            return value[key];
        }

        /// <summary>
        /// Returns null unless index has a value and the parent part is non-null. A Port uses its
        /// parent's Id, while a Node appends a colon, so parent A with index 3 gives A::3.
        /// </summary>
        internal static string GetId(this object value, int? index)
        {
            if (index.HasValue)
            {
                string parentname = value switch
                {
                    Process p => p.Parent?.Name,
                    Node n => n.Parent?.Name + ":",
                    Port p => p.Parent?.Id,
                    Station s => s.Parent?.Name,
                    _ => null
                };

                if (parentname != null)
                {
                    return $"{parentname}:{index}";
                }
            }

            return null;
        }

        internal static string ValidateNotNullorWhiteSpace(this string value, string error)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentNullException(error);
            }

            return value.Trim();
        }

        internal static InOut[] Add(this InOut[] value, InOut item)
        {
            var list = value.ToList();
            list.Add(item);

            return list.ToArray();
        }

        internal static InOut[] Remove(this InOut[] value, InOut item)
        {
            return value.Where(x => x != item).ToArray();
        }
    }
}
