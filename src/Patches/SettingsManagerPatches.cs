using HarmonyLib;
using YARG;
using YARG.Settings;
using YARG.Settings.Types;

namespace YargNoteTick.Patches
{
    [HarmonyPatch(typeof(YARG.Settings.SettingsManager))]
    internal static class SettingsManagerPatches
    {
        // Resolves our dynamically injected VolumeSetting for UI binding
        [HarmonyPatch("GetSettingByName")]
        [HarmonyPrefix]
        private static bool GetSettingByName_Prefix(string name, ref ISettingType __result)
        {
            // Until Initialize runs the setting is null, and the original lookup handles the name.
            if (name == SettingsIntegration.NoteTickVolumeSettingName && SettingsIntegration.NoteTickVolumeSetting != null)
            {
                __result = SettingsIntegration.NoteTickVolumeSetting;
                return false; // Skip original method execution
            }
            return true;
        }

        /// <summary>
        /// After the first success the two Ensure calls return at once. The localization keys are
        /// written again on every load.
        /// </summary>
        [HarmonyPatch("LoadSettings")]
        [HarmonyPostfix]
        private static void LoadSettings_Postfix()
        {
            // Ensure our tab modifications survive dynamic tab rebuilding on scene load
            SettingsIntegration.EnsureInjectedIntoSoundTab();
            SettingsIntegration.EnsureInjectedIntoQuickSettings();
            SettingsIntegration.InjectLocalizationKeys();
        }

        [HarmonyPatch("SaveSettings")]
        [HarmonyPostfix]
        private static void SaveSettings_Postfix()
        {
            // Persist our own config on every host-driven settings save.
            Plugin.SavePluginConfig();
        }
    }

    /// <summary>
    /// Re-applies the Note Tick localization keys whenever a language finishes loading.
    /// </summary>
    [HarmonyPatch(typeof(YARG.Localization.LocalizationManager))]
    internal static class LocalizationManagerPatches
    {
        [HarmonyPatch("TryParseAndLoadLanguage")]
        [HarmonyPostfix]
        private static void TryParseAndLoadLanguage_Postfix()
        {
            // Localization map is rebuilt every time the language is (re)loaded. Re-inject our keys so
            // settings descriptions, the pause quick-settings entry, etc. resolve correctly.
            SettingsIntegration.InjectLocalizationKeys();
        }
    }
}
