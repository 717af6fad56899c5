// Stand-in for BepInEx's ConfigEntry, ConfigDefinition, ConfigDescription and SettingChangedEventArgs: written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// The definition is passed in but not kept in this stub, unlike BepInEx, whose
        /// ConfigEntryBase exposes it as Definition.
        /// </summary>
        private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal string GetSerializedValue()
        {
            return ValueText.ToText(BoxedValue);
        }

        // Text that does not parse as the setting's type is ignored. notify = false sets without events or saving.
        internal void SetSerializedValue(string text, bool notify)
        {
            if (!ValueText.TryParse(text, SettingType, out object value))
            {
                return;
            }
            if (notify)
            {
                BoxedValue = value;
            }
            else
            {
                SetQuietly(value);
            }
        }

        private protected abstract void SetQuietly(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T current;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            current = Clamp(defaultValue);
        }

        // Out-of-range values are clamped; a real change raises the file's SettingChanged and saves it.
        public T Value
        {
            get => current;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(current, clamped))
                {
                    return;
                }
                current = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private protected override void SetQuietly(object value)
        {
            current = Clamp((T)value);
        }

        private T Clamp(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Only a null section or key is refused here; BepInEx also throws ArgumentException for a
        /// section or key holding characters its config file format can't store.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The changed setting is ignored in this stub; BepInEx hands it on as ChangedSetting.
        /// </summary>
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
        }
    }

    // Setting values as file text: strings, bools, enums and numbers (numbers in InvariantCulture).
    internal static class ValueText
    {
        internal static bool Supports(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum
                || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type));
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case bool flag:
                    return flag ? "true" : "false";
                case Enum _:
                    return value.ToString();
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            if (type == typeof(bool))
            {
                bool ok = bool.TryParse(text, out bool flag);
                value = flag;
                return ok;
            }
            if (type.IsEnum)
            {
                return Enum.TryParse(type, text, true, out value);
            }
            if (type == typeof(float))
            {
                bool ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float single);
                value = single;
                return ok;
            }
            if (type == typeof(double))
            {
                bool ok = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number);
                value = number;
                return ok;
            }
            try
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
