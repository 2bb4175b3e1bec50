// Stand-in for the game's settings (YARG.Settings, its metadata and setting types, the settings
// menu and the pause quick settings): a plain stand-in with the Sound tab and the settings that
// src/ reaches. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using YARG.Localization;
using YARG.Settings.Metadata;
using YARG.Settings.Types;

namespace YARG.Settings
{
    public sealed class SettingsContainer
    {
        /// <summary>
        /// Output channels are 1-based; -1 is unset.
        /// </summary>
        public IntSetting OutputChannelDefault { get; } = new(-1);
        public IntSetting OutputChannelMetronome { get; } = new(-1);

        public VolumeSetting GuitarVolume { get; } = new(1f, null);
        public VolumeSetting DrumsVolume { get; } = new(1f, null);
        public VolumeSetting VocalsVolume { get; } = new(1f, null);
        public VolumeSetting ClickTrackVolume { get; } = new(1f, null);
        public VolumeSetting SfxVolume { get; } = new(1f, null);
    }

    public static class SettingsManager
    {
        private static readonly List<Tab> Tabs = new();

        public static SettingsContainer Settings { get; private set; }

        public static Tab GetTabByName(string name) => Tabs.FirstOrDefault(tab => tab.Name == name);

        /// <summary>
        /// The setting of that name, or null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ISettingType GetSettingByName(string name)
            => typeof(SettingsContainer).GetProperty(name)?.GetValue(Settings) as ISettingType;

        /// <summary>
        /// Creates the settings, and the tabs the first time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadSettings()
        {
            Settings = new SettingsContainer();
            if (Tabs.Count == 0)
            {
                Tabs.Add(new MetadataTab("Sound",
                    new FieldMetadata("GuitarVolume", true, false),
                    new FieldMetadata("DrumsVolume", true, false),
                    new FieldMetadata("VocalsVolume", true, false),
                    new FieldMetadata("ClickTrackVolume", true, false),
                    new FieldMetadata("SfxVolume", true, false)));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveSettings()
        {
            // The game writes its own settings file here; the stand-in keeps them in memory.
        }
    }
}

namespace YARG.Settings.Types
{
    public interface ISettingType
    {
    }

    public sealed class IntSetting : ISettingType
    {
        public IntSetting(int value)
        {
            Value = value;
        }

        public int Value { get; set; }
    }

    public sealed class VolumeSetting : ISettingType
    {
        private readonly Action<float> _onChange;
        private float _value;

        public VolumeSetting(float value, Action<float> onChange)
        {
            _value = value;
            _onChange = onChange;
        }

        /// <summary>
        /// Setting the value calls the change callback.
        /// </summary>
        public float Value
        {
            get => _value;
            set
            {
                _value = value;
                _onChange?.Invoke(value);
            }
        }
    }
}

namespace YARG.Settings.Metadata
{
    public abstract class Tab
    {
        protected Tab(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class MetadataTab : Tab
    {
        private readonly List<AbstractMetadata> _settings;

        public MetadataTab(string name, params AbstractMetadata[] settings) : base(name)
        {
            _settings = settings.ToList();
        }

        internal IReadOnlyList<AbstractMetadata> Settings => _settings;
    }

    public abstract class AbstractMetadata
    {
    }

    public sealed class FieldMetadata : AbstractMetadata
    {
        /// <summary>
        /// The two flags are layout hints of the game's settings menu, which the stand-in does not draw.
        /// </summary>
        public FieldMetadata(string fieldName, bool hasDescription, bool hasPreview)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }
    }
}

namespace YARG.Menu.Settings
{
    public sealed class SettingsMenu : MonoBehaviour
    {
        public static SettingsMenu Instance { get; private set; }

        private void Awake() => Instance = this;

        private void OnDestroy() => Instance = null;

        /// <summary>
        /// Opens a tab: each setting's localized name, and the setting its slider binds to.
        /// </summary>
        public List<(string Name, ISettingType Setting)> OpenTab(string tabName)
        {
            var tab = (MetadataTab)YARG.Settings.SettingsManager.GetTabByName(tabName);
            return tab.Settings.OfType<FieldMetadata>()
                .Select(field => (Localize.Key($"Settings.Setting.{field.FieldName}", "Name"),
                    YARG.Settings.SettingsManager.GetSettingByName(field.FieldName)))
                .ToList();
        }
    }
}

namespace YARG.Gameplay.HUD
{
    public static class QuickSettings
    {
        private static readonly List<string> _soundSettings = new()
        {
            "GuitarVolume",
            "DrumsVolume",
            "VocalsVolume",
            "ClickTrackVolume",
            "SfxVolume",
        };

        /// <summary>
        /// The pause menu's sound rows, by their localized pause names.
        /// </summary>
        public static List<string> GetSoundRows()
            => _soundSettings.Select(name => Localize.Key($"Settings.Setting.{name}", "PauseName")).ToList();
    }
}
