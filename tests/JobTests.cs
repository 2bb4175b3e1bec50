/*
 * Drives the plugin through the host's menus, settings and device, and checks the results in the
 * stub device's play list, the log and the saved config file. The tests cover the sound toggles in
 * the modifiers menu, the text on the modifiers card and the Note Tick volume setting. They also
 * cover reloading after a device restart, speaker routing, reading the config back in, and
 * unloading.
 */
using System;
using System.IO;
using System.Linq;
using ManagedBass;
using UnityEngine;
using Xunit;
using YARG.Core.Audio;
using YARG.Core.Chart;
using YARG.Core.Game;
using YARG.Gameplay.HUD;
using YARG.Localization;
using YARG.Menu.Navigation;
using YARG.Menu.Settings;
using YARG.Settings;
using YARG.Settings.Types;
using YargNoteTick.Audio;

namespace YargNoteTick.Tests;

public class JobTests
{
    /// <summary>
    /// Tests tell presets apart by the length of their generated WAV, since each play records its
    /// sample's size in bytes.
    /// </summary>
    private static int Bytes(NoteTickSound sound, bool accent = false) => NoteTickSoundSynthesizer.GenerateWav(sound, accent).Length;

    [Fact]
    public void ModifiersMenu_HasASoundToggleEach_AboveBack_AndStoresThePick()
    {
        using var host = new TestHost();
        var menu = host.OpenMenu();
        menu.CreateModifierMenu();

        // The six sound toggles follow the three existing modifiers and come before Back.
        Assert.Equal(new[]
        {
            "[ ] All Strums", "[ ] All HOPOs", "[ ] No Kicks",
            "[ ] Note Tick (Click)", "[ ] Note Tick (Beep)", "[ ] Note Tick (Clap)",
            "[ ] Note Tick (Woodblock)", "[ ] Note Tick (Hi-Hat)", "[ ] Note Tick (Rimshot)", "Back",
        }, host.MenuItems.Select(item => item.Text));
        var navigation = menu.GetComponent<NavigationGroup>();
        // The navigation group holds the same items in the same order, with the first item
        // selected.
        Assert.Equal(host.MenuItems, navigation.Navigatables);
        Assert.Same(navigation.Navigatables[0], navigation.SelectedBehaviour);

        host.Toggle("(Beep)").Click();
        host.Toggle("(Clap)").Click();
        // Picks are exclusive: choosing Clap clears Beep. Each click previews its sound, so two
        // plays are recorded.
        Assert.False(host.Toggle("(Beep)").Active);
        Assert.Equal(new[] { Bytes(NoteTickSound.Beep), Bytes(NoteTickSound.Clap) }, Bass.Plays.Select(play => play.Bytes));
        // The pick is stored under the profile's id in D format, as id=sound.
        Assert.Contains($"ProfileSounds = {TestHost.ProfileId:D}=Clap", File.ReadAllText(host.ConfigFile));

        menu.CreateModifierMenu();
        Assert.True(host.Toggle("(Clap)").Active);
        host.Toggle("(Clap)").Click();
        // Clicking the active pick again clears it and leaves the value empty.
        Assert.Contains("ProfileSounds = " + Environment.NewLine, File.ReadAllText(host.ConfigFile));
    }

    [Fact]
    public void ModifiersCard_ShowsTheChosenSound_InPlaceOfNoneOrOnANewLine()
    {
        using var host = new TestHost();
        var menu = host.OpenMenu();
        menu.CreateMainMenu();
        Assert.Equal("Modifiers: None", host.MenuItems[0].Text);

        menu.CreateModifierMenu();
        host.Toggle("(Woodblock)").Click();
        // The last item is Back, which returns to the main menu and rebuilds the card.
        host.MenuItems[^1].Click();
        Assert.Equal("Modifiers: Note Tick (Woodblock)", host.MenuItems[0].Text);

        host.Profile.CurrentModifiers = Modifier.NoKicks;
        menu.CreateMainMenu();
        // Alongside another modifier, the sound goes on a new line instead of replacing None.
        Assert.Equal("Modifiers: No Kicks\nNote Tick (Woodblock)", host.MenuItems[0].Text);
    }

