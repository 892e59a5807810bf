using NiceIO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Unity.Options
{
    /// <summary>
    /// Marks a static class whose public static fields are command-line options.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProgramOptionsAttribute : Attribute
    {
    }

    /// <summary>
    /// An assembly whose option types may be collected: the program's own or one embedded in it as a resource.
    /// </summary>
    public class OptionsAssembly
    {
        readonly Assembly assembly;

        public OptionsAssembly(Assembly assembly)
        {
            this.assembly = assembly;
        }

        public string Name => assembly.GetName().Name;

        public Type[] GetTypes()
        {
            return assembly.GetTypes();
        }
    }

    public static class OptionsHelpers
    {
        // Parses the values of option types that the plain parser does not know; null when the type is not handled.
        public static object CommonCustomOptionParser(Type type, string value)
        {
            return type == typeof(NPath) ? value.ToNPath() : null;
        }
    }

    public static class OptionsParser
    {
        public static bool HelpRequested(string[] args)
        {
            return args.Any(a => a == "--help" || a == "-h" || a == "/?");
        }

        // An option's name is its field's name in lower-case words joined by '-': ConvertToCpp is convert-to-cpp.
        public static string OptionNameFor(FieldInfo field)
        {
            return Regex.Replace(field.Name, "(?<=[a-z0-9])(?=[A-Z])", "-").ToLowerInvariant();
        }

        static IEnumerable<FieldInfo> OptionFields(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => !f.IsLiteral && !f.IsInitOnly);
        }

        public static void DisplayHelp(Type[] types)
        {
            Console.WriteLine("Options:");
            foreach (var field in types.SelectMany(OptionFields))
            {
                var elementType = field.FieldType.IsArray ? field.FieldType.GetElementType() : field.FieldType;
                var value = elementType == typeof(bool) ? "" : "=<" + elementType.Name.ToLowerInvariant() + ">";
                Console.WriteLine("  --{0}{1}{2}", OptionNameFor(field), value, field.FieldType.IsArray ? " (repeatable)" : "");
            }
        }

        /// <summary>
        /// Sets the options that the arguments name and returns the arguments it did not consume.
        /// </summary>
        public static IEnumerable<string> Prepare(string[] args, Type[] types, Func<Type, string, object> customParser)
        {
            var fields = types.SelectMany(OptionFields).ToDictionary(OptionNameFor);
            var remaining = new List<string>();
            foreach (var arg in args)
            {
                FieldInfo field;
                var separator = arg.IndexOf('=');
                var name = arg.StartsWith("--") ? (separator < 0 ? arg.Substring(2) : arg.Substring(2, separator - 2)) : null;
                if (name == null || !fields.TryGetValue(name, out field))
                {
                    remaining.Add(arg);
                    continue;
                }

                var elementType = field.FieldType.IsArray ? field.FieldType.GetElementType() : field.FieldType;
                if (separator < 0 && elementType != typeof(bool))
                {
                    remaining.Add(arg);
                    continue;
                }

                var value = separator < 0 ? true : ParseValue(elementType, arg.Substring(separator + 1), customParser);
                if (field.FieldType.IsArray)
                {
                    var current = (IList)field.GetValue(null) ?? Array.CreateInstance(elementType, 0);
                    var values = Array.CreateInstance(elementType, current.Count + 1);
                    current.CopyTo(values, 0);
                    values.SetValue(value, current.Count);
                    value = values;
                }
                field.SetValue(null, value);
            }
            return remaining;
        }

        static object ParseValue(Type type, string value, Func<Type, string, object> customParser)
        {
            var custom = customParser(type, value);
            if (custom != null)
                return custom;
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Collects the option types of the assembly and, when asked, of the assemblies embedded in it as resources.
        /// </summary>
        public static Type[] LoadOptionTypesFromAssembly(Assembly assembly, bool includeEmbedded, Func<OptionsAssembly, bool> filter, Func<OptionsAssembly, Type[]> getTypes)
        {
            var assemblies = new List<OptionsAssembly> { new OptionsAssembly(assembly) };
            if (includeEmbedded)
            {
                foreach (var resource in assembly.GetManifestResourceNames().Where(r => r.EndsWith(".dll")))
                {
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    using (var bytes = new MemoryStream())
                    {
                        stream.CopyTo(bytes);
                        assemblies.Add(new OptionsAssembly(Assembly.Load(bytes.ToArray())));
                    }
                }
            }
            return assemblies.Where(filter).SelectMany(getTypes).Where(t => t.IsDefined(typeof(ProgramOptionsAttribute), false)).ToArray();
        }
    }
}
