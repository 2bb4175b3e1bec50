// Plays the host's part: loads the plug-in the way the loader does and drives the game's
// stand-ins through settings, the Modifiers menu and a short song. Usage: [sound], default Click.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using ManagedBass;
using UnityEngine;
using YARG.Audio.BASS;
using YARG.Core.Chart;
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
using YARG.Settings.Types;
using YargNoteTick;
using YargNoteTick.Audio;

var sound = Enum.Parse<NoteTickSound>(args.Length > 0 ? args[0] : "Click", ignoreCase: true);
var clock = Stopwatch.StartNew();
InputManager.CurrentInputTime = 0;

// 1. The loader's folders, beside the program.
var host = Path.Combine(AppContext.BaseDirectory, "host");
Paths.ConfigPath = Path.Combine(host, "config");
Paths.PluginPath = Path.Combine(host, "plugins");

// 2. The game starts its audio device, language and settings, with one player profile.
var audio = new BassAudioManager();
audio.Initialize();
LocalizationManager.TryParseAndLoadLanguage("en-US");
SettingsManager.LoadSettings();
var profile = new YargProfile { Id = new Guid("6f1c1a52-4c1e-4b43-9d43-2f0e5f0a7a11"), Name = "Player 1" };
PlayerContainer.CreatePlayerFromProfile(profile);

// 3. The loader loads the plug-in.
var pluginObject = new GameObject("YargNoteTick");
var plugin = pluginObject.AddComponent<Plugin>();

// 4. Settings -> Sound, and the Note Tick Volume slider moved once.
var settingsMenu = new GameObject("SettingsMenu").AddComponent<SettingsMenu>();
Console.WriteLine("\nSettings -> Sound:");
var rows = settingsMenu.OpenTab("Sound");
foreach (var row in rows)
{
    Console.WriteLine($"  {row.Name}");
}
var slider = (VolumeSetting)rows.First(row => row.Name == "Note Tick Volume").Setting;
slider.Value = 0.8f;
Console.WriteLine($"Moved Note Tick Volume to {slider.Value}");
settingsMenu.gameObject.SetActive(false);

// 5. The Modifiers page: pick the sound, go back to the Modifiers card.
var menu = new GameObject("DifficultySelectMenu").AddComponent<DifficultySelectMenu>();
var container = menu.transform.GetChild(0);
var navigation = menu.GetComponent<NavigationGroup>();
List<NavigatableBehaviour> Items() =>
    Enumerable.Range(0, container.childCount).Select(i => container.GetChild(i).GetComponent<NavigatableBehaviour>()).ToList();

menu.CreateModifierMenu();
Console.WriteLine("\nModifiers:");
foreach (var item in Items())
{
    Console.WriteLine($"  {item.Text}");
}
var toggle = (ModifierItem)Items().First(item => item.Text.EndsWith(NoteTickModifierState.GetDisplayName(sound)));
if (!toggle.Active)
{
    toggle.Click();
}
navigation.Navigatables[^1].Click();
Console.WriteLine($"\nCard: {Items().First(item => item.Text.StartsWith("Modifiers")).Text.Replace("\n", ", ")}");

// 6. A two-second song of guitar notes, the one at 1.0 s a chord, played with the input clock
// following real time.
var notes = new[] { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75 }.Select(time => new GuitarNote { Time = time }).ToList();
notes[3].AddChildNote(new GuitarNote { Time = 1.0 });
var game = new GameObject("GameManager").AddComponent<GameManager>();
var runner = new SongRunner();
game.LoadSong(runner, 2.0);
game.AddTrack(new InstrumentDifficulty<GuitarNote>(notes));
game.CreatePlayers();

InputManager.CurrentInputTime = clock.Elapsed.TotalSeconds;
int playsBefore = Bass.Plays.Count;
var songZero = DateTime.UtcNow.AddSeconds(0.2);
runner.Start(-0.2);
while (runner.SongTime < 2.2)
{
    InputManager.CurrentInputTime = clock.Elapsed.TotalSeconds;
    Thread.Sleep(1);
}
UnityEngine.Object.Destroy(game.gameObject);

var accentBytes = NoteTickSoundSynthesizer.GenerateWav(sound, true).Length;
Console.WriteLine($"\nTicks played (notes at {string.Join(", ", notes.Select(note => note.Time))} s):");
foreach (var play in Bass.Plays.Skip(playsBefore))
{
    Console.WriteLine($"  {(play.Time - songZero).TotalSeconds,6:F3} s  sample {play.Source} ({play.Bytes} bytes)  volume {play.Volume:F3}  accent: {(play.Source == "memory" && play.Bytes == accentBytes ? "yes" : "no")}");
}

// 7. The game saves its settings; the plug-in is unloaded.
SettingsManager.SaveSettings();
UnityEngine.Object.Destroy(pluginObject);
audio.Dispose();
Console.WriteLine($"\nConfig file: {plugin.Config.ConfigFilePath}");
