/*
 * Checks that sound files in the custom sounds folder replace the synthesized presets, and that a
 * file that won't decode is logged and skipped. The files are written before the host loads,
 * because loading is when they are read.
 */
using System;
using System.IO;
using System.Linq;
using ManagedBass;
using Xunit;
using YargNoteTick.Audio;

namespace YargNoteTick.Tests;

public class CustomSoundTests
{
    [Fact]
    public void CustomFiles_ReplaceThePresets_AndAFileThatFailsIsPassedOver()
    {
        using var host = new TestHost(load: false);
        var folder = Directory.CreateDirectory(TestHost.CustomSounds).FullName;
        // 480 silent samples still decode to a length above zero, so the stub device accepts this
        // file.
        File.WriteAllBytes(Path.Combine(folder, "note_tick.wav"), NoteTickSoundSynthesizer.EncodePcm16Wav(new float[480], 48_000));
        // The file starts with RIFF but holds no WAV data, so decoding fails and the stub returns
        // handle 0.
        File.WriteAllText(Path.Combine(folder, "click.wav"), "RIFF, but no audio");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone.ogg"), Path.Combine(folder, "beep.ogg"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone.mp3"), Path.Combine(folder, "hihat.mp3"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone.opus"), Path.Combine(folder, "clap.opus"));
        host.Load();
        host.OpenMenu().CreateModifierMenu();

        foreach (var sound in new[] { "(Click)", "(Beep)", "(Hi-Hat)", "(Clap)" })
        {
            host.Toggle(sound).Click();
        }

        // Each click previews one sound, so the plays come in click order. The Click toggle is
        // expected to sound note_tick.wav, since click.wav failed to load.
        Assert.Equal(new[] { "note_tick.wav", "beep.ogg", "hihat.mp3", "clap.opus" }, Bass.Plays.Select(play => Path.GetFileName(play.Source)));
        Assert.Contains($"Failed to load custom Note Tick file '{Path.Combine(folder, "click.wav")}'", host.Log);
    }
}
