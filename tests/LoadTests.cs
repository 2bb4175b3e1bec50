/*
 * Loads the plug-in through the test host and checks that the preset count is logged before the
 * version line, that the volume setting is registered and that the audio and state defaults reach
 * the config file.
 */
using System.IO;
using Xunit;
using YARG.Settings;
using YARG.Settings.Types;

namespace YargNoteTick.Tests;

public class LoadTests
{
    [Fact]
    public void Load_BindsConfig_LoadsPresets_AndPatchesTheHost()
    {
        using var host = new TestHost();

        int presets = host.Log.IndexOf("Loaded 6 Note Tick sound presets");
        Assert.True(presets >= 0, host.Log);
        Assert.True(host.Log.IndexOf("YARG Note Tick v1.0.0 loaded.") > presets);
        Assert.IsType<VolumeSetting>(SettingsManager.GetSettingByName("NoteTickVolume"));

        // The config file is read only after the host saves its settings, so the defaults bound at
        // load are expected on disk by then.
        SettingsManager.SaveSettings();
        var config = File.ReadAllText(host.ConfigFile);
        Assert.Contains("[Audio]", config);
        Assert.Contains("NoteTickVolume = 1", config);
        Assert.Contains("AccentChordsAndAccents = False", config);
        Assert.Contains("TimingOffsetMs = 0", config);
        Assert.Contains("ProfileSounds = ", config);
    }
}
