/*
 * Puts a Note Tick volume setting into YARG's settings UI at runtime, with no language file or
 * settings entry of its own. Initialize builds the VolumeSetting, whose change callback passes on
 * the new value and plays a rate-limited preview. It then adds the setting's name to the Sound
 * tab's metadata list and to the pause quick-settings list, and writes its display strings into
 * the localization map. A flag and a presence check on each list mean repeated calls add the name
 * only once. A call that cannot reach a list leaves the flag false, so a later call can try again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using YARG;
using YARG.Gameplay.HUD;
using YARG.Localization;
using YARG.Menu.Settings;
using YARG.Settings;
using YARG.Settings.Metadata;
using YARG.Settings.Types;

namespace YargNoteTick.Patches
{
    internal static class SettingsIntegration
    {
        /// <summary>
        /// The same name is used in both lists, in the localization keys and in the
        /// GetSettingByName lookup, so all of these must agree.
        /// </summary>
        public const string NoteTickVolumeSettingName = "NoteTickVolume";

        public static VolumeSetting NoteTickVolumeSetting { get; private set; }

        private static bool _soundTabInjected;
        private static bool _quickSettingsInjected;
        /// <summary>
        /// Starts at 0, so the first preview after startup always plays.
        /// </summary>
        private static long _lastPreviewTickMs;

        private static readonly FieldInfo MetadataTabSettingsField =
            AccessTools.Field(typeof(MetadataTab), "_settings");

        private static readonly FieldInfo QuickSettingsSoundListField =
            AccessTools.Field(typeof(QuickSettings), "_soundSettings");

        private static readonly FieldInfo LocalizationMapField =
            AccessTools.Field(typeof(LocalizationManager), "_localizationMap");

        public static void Initialize(float initialVolume, Action<float> onVolumeChanged)
        {
            // Runs on every value change. The value is passed on before the preview, so the
            // preview tick already plays at the new volume.
            NoteTickVolumeSetting = new VolumeSetting(initialVolume, (float v) =>
            {
                onVolumeChanged(v);
                TryPlaySettingsPreview();
            });

            EnsureInjectedIntoSoundTab();
            EnsureInjectedIntoQuickSettings();
            InjectLocalizationKeys();
        }

        public static void EnsureInjectedIntoSoundTab()
        {
            if (_soundTabInjected)
            {
                return;
            }

            try
            {
                // A missing tab or field returns without setting the flag, so the LoadSettings
                // postfix can try again.
                var soundTab = SettingsManager.GetTabByName("Sound") as MetadataTab;
                if (soundTab == null || MetadataTabSettingsField == null)
                {
                    return;
                }

                var settingsList = MetadataTabSettingsField.GetValue(soundTab) as List<AbstractMetadata>;
                if (settingsList == null)
                {
                    return;
                }

                // Check if already present (avoid double injection if MetadataTab rebuilt)
                for (int i = 0; i < settingsList.Count; i++)
                {
                    if (settingsList[i] is FieldMetadata fm && fm.FieldName == NoteTickVolumeSettingName)
                    {
                        _soundTabInjected = true;
                        return;
                    }
                }

                // Find index of ClickTrackVolume (or DrumsVolume/VocalsVolume) in the Volume section
                int idx = -1;
                // The loop does not stop at a match, so the entry goes right after whichever of
                // the three names comes last in the list. With VocalsVolume at 3 and
                // ClickTrackVolume at 7, idx is 8.
                for (int i = 0; i < settingsList.Count; i++)
                {
                    if (settingsList[i] is FieldMetadata fm)
                    {
                        if (fm.FieldName == "ClickTrackVolume" || fm.FieldName == "VocalsVolume" || fm.FieldName == "DrumsVolume")
                        {
                            idx = i + 1;
                        }
                    }
                }

                var fieldMetadata = new FieldMetadata(NoteTickVolumeSettingName, true, false);
                // A found idx is at most Count, since it is an index plus one. With no match, the
                // entry is added at the end of the tab.
                if (idx >= 0 && idx <= settingsList.Count)
                {
                    settingsList.Insert(idx, fieldMetadata);
                }
                else
                {
                    settingsList.Add(fieldMetadata);
                }

                _soundTabInjected = true;
                Plugin.Log?.LogInfo($"Registered 'Note Tick Volume' in Settings -> Sound -> Volume.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to inject NoteTickVolume into Sound settings tab: {ex}");
            }
        }

        public static void EnsureInjectedIntoQuickSettings()
        {
            if (_quickSettingsInjected)
            {
                return;
            }

            try
            {
                // Read as a static field, with no instance, so the list is changed in place.
                var settingsList = QuickSettingsSoundListField?.GetValue(null) as List<string>;
                if (settingsList == null)
                {
                    return;
                }

                if (settingsList.Contains(NoteTickVolumeSettingName))
                {
                    _quickSettingsInjected = true;
                    return;
                }

                // Placed right after ClickTrackVolume if present, otherwise after VocalsVolume,
                // and otherwise at the end.
                int idx = settingsList.IndexOf("ClickTrackVolume");
                if (idx < 0)
                {
                    idx = settingsList.IndexOf("VocalsVolume");
                }

                if (idx >= 0)
                {
                    settingsList.Insert(idx + 1, NoteTickVolumeSettingName);
                }
                else
                {
                    settingsList.Add(NoteTickVolumeSettingName);
                }

                _quickSettingsInjected = true;
                Plugin.Log?.LogInfo("Registered 'Note Tick' in Pause Quick Settings -> Audio.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to inject NoteTickVolume into QuickSettings: {ex}");
            }
        }

        // YARG's LocalizationManager.Localize<T1,T2> throws LocalizationNotFoundException when a key is
        // missing, which propagates up through CreateSoundDescription during every LoadSettings/rebuild.
        // Since we can't ship a new language file, register our keys directly into the loaded localization
        // map (current language + English) at runtime. Safe to call repeatedly.
        public static void InjectLocalizationKeys()
        {
            try
            {
                var map = LocalizationMapField?.GetValue(null) as Dictionary<string, string>;
                if (map == null)
                {
                    return;
                }

                // Indexer assignment adds the key or replaces its value, so calling again never
                // throws a duplicate-key error.
                map["Settings.Setting.NoteTickVolume.Name"] = "Note Tick Volume";
                map["Settings.Setting.NoteTickVolume.PauseName"] = "Note Tick";
                map["Settings.Setting.NoteTickVolume.Description"] = "Adjusts the volume of the Note Tick rhythm-guide modifier.";
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"Failed to inject Note Tick localization keys: {ex}");
            }
        }

        /// <summary>
        /// Plays only while the settings menu is active, and at most once per 200 ms. A slider that
        /// reports a change every 50 ms gives about one tick in four. With no modifier state it
        /// plays Click. Errors are swallowed, so a failed preview never interrupts the setting
        /// change.
        /// </summary>
        private static void TryPlaySettingsPreview()
        {
            try
            {
                var settingsMenu = SettingsMenu.Instance;
                if (settingsMenu == null || !settingsMenu.gameObject.activeInHierarchy)
                {
                    return;
                }

                // Converts UTC ticks to wall-clock milliseconds, at 10,000 ticks per millisecond.
                long nowMs = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                if (nowMs - _lastPreviewTickMs < 200)
                {
                    return;
                }
                _lastPreviewTickMs = nowMs;

                var previewSound = Plugin.ModifierState?.GetPreviewSound() ?? NoteTickSound.Click;
                Plugin.AudioEngine?.PlayTick(previewSound);
            }
            catch
            {
            }
        }
    }
}
