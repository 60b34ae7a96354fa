// Stands in for BepInEx's configuration, which can't be had here: a setting takes the value its
// file holds (invariant culture), else its default, kept within its acceptable range, and the file
// is written anew with each bound setting, its description and default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        /// <summary>Raw values by "section\nkey", as the file held them when it was opened.</summary>
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        /// <summary>The text written for each bound setting, with its section, in binding order.</summary>
        private readonly List<KeyValuePair<string, string>> written = new List<KeyValuePair<string, string>>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#"))
                    fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (fileValues.TryGetValue(section + "\n" + key, out string text))
            {
                // Only a FormatException is caught here, so a file value that overflows T or
                // cannot be converted to it throws; BepInEx instead logs a warning and keeps the
                // default.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var range = configDescription.AcceptableValues;
            if (range != null) value = (T)range.Clamp(value);

            var block = new StringBuilder();
            block.AppendLine("## " + configDescription.Description);
            block.AppendLine("# Setting type: " + typeof(T).Name);
            block.AppendLine("# Default value: " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            if (range != null) block.AppendLine("# " + range.ToDescriptionString());
            block.AppendLine(key + " = " + Convert.ToString(value, CultureInfo.InvariantCulture));
            written.Add(new KeyValuePair<string, string>(section, block.ToString()));
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var group in written.GroupBy(pair => pair.Key))
            {
                text.AppendLine("[" + group.Key + "]");
                foreach (var pair in group) text.AppendLine().Append(pair.Value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Read-only in this stub; BepInEx's ConfigEntry also lets Value be set and clamps the new
        /// value to the acceptable range.
        /// </summary>
        public T Value { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        /// <summary>
        /// This stub accepts any pair of bounds, whereas BepInEx's AcceptableValueRange throws when
        /// the minimum is not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "Acceptable value range: From " + Convert.ToString(min, CultureInfo.InvariantCulture)
                + " to " + Convert.ToString(max, CultureInfo.InvariantCulture);
        }
    }
}
