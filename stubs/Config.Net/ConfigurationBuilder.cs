// Stand-in for the Config.Net package, which NuGet does not serve here. It holds only what the
// resolver calls: [Option(DefaultValue = …)] and an INI-file-backed implementation of a settings
// interface, built with ConfigurationBuilder<T>().UseIniFile(path, throwIfNotFound).Build().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Config.Net
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public object DefaultValue { get; set; }
    }

    public class ConfigurationBuilder<T> where T : class
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the file's Name=Value lines; comment (; or #) and [section] lines are skipped.
        /// </summary>
        public ConfigurationBuilder<T> UseIniFile(string path, bool throwIfNotFound = false)
        {
            if (!File.Exists(path))
            {
                if (throwIfNotFound) throw new FileNotFoundException("Configuration file not found", path);
                return this;
            }

            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                var separator = line.IndexOf('=');
                if (line.StartsWith(';') || line.StartsWith('#') || line.StartsWith('[') || separator <= 0) continue;
                _values[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }

            return this;
        }

        public T Build()
        {
            var proxy = DispatchProxy.Create<T, ConfigurationProxy>();
            ((ConfigurationProxy)(object)proxy).Values = _values;
            return proxy;
        }
    }

    /// <summary>
    /// Answers each property of the interface from the file, else its option default, else the
    /// type's default. Setters keep the value in memory.
    /// </summary>
    public class ConfigurationProxy : DispatchProxy
    {
        internal Dictionary<string, string> Values;
        private readonly Dictionary<string, object> _assigned = new();

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var name = targetMethod.Name[4..];
            if (targetMethod.Name.StartsWith("set_"))
            {
                _assigned[name] = args[0];
                return null;
            }

            if (_assigned.TryGetValue(name, out var assigned)) return assigned;

            var property = targetMethod.DeclaringType.GetProperty(name);
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (Values.TryGetValue(name, out var text) && (text.Length > 0 || type == typeof(string)))
            {
                return type.IsEnum
                    ? Enum.Parse(type, text, ignoreCase: true)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            var defaultValue = property.GetCustomAttribute<OptionAttribute>()?.DefaultValue;
            return defaultValue ?? (property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
        }
    }
}
