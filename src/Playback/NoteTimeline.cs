using System;
using System.Collections.Generic;
using YARG.Core.Chart;
using YARG.Gameplay.Player;

namespace YargNoteTick.Playback;

/// <summary>
/// Represents a single playable note tick event extracted from a YARG chart track.
/// The timeline intentionally only stores the timestamp and accent status (chords for
/// guitar/pro-keys, accents and chords for drums, percussion for vocals) because Note Tick
/// plays a uniform rhythm tick.
/// </summary>
public readonly struct NoteTickEvent : IEquatable<NoteTickEvent>
{
    /// <summary>
    /// Songtime (seconds) at which the note should be heard.
    /// </summary>
    public double Time { get; }

    /// <summary>
    /// True for chord notes, drum accents and vocal percussion, so the scheduler can
    /// choose an accented sample, but ONLY if accentSpecialNotes is enabled.
    /// </summary>
    public bool IsAccent { get; }

    public NoteTickEvent(double time, bool isAccent = false)
    {
        Time = time;
        IsAccent = isAccent;
    }

    /// <summary>
    /// Exact double comparison. Merging of near-equal times happens only in SortAndDeduplicate.
    /// </summary>
    public bool Equals(NoteTickEvent other)
        => Time.Equals(other.Time) && IsAccent == other.IsAccent;

    public override bool Equals(object obj) => obj is NoteTickEvent other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Time, IsAccent);

    public override string ToString() => $"{(IsAccent ? "[Accent] " : "")}Note @ {Time:F4}s";
}

/// <summary>
/// Builds an ordered list of note ticks from a YARG player's gameplay track.
///
/// Chords produce a single tick at the moment multiple notes sound at once. Child notes
/// are skipped because they are not separately played.
/// </summary>
public static class NoteTimeline
{
    /// <summary>
    /// Notes whose timestamps differ by less than this are treated as the same "tick moment"
    /// (prevents double-clicks for near-simultaneous notes). 2ms is well below human-perceived
    /// rhythm resolution.
    /// </summary>
    private const double DuplicateMergeEpsilonSeconds = 0.002;

