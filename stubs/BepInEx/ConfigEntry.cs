// Stand-in for BepInEx's ConfigEntry<T> so the plug-in runs outside the game.
using System;

namespace BepInEx.Configuration
{
    /// <summary>What every entry of a ConfigFile shares, whatever its value type.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }
        internal abstract string Serialized { get; }
        internal abstract void SetSerialized(string text);
    }

    /// <summary>One setting. Setting a different Value rewrites the config file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        internal T DefaultValue { get; }

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        internal override Type SettingType => typeof(T);
        internal override string DefaultText => ConfigFile.ToText(DefaultValue);
        internal override string Serialized => ConfigFile.ToText(value);

        internal override void SetSerialized(string text)
        {
            // An unreadable value in the file falls back to the default, as BepInEx does.
            try { value = (T)ConfigFile.FromText(text, typeof(T)); }
            catch (Exception) { value = DefaultValue; }
        }
    }
}
