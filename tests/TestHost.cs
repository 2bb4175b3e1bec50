using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using ManagedBass;
using UnityEngine;
using Xunit;
using YARG.Audio.BASS;
using YARG.Core.Game;
using YARG.Gameplay;
using YARG.Input;
using YARG.Localization;
using YARG.Menu.DifficultySelect;
using YARG.Menu.Navigation;
using YARG.Menu.Settings;
using YARG.Player;
using YARG.Playback;
using YARG.Settings;

// The plug-in keeps its state in statics and patches the host through Harmony, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YargNoteTick.Tests;

/// <summary>
/// Plays the host's part for a test: the loader's folders in a temporary folder, the audio
/// device, language, settings and one player, and the plug-in loaded as the loader loads it.
/// Disposing unloads everything it loaded.
/// </summary>
internal sealed class TestHost : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();

    public static readonly Guid ProfileId = new("0d4f6a35-8f0e-4b8e-a8d8-0f4c3e1f2a77");

    /// <param name="config">Written to the plug-in's config file before it loads.</param>
    public TestHost(bool startDevice = true, bool load = true, string config = null)
    {
        Console.SetOut(TextWriter.Synchronized(_log));
        Folder = Directory.CreateTempSubdirectory("notetick").FullName;
        Paths.ConfigPath = Path.Combine(Folder, "config");
        Paths.PluginPath = Folder;
        if (config != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, config);
        }
        if (startDevice)
        {
            Audio.Initialize();
        }
        LocalizationManager.TryParseAndLoadLanguage("en-US");
        SettingsManager.LoadSettings();
        Player = PlayerContainer.CreatePlayerFromProfile(Profile);
        if (load)
        {
            Load();
        }
    }

    public string Folder { get; }
    public BassAudioManager Audio { get; } = new();
    public YargProfile Profile { get; } = new() { Id = ProfileId, Name = "Test" };
    public YargPlayer Player { get; }
    public GameObject PluginObject { get; private set; }
    public GameManager Game { get; private set; }
    public DifficultySelectMenu Menu { get; private set; }
    public SongRunner Runner { get; private set; }
    public string Log => _log.ToString();
    public string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

    /// <summary>
    /// The custom sound folder beside the plug-in assembly; removed on dispose.
    /// </summary>
    public static string CustomSounds => Path.Combine(AppContext.BaseDirectory, "CustomSounds");

    public DifficultySelectMenu OpenMenu() => Menu ??= new GameObject("DifficultySelectMenu").AddComponent<DifficultySelectMenu>();

    /// <summary>
    /// The difficulty menu's items in the order shown.
    /// </summary>
    public List<NavigatableBehaviour> MenuItems
    {
        get
        {
            var container = Menu.transform.GetChild(0);
            return Enumerable.Range(0, container.childCount).Select(i => container.GetChild(i).GetComponent<NavigatableBehaviour>()).ToList();
        }
    }

    public ModifierItem Toggle(string name) => (ModifierItem)MenuItems.First(item => item.Text.EndsWith(name));

    /// <summary>
    /// Config file lines that select <paramref name="sound"/> for the test's profile.
    /// </summary>
    public static string Selecting(string sound, string playback = "")
        => $"[State]\nProfileSounds = {ProfileId:D}={sound}\n[Playback]\n{playback}\n";

    public void Load()
    {
        PluginObject = new GameObject("YargNoteTick");
        PluginObject.AddComponent<Plugin>();
    }

    public void Unload()
    {
        if (PluginObject != null)
        {
            UnityEngine.Object.Destroy(PluginObject);
            PluginObject = null;
        }
    }

    /// <summary>
    /// Hands the game a song, starts it at song time 0 and creates the players.
    /// </summary>
    public void StartSong(double length, Action<GameManager> addTracks, Action<SongRunner> setUp = null)
    {
        InputManager.CurrentInputTime = 100;
        Runner = new SongRunner();
        setUp?.Invoke(Runner);
        Game = new GameObject("GameManager").AddComponent<GameManager>();
        Game.LoadSong(Runner, length);
        addTracks(Game);
        Runner.Start(0);
        Game.CreatePlayers();
    }

    /// <summary>
    /// Moves the input clock with real time until the song reaches <paramref name="songTime"/>,
    /// then gives the scheduler time to catch up; returns what the device played meanwhile.
    /// </summary>
    public List<PlayedSound> RunTo(double songTime)
    {
        int before = Bass.Plays.Count;
        var clock = Stopwatch.StartNew();
        double start = InputManager.CurrentInputTime;
        double end = start + (songTime - Runner.SongTime) / Runner.SongSpeed;
        while (InputManager.CurrentInputTime < end)
        {
            InputManager.CurrentInputTime = Math.Min(start + clock.Elapsed.TotalSeconds, end);
            Thread.Sleep(1);
        }
        Thread.Sleep(50);
        return Bass.Plays.Skip(before).ToList();
    }

    public void Dispose()
    {
        if (Game != null)
        {
            UnityEngine.Object.Destroy(Game.gameObject);
        }
        foreach (var menu in new MonoBehaviour[] { Menu, SettingsMenu.Instance }.Where(menu => menu != null))
        {
            UnityEngine.Object.Destroy(menu.gameObject);
        }
        Unload();
        PlayerContainer.DisposePlayer(Player);
        if (Directory.Exists(CustomSounds))
        {
            Directory.Delete(CustomSounds, true);
        }
        Bass.Free();
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
    }
}