    public static List<NoteTickEvent> BuildFromPlayer(BasePlayer player)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));

        var track = GetTrackObject(player);
        // With no track the list is empty, and Attach then skips this player.
        if (track == null) return new List<NoteTickEvent>();

        // Typed tracks keep their accent rules. Any other track type goes through reflection and
        // gets no accents.
        return track switch
        {
            InstrumentDifficulty<GuitarNote> guitar => BuildFromGuitarNotes(guitar.Notes),
            InstrumentDifficulty<DrumNote> drums => BuildFromDrumNotes(drums.Notes),
            InstrumentDifficulty<ProKeysNote> proKeys => BuildFromProKeysNotes(proKeys.Notes),
            InstrumentDifficulty<VocalNote> vocals => BuildFromVocalNotes(vocals.Notes),
            _ => BuildFromReflectedTrack(track)
        };
    }

    public static List<NoteTickEvent> BuildFromGuitarNotes(IReadOnlyList<GuitarNote> notes)
    {
        if (notes == null || notes.Count == 0) return new List<NoteTickEvent>();

        var raw = new List<NoteTickEvent>(notes.Count);
        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            if (note == null) continue;
            // Child notes are skipped because the parent already ticks for the chord. Big rock
            // ending notes never tick.
            if (note.IsChild || note.IsBigRockEnding) continue;

            raw.Add(new NoteTickEvent(note.Time, isAccent: note.IsChord));
        }

        return SortAndDeduplicate(raw);
    }

    public static List<NoteTickEvent> BuildFromDrumNotes(IReadOnlyList<DrumNote> notes)
    {
        if (notes == null || notes.Count == 0) return new List<NoteTickEvent>();

        var raw = new List<NoteTickEvent>(notes.Count);
        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            if (note == null) continue;
            if (note.IsChild || note.IsBigRockEnding) continue;

            // On drums, both accents and chords count as accents.
            bool isAccent = note.IsAccent || note.IsChord;

            // Accents can also appear on child notes.
            if (!isAccent && note.ChildNotes != null)
            {
                for (int j = 0; j < note.ChildNotes.Count; j++)
                {
                    if (note.ChildNotes[j]?.IsAccent == true)
                    {
                        isAccent = true;
                        break;
                    }
                }
            }

            raw.Add(new NoteTickEvent(note.Time, isAccent));
        }

        return SortAndDeduplicate(raw);
    }

    public static List<NoteTickEvent> BuildFromProKeysNotes(IReadOnlyList<ProKeysNote> notes)
    {
        if (notes == null || notes.Count == 0) return new List<NoteTickEvent>();

        var raw = new List<NoteTickEvent>(notes.Count);
        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            if (note == null) continue;
            if (note.IsChild || note.IsBigRockEnding) continue;

            raw.Add(new NoteTickEvent(note.Time, isAccent: note.IsChord));
        }

        return SortAndDeduplicate(raw);
    }

    public static List<NoteTickEvent> BuildFromVocalNotes(IReadOnlyList<VocalNote> notes)
    {
        if (notes == null || notes.Count == 0) return new List<NoteTickEvent>();

        // Capacity assumes about four child notes per phrase; the list grows past that if needed.
        var raw = new List<NoteTickEvent>(notes.Count * 4);
        for (int i = 0; i < notes.Count; i++)
        {
            var phrase = notes[i];
            if (phrase == null || phrase.IsEmptyPhrase) continue;

            // Phrases contribute their child notes; the phrase itself is not a tick.
            if (phrase.IsPhrase && phrase.ChildNotes != null && phrase.ChildNotes.Count > 0)
            {
                for (int j = 0; j < phrase.ChildNotes.Count; j++)
                {
                    var child = phrase.ChildNotes[j];
                    if (child == null || child.IsEmptyPhrase) continue;

                    raw.Add(new NoteTickEvent(child.Time, isAccent: child.IsPercussion));
                }
            }
            else if (!phrase.IsPhrase)
            {
                raw.Add(new NoteTickEvent(phrase.Time, isAccent: phrase.IsPercussion));
            }
        }

        return SortAndDeduplicate(raw);
    }

    public static List<NoteTickEvent> SortAndDeduplicate(List<NoteTickEvent> raw)
    {
        // An empty input is returned as the same list instance.
        if (raw.Count == 0) return raw;

        // Sorting is not stable, so events with equal times may swap. The merge below keeps the
        // accent flag either way.
        raw.Sort((a, b) => a.Time.CompareTo(b.Time));

        var result = new List<NoteTickEvent>(raw.Count);
        for (int i = 0; i < raw.Count; i++)
        {
            var current = raw[i];
            // Non-finite times are dropped here so they never reach the cursor.
            if (double.IsNaN(current.Time) || double.IsInfinity(current.Time))
            {
                continue;
            }

            if (result.Count > 0)
            {
                var previous = result[result.Count - 1];
                // Compared with the last kept event, not the previous raw one. For 1.000, 1.0015
                // and 1.003, the second merges into 1.000, but the third is 0.003 away and gets
                // its own tick.
                var delta = Math.Abs(current.Time - previous.Time);
                if (delta <= DuplicateMergeEpsilonSeconds)
                {
                    // Prefer the accent flag if either side of the merge had it.
                    if (current.IsAccent && !previous.IsAccent)
                    {
                        // The earlier time is kept; only the accent flag is taken from the merged
                        // event.
                        result[result.Count - 1] = new NoteTickEvent(previous.Time, isAccent: true);
                    }

                    continue;
                }
            }

            result.Add(current);
        }

        return result;
    }

    private static object GetTrackObject(BasePlayer player)
    {
        // Prefer the untouched OriginalNoteTrack, falling back to NoteTrack.
        var type = player.GetType();

        // AccessTools.Property yields null when the property is absent, so both lookups can fall
        // through to null.
        var originalProperty = HarmonyLib.AccessTools.Property(type, "OriginalNoteTrack");
        var originalValue = originalProperty?.GetValue(player);
        if (originalValue != null) return originalValue;

        var noteTrackProperty = HarmonyLib.AccessTools.Property(type, "NoteTrack");
        return noteTrackProperty?.GetValue(player);
    }

    /// <summary>
    /// Defensive fallback for other track types. Reads a Notes collection where notes are
    /// ChartEvent-derived and keeps just Time. Accent status is not inferred here.
    /// </summary>
    private static List<NoteTickEvent> BuildFromReflectedTrack(object trackObj)
    {
        var trackType = trackObj.GetType();
        var notesProperty = HarmonyLib.AccessTools.Property(trackType, "Notes");
        if (notesProperty == null) return new List<NoteTickEvent>();

        if (notesProperty.GetValue(trackObj) is not System.Collections.IEnumerable enumerable)
        {
            return new List<NoteTickEvent>();
        }

        var raw = new List<NoteTickEvent>();
        foreach (var obj in enumerable)
        {
            // Items that are not ChartEvent are skipped. Accent status is never inferred on this
            // path.
            if (obj is not ChartEvent chartEvent) continue;
            raw.Add(new NoteTickEvent(chartEvent.Time, isAccent: false));
        }

        return SortAndDeduplicate(raw);
    }
}
