/*
 * Lists the tick sound styles that NoteTickSoundSynthesizer switches on to pick a synthesis
 * routine.
 */
namespace YargNoteTick;

public enum NoteTickSound
{
    /// <summary>
    /// GenerateSamples has no Off case, so Off synthesizes the Click sound.
    /// </summary>
    Off,
    Click,
    Beep,
    Clap,
    Woodblock,
    HiHat,
    Rimshot
}
