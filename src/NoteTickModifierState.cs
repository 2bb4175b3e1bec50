using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using YARG.Player;

namespace YargNoteTick;

/// <summary>
/// Tracks per-player "Note Tick" modifier state (Off / Click / Beep / Clap / Woodblock / HiHat / Rimshot)
/// and persists it to BepInEx's ConfigEntry so it survives song changes and game restarts.
///
/// The selections are kept in a dictionary in memory, serialized to a config entry, and the
/// audio pipeline is only enabled when at least one player has a sound selected.
/// </summary>
public sealed class NoteTickModifierState
{
    /// <summary>
    /// The selectable Note Tick sound presets.
    /// (Off is represented by the absence of a dictionary entry, so it is not part of this array.)
    /// </summary>
    public static readonly NoteTickSound[] SelectableSounds =
    {
        NoteTickSound.Click,
        NoteTickSound.Beep,
        NoteTickSound.Clap,
        NoteTickSound.Woodblock,
        NoteTickSound.HiHat,
        NoteTickSound.Rimshot,
    };

    private readonly ConfigEntry<string> _configEntry;
    private readonly object _lock = new();
    /// <summary>
    /// Guarded by _lock. Off is never stored as a value: a missing key means Off, so the config
    /// string only lists profiles that have a sound.
    /// </summary>
    private readonly Dictionary<Guid, NoteTickSound> _profileSounds = new();

    public NoteTickModifierState(ConfigEntry<string> configEntry)
    {
        _configEntry = configEntry ?? throw new ArgumentNullException(nameof(configEntry));
        LoadFromConfig();
    }

    /// <summary>
    /// Human-readable mod name for a sound preset.
    /// </summary>
    public static string GetDisplayName(NoteTickSound sound) => sound switch
    {
        NoteTickSound.Click => "Note Tick (Click)",
        NoteTickSound.Beep => "Note Tick (Beep)",
        NoteTickSound.Clap => "Note Tick (Clap)",
        NoteTickSound.Woodblock => "Note Tick (Woodblock)",
        NoteTickSound.HiHat => "Note Tick (Hi-Hat)",
        NoteTickSound.Rimshot => "Note Tick (Rimshot)",
        _ => string.Empty,
    };

    public NoteTickSound GetSoundForProfile(Guid profileId)
    {
        lock (_lock)
        {
            // A profile that was never configured reads as Off and stays silent.
            return _profileSounds.TryGetValue(profileId, out var sound) ? sound : NoteTickSound.Off;
        }
    }

    /// <summary>
    /// Returns the first selected sound across all profiles, or Click if none are selected.
    /// </summary>
    public NoteTickSound GetPreviewSound()
    {
        lock (_lock)
        {
            foreach (var sound in _profileSounds.Values)
            {
                if (sound != NoteTickSound.Off) return sound;
            }
        }
        // Returned outside the lock. Click is used when no profile has a sound selected.
        return NoteTickSound.Click;
    }

    public void SetSoundForProfile(Guid profileId, NoteTickSound sound)
    {
        lock (_lock)
        {
            bool changed;
            if (sound == NoteTickSound.Off)
            {
                // Off removes the entry. Removing a profile that was not there counts as no
                // change, so the config is not rewritten.
                changed = _profileSounds.Remove(profileId);
            }
            else
            {
                // Checked before the write, so picking the same sound again does not trigger a
                // save.
                changed = !_profileSounds.TryGetValue(profileId, out var existing) || existing != sound;
                _profileSounds[profileId] = sound;
            }

            if (changed)
            {
                // Saved while the lock is still held, so the serialized string always matches the
                // dictionary state just written.
                SaveToConfigLocked();
            }
        }
    }

    /// <summary>
    /// True if any of the provided players has a Note Tick sound selected.
    /// Callers use this to decide whether the audio scheduler should be attached at all,
    /// so that the mod has zero overhead for users who leave it turned off.
    /// </summary>
    public bool IsEnabledForAnyPlayer(IReadOnlyList<YargPlayer> players)
    {
        if (players == null || players.Count == 0) return false;

        lock (_lock)
        {
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                // Uses the same skip rules as NoteTickScheduler.Attach, so this gate and the slots
                // actually built agree on who counts.
                if (player == null || player.SittingOut || player.Profile == null) continue;

                if (_profileSounds.TryGetValue(player.Profile.Id, out var sound) && sound != NoteTickSound.Off)
                {
                    return true;
                }
            }
        }

        return false;
    }

    // ------------------------------------------------------------------ persistence

    /// <summary>
    /// Config format: "GUID=Click,GUID=Beep" (empty string when nothing is enabled).
    /// ProfileId is stored as a plain GUID string and sound as its enum name.
    /// </summary>
    private void LoadFromConfig()
    {
        lock (_lock)
        {
            _profileSounds.Clear();

            var raw = _configEntry.Value;
            if (string.IsNullOrWhiteSpace(raw)) return;

            // Empty pieces are dropped, so "GUID=Click,,GUID=Beep" still yields two pairs.
            var pairs = raw.Split(',', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                var separator = pairs[i].IndexOf('=');
                // Skips pairs with no '=', or with '=' first or last. "=Click", "GUID=" and "GUID"
                // are all ignored.
                if (separator <= 0 || separator >= pairs[i].Length - 1) continue;

                var profileIdString = pairs[i][..separator].Trim();
                var soundString = pairs[i][(separator + 1)..].Trim();

                // Sound names match case-insensitively, so "beep" loads as Beep. Bad GUIDs,
                // unknown names and Off entries are dropped without a warning.
                if (Guid.TryParse(profileIdString, out var profileId) &&
                    Enum.TryParse<NoteTickSound>(soundString, ignoreCase: true, out var sound) &&
                    sound != NoteTickSound.Off)
                {
                    // If a GUID appears twice, the later pair wins.
                    _profileSounds[profileId] = sound;
                }
            }
        }
    }

    private void SaveToConfigLocked()
    {
        // "D" writes the hyphenated GUID form that Guid.TryParse reads back, and the sound is
        // written by enum name for Enum.TryParse. An empty dictionary serializes to an empty
        // string.
        _configEntry.Value = string.Join(",", _profileSounds.Select(kvp => $"{kvp.Key:D}={kvp.Value}"));
    }
}
