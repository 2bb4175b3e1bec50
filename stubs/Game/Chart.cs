// Stand-in for the game's chart model (YARG.Core.Chart): a plain stand-in with the members that
// src/ reads. See README.md.
using System.Collections.Generic;

namespace YARG.Core.Chart
{
    public class ChartEvent
    {
        /// <summary>
        /// Song time in seconds.
        /// </summary>
        public double Time { get; set; }
    }

    /// <summary>
    /// A note; a chord is a parent note with its other notes as children.
    /// </summary>
    public abstract class Note<TNote> : ChartEvent where TNote : Note<TNote>
    {
        private readonly List<TNote> _childNotes = new();

        public IReadOnlyList<TNote> ChildNotes => _childNotes;
        public bool IsChild { get; private set; }
        public bool IsChord => _childNotes.Count > 0;
        public bool IsBigRockEnding { get; set; }

        public void AddChildNote(TNote note)
        {
            ((Note<TNote>)note).IsChild = true;
            _childNotes.Add(note);
        }
    }

    public sealed class GuitarNote : Note<GuitarNote>
    {
    }

    public sealed class ProKeysNote : Note<ProKeysNote>
    {
    }

    public sealed class DrumNote : Note<DrumNote>
    {
        public bool IsAccent { get; set; }
    }

    /// <summary>
    /// A vocal note, or a phrase whose children are its notes.
    /// </summary>
    public sealed class VocalNote : Note<VocalNote>
    {
        public bool IsPhrase { get; set; }
        public bool IsPercussion { get; set; }
        public bool IsEmptyPhrase => IsPhrase && ChildNotes.Count == 0;
    }

    public sealed class InstrumentDifficulty<TNote> where TNote : ChartEvent
    {
        public InstrumentDifficulty(List<TNote> notes)
        {
            Notes = notes;
        }

        public List<TNote> Notes { get; }
    }
}
