/*
 * Declares the event kinds that MidiBuilder switches on, and a struct pairing an instrument byte
 * with a volume byte.
 */
namespace Mbm2Midi;

public enum CapturedEventType
{
    NoteOn,
    NoteOff,
    InstrumentChangeAudio,
    InstrumentChangeMusic,
    VolumeChange,
    TempoChange,
    PitchBend,
    NoteLink,
    DrumHit,
    AdpcmHit,
    Sustain,
    StereoChange
}

public struct InstrumentDataMusic
{
    public byte Instrument;
    public byte Volume;
}