    [Fact]
    public void VolumeSetting_IsListed_SetsTheVolume_SavesIt_AndPreviewsOnceIn200Ms()
    {
        using var host = new TestHost();
        var settingsMenu = new GameObject("SettingsMenu").AddComponent<SettingsMenu>();
        LocalizationManager.TryParseAndLoadLanguage("en-US");

        var rows = settingsMenu.OpenTab("Sound");
        Assert.Equal(new[] { "Guitar Volume", "Drums Volume", "Vocals Volume", "Click Track Volume", "Note Tick Volume", "Sound Effects Volume" },
            rows.Select(row => row.Name));
        Assert.Equal(new[] { "Guitar", "Drums", "Vocals", "Click Track", "Note Tick", "Sound Effects" }, QuickSettings.GetSoundRows());
        // The setting is found by name even though SettingsContainer declares no such property.
        var slider = Assert.IsType<VolumeSetting>(SettingsManager.GetSettingByName("NoteTickVolume"));
        Assert.Same(rows[4].Setting, slider);

        // The Click stem multiplier of 0.5 feeds into the preview volume. The finally block puts
        // it back to 1 so that later tests aren't affected.
        GlobalAudioHandler.SetVolumeMultiplier(SongStem.Click, 0.5);
        try
        {
            slider.Value = 0.5f;
            // This second change falls within 200 ms of the first, so it doesn't preview.
            slider.Value = 0.6f;
            settingsMenu.gameObject.SetActive(false);
            System.Threading.Thread.Sleep(250);
            // The menu is inactive by now, so this change saves the value but doesn't preview it.
            slider.Value = 0.7f;
        }
        finally
        {
            GlobalAudioHandler.SetVolumeMultiplier(SongStem.Click, 1);
        }

        var play = Assert.Single(Bass.Plays);
        // The expected volume is (√2−1) × 0.5, about 0.2071, checked to four decimal places.
        Assert.Equal((Math.Sqrt(2) - 1) * 0.5, play.Volume, 4);
        Assert.Contains("NoteTickVolume = 0.7", File.ReadAllText(host.ConfigFile));
    }

    [Fact]
    public void DeviceRestart_ReloadsTheSamples_AndWithNoDeviceTheFirstTickLoadsThem()
    {
        using var host = new TestHost(startDevice: false);
        // With no device started, no samples are loaded at startup.
        Assert.DoesNotContain("Loaded 6", host.Log);
        Bass.Init();
        host.OpenMenu().CreateModifierMenu();
        host.Toggle("(Click)").Click();
        Assert.Single(Bass.Plays);

        // The stub's Init empties the play list, so after the restart the list holds only the Beep
        // preview, which needed reloaded samples.
        host.Audio.RestartDevice();
        host.Toggle("(Beep)").Click();
        Assert.Equal(Bytes(NoteTickSound.Beep), Assert.Single(Bass.Plays).Bytes);
    }

    [Fact]
    public void OutputRouting_SendsTicksToTheMetronomeElseTheDefaultSpeakerPair()
    {
        using var host = new TestHost();
        host.OpenMenu().CreateModifierMenu();
        var settings = SettingsManager.Settings;

        settings.OutputChannelMetronome.Value = 3;
        settings.OutputChannelDefault.Value = 5;
        host.Toggle("(Click)").Click();
        settings.OutputChannelMetronome.Value = -1;
        settings.OutputChannelDefault.Value = 30;
        host.Toggle("(Beep)").Click();
        settings.OutputChannelDefault.Value = 31;
        host.Toggle("(Clap)").Click();

        // Channels are 1-based and pairs of them map to the speaker bits. Channel 3 is in pair 2,
        // which is SpeakerRear, and channel 30 is in pair 15. The metronome output wins over the
        // default, and channel 31 is expected to leave the speaker field empty.
        Assert.Equal(new[] { BassFlags.SpeakerRear, (BassFlags)(15 << 24), BassFlags.Default },
            Bass.Plays.Select(play => play.Flags & (BassFlags)unchecked((int)0xFF000000)));
    }

    [Fact]
    public void Selections_AndVolume_AreReadBackOnTheNextLoad_SkippingMalformedEntries()
    {
        using var host = new TestHost();
        host.OpenMenu().CreateModifierMenu();
        host.Toggle("(Rimshot)").Click();
        ((VolumeSetting)SettingsManager.GetSettingByName("NoteTickVolume")).Value = 0.25f;
        host.Unload();
        var config = File.ReadAllText(host.ConfigFile);
        // A malformed entry is put in front of the saved one so that reading it back has to skip
        // it.
        File.WriteAllText(host.ConfigFile, config.Replace("ProfileSounds = ", "ProfileSounds = not-a-guid=Beep,"));

        host.Load();
        host.OpenMenu().CreateModifierMenu();
        Assert.True(host.Toggle("(Rimshot)").Active);
        Assert.Equal(0.25f, ((VolumeSetting)SettingsManager.GetSettingByName("NoteTickVolume")).Value);
    }

    [Fact]
    public void Unload_StopsTheTicks_AndLeavesTheHostAsItWas()
    {
        using var host = new TestHost(config: TestHost.Selecting("Click"));
        host.StartSong(1, game => game.AddTrack(new InstrumentDifficulty<GuitarNote>(new() { new() { Time = 0.1 }, new() { Time = 0.3 } })));
        Assert.Single(host.RunTo(0.2));

        host.Unload();
        Assert.False(Plugin.Scheduler.IsActive);
        Assert.Empty(host.RunTo(0.4));
        // After unloading, the Note Tick volume is no longer found by name.
        Assert.Null(SettingsManager.GetSettingByName("NoteTickVolume"));
        host.OpenMenu().CreateModifierMenu();
        // The menu is back to the three modifiers and Back.
        Assert.Equal(new[] { "[ ] All Strums", "[ ] All HOPOs", "[ ] No Kicks", "Back" }, host.MenuItems.Select(item => item.Text));
    }
}
