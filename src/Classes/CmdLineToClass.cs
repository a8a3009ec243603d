/*
 * Fills a target's public instance properties by reflection from arguments of the form /name or
 * /name=value; arguments without a leading slash are skipped and unknown names are only logged.
 */
using System;
using System.Reflection;

namespace Garranix.Classes
{
    public static class CmdLineToClass
    {
        /// <summary>
        /// Sets the members of target from the arguments: /name sets a bool member, /name=value a
        /// string member (quotes removed); names are case-insensitive.
        /// </summary>
        public static T ParseArguments<T>(string[] args, T target)
        {
            foreach (string arg in args)
            {
                if (!arg.StartsWith("/")) continue;
                int equals = arg.IndexOf('=');
                // The name ends at the first '=', so "/Domain=a=b" gives name Domain and value
                // "a=b".
                string name = equals < 0 ? arg.Substring(1) : arg.Substring(1, equals - 1);
                PropertyInfo property = typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    TheLog.WriteLine(LogType.Warning, "Unknown argument: /{0}", name);
                }
                else if (property.PropertyType == typeof(bool))
                {
                    // A bool member only ever gets true, whatever follows an '='.
                    property.SetValue(target, true, null);
                }
                else if (equals >= 0)
                {
                    // Trim removes every leading and trailing quote; a string member given without
                    // '=' keeps its value.
                    property.SetValue(target, arg.Substring(equals + 1).Trim('"'), null);
                }
            }
            return target;
        }
    }
}
