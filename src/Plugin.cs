/*
 * Plugin entry point that wires the mod together on load. Awake binds four config entries, builds
 * the modifier state, audio engine and scheduler, and then applies the Harmony patches in this
 * assembly. The static properties are how those patches reach the scheduler and modifier state.
 * The scheduler reads the accent and offset settings through lambdas, so edits to those config
 * values take effect on its next iteration. Volume changes come back from YARG's settings through
 * OnVolumeChanged.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BepInEx.Logging;
using YargNoteTick.Audio;
using YargNoteTick.Patches;
using YargNoteTick.Playback;

namespace YargNoteTick;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.yarg.notetick";
    public const string PluginName = "YARG Note Tick";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Holds the loaded instance so the static SavePluginConfig can reach the instance-level
    /// Config.
    /// </summary>
    private static Plugin _instance;

    private Harmony _harmony;

    private ConfigEntry<float> _noteTickVolumeConfig;
    private ConfigEntry<bool> _accentSpecialNotesConfig;
    private ConfigEntry<float> _timingOffsetMsConfig;
    private ConfigEntry<string> _profileSoundsConfig;

    internal static ManualLogSource Log { get; private set; }
    internal static NoteTickModifierState ModifierState { get; private set; }
    internal static NoteTickAudioEngine AudioEngine { get; private set; }
    internal static NoteTickScheduler Scheduler { get; private set; }

    private void Awake()
    {
        _instance = this;
        Log = Logger;

        BindConfiguration();

        // Info.Location is the plugin DLL path, so custom samples are looked up in a CustomSounds
        // folder beside it, falling back to the BepInEx plugin path.
        var pluginDirectory = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
        var sampleDirectory = Path.Combine(pluginDirectory, "CustomSounds");

        ModifierState = new NoteTickModifierState(_profileSoundsConfig);
        // The volume here is only the starting value; later changes reach the engine through
        // OnVolumeChanged.
        AudioEngine = new NoteTickAudioEngine(
            Logger,
            sampleDirectory,
            _noteTickVolumeConfig.Value);
        Scheduler = new NoteTickScheduler(
            Logger,
            AudioEngine,
            ModifierState,
            accentSpecialNotes: () => _accentSpecialNotesConfig.Value,
            offsetMs: () => _timingOffsetMsConfig.Value);

        // Hook YARG's volume settings so changes are forwarded to the audio engine.
        SettingsIntegration.Initialize(
            _noteTickVolumeConfig.Value,
            OnVolumeChanged);

        _harmony = new Harmony(PluginGuid);
        // Runs after the scheduler and modifier state are assigned, so the patched GameManager
        // hooks find them set.
        _harmony.PatchAll(typeof(Plugin).Assembly);

        // Load samples once the audio engine is prepared.
        AudioEngine.ReloadSamples();

        Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    private void BindConfiguration()
    {
        _noteTickVolumeConfig = Config.Bind(
            "Audio",
            "NoteTickVolume",
            1.0f,
            new ConfigDescription(
                "Note Tick volume (0.0 to 1.0). Also controlled directly in YARG Settings -> Sound -> Volume and Pause Quick Settings.",
                new AcceptableValueRange<float>(0f, 1f)));

        _accentSpecialNotesConfig = Config.Bind(
            "Playback",
            "AccentChordsAndAccents",
            false,
            "When true, plays a slightly brighter/accented tick on chords and drum accents. When false, every note plays a uniform rhythmic tick.");

        // The scheduler divides this by 1000 and scales it by song speed, so 20 ms at speed 1.5
        // moves tick time by 0.03 s.
        _timingOffsetMsConfig = Config.Bind(
            "Playback",
            "TimingOffsetMs",
            0.0f,
            new ConfigDescription(
                "Optional fine-tuning offset in milliseconds relative to YARG's calibrated SongTime. Positive values fire ticks slightly earlier; negative values fire slightly later.",
                new AcceptableValueRange<float>(-100f, 100f)));

        // Parsed and rewritten by NoteTickModifierState as comma-separated GUID=Sound pairs; an
        // empty string means every profile is off.
        _profileSoundsConfig = Config.Bind(
            "State",
            "ProfileSounds",
            string.Empty,
            "Per-profile Note Tick modifier selections (ProfileGuid=Click|Beep|Clap|Woodblock|HiHat|Rimshot). You can also override all presets with custom audio by placing note_tick.wav (and optional note_accent.wav) in BepInEx/plugins/YargNoteTick/CustomSounds/.");
    }

    private void OnVolumeChanged(float volume)
    {
        if (AudioEngine != null)
        {
            AudioEngine.Volume = volume;
        }

        // keep BepInEx's config file in sync with YARG's slider so the next launch starts at the same level
        if (_noteTickVolumeConfig != null && Math.Abs(_noteTickVolumeConfig.Value - volume) > 0.0001f)
        {
            _noteTickVolumeConfig.Value = volume;
        }
    }

    internal static void SavePluginConfig()
    {
        try
        {
            _instance?.Config.Save();
        }
        catch (Exception ex)
        {
            Log?.LogWarning($"Failed to save Note Tick config: {ex.Message}");
        }
    }

    private void OnDestroy()
    {
        // The scheduler goes first so its thread is asked to stop and joined for up to 200 ms
        // before the audio engine it plays through is disposed.
        Scheduler?.Dispose();
        AudioEngine?.Dispose();
        _harmony?.UnpatchSelf();
    }
}
