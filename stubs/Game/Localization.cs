// Stand-in for the game's localization (YARG.Localization): a plain stand-in with an English
// map whose missing keys throw. See README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using YARG.Core.Game;

namespace YARG.Localization
{
    public static class LocalizationManager
    {
        private static readonly Dictionary<string, string> English = new()
        {
            ["Menu.Common.Back"] = "Back",
            ["Menu.DifficultySelect.Ready"] = "Ready",
            ["Menu.DifficultySelect.Modifiers"] = "Modifiers",
            ["Modifier.None"] = "None",
            ["Modifier.AllStrums"] = "All Strums",
            ["Modifier.AllHopos"] = "All HOPOs",
            ["Modifier.NoKicks"] = "No Kicks",
            ["Settings.Setting.GuitarVolume.Name"] = "Guitar Volume",
            ["Settings.Setting.GuitarVolume.PauseName"] = "Guitar",
            ["Settings.Setting.DrumsVolume.Name"] = "Drums Volume",
            ["Settings.Setting.DrumsVolume.PauseName"] = "Drums",
            ["Settings.Setting.VocalsVolume.Name"] = "Vocals Volume",
            ["Settings.Setting.VocalsVolume.PauseName"] = "Vocals",
            ["Settings.Setting.ClickTrackVolume.Name"] = "Click Track Volume",
            ["Settings.Setting.ClickTrackVolume.PauseName"] = "Click Track",
            ["Settings.Setting.SfxVolume.Name"] = "Sound Effects Volume",
            ["Settings.Setting.SfxVolume.PauseName"] = "Sound Effects",
        };

        private static Dictionary<string, string> _localizationMap = new(English);

        /// <summary>
        /// Loads a language, replacing the whole map. The stand-in knows English only.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryParseAndLoadLanguage(string language)
        {
            // This stub ignores the language it is given and always reports success, whereas the
            // game's own method loads the strings for the named language and can return false when
            // that fails.
            _localizationMap = new Dictionary<string, string>(English);
            return true;
        }

        internal static string Get(string key)
            => _localizationMap.TryGetValue(key, out var text) ? text : throw new KeyNotFoundException($"Localization key '{key}' not found.");
    }

    public static class Localize
    {
        /// <summary>
        /// Looks up "<paramref name="prefix"/>.<paramref name="key"/>"; throws when it is missing.
        /// </summary>
        public static string Key(string prefix, string key) => LocalizationManager.Get($"{prefix}.{key}");

        public static string ToLocalizedName(Modifier modifier) => Key("Modifier", modifier.ToString());
    }
}
