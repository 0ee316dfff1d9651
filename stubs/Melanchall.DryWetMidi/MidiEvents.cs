// Stand-in for the DryWetMidi package, which the NuGet registry here does not serve.
// Each event turns itself into the NAudio.Midi event that writes it.
using Melanchall.DryWetMidi.Common;
using NA = NAudio.Midi;

namespace Melanchall.DryWetMidi.Core;

/// <summary>
/// A MIDI event timed by its distance in ticks from the previous event of its track.
/// </summary>
public abstract class MidiEvent
{
    public long DeltaTime { get; set; }

    internal abstract NA.MidiEvent ToNAudio(long absoluteTime, WritingSettings settings);
}

/// <summary>
/// An event sent on one MIDI channel; channels count from 0 here and from 1 in NAudio.
/// </summary>
public abstract class ChannelEvent : MidiEvent
{
    public FourBitNumber Channel { get; set; }

    protected int NAudioChannel => Channel + 1;
}

/// <summary>
/// Meta event holding the name of a sequence or track.
/// </summary>
public class SequenceTrackNameEvent : MidiEvent
{
    public string Text { get; }

    public SequenceTrackNameEvent(string text)
    {
        Text = text;
    }

    internal override NA.MidiEvent ToNAudio(long absoluteTime, WritingSettings settings) =>
        new NA.RawMetaEvent(NA.MetaEventType.SequenceTrackName, absoluteTime, settings.TextEncoding.GetBytes(Text));
}

/// <summary>
/// Meta event setting the tempo in microseconds per quarter note.
/// </summary>
public class SetTempoEvent : MidiEvent
{
    public long MicrosecondsPerQuarterNote { get; }

    public SetTempoEvent(long microsecondsPerQuarterNote)
    {
        MicrosecondsPerQuarterNote = microsecondsPerQuarterNote;
    }

    internal override NA.MidiEvent ToNAudio(long absoluteTime, WritingSettings settings) =>
        new NA.TempoEvent((int)MicrosecondsPerQuarterNote, absoluteTime);
}

/// <summary>
/// Selects the program (instrument) of a channel.
/// </summary>
public class ProgramChangeEvent : ChannelEvent
{
    public SevenBitNumber ProgramNumber { get; }

    public ProgramChangeEvent(SevenBitNumber programNumber)
    {
        ProgramNumber = programNumber;
    }

    internal override NA.MidiEvent ToNAudio(long absoluteTime, WritingSettings settings) =>
        new NA.PatchChangeEvent(absoluteTime, NAudioChannel, ProgramNumber);
}

/// <summary>
/// A note-on or note-off event.
/// </summary>
public abstract class NoteEvent : ChannelEvent
{
    private readonly NA.MidiCommandCode commandCode;

    public SevenBitNumber NoteNumber { get; }
    public SevenBitNumber Velocity { get; }

    private protected NoteEvent(NA.MidiCommandCode commandCode, SevenBitNumber noteNumber, SevenBitNumber velocity)
    {
        this.commandCode = commandCode;
        NoteNumber = noteNumber;
        Velocity = velocity;
    }

    internal override NA.MidiEvent ToNAudio(long absoluteTime, WritingSettings settings) =>
        new NA.NoteEvent(absoluteTime, NAudioChannel, commandCode, NoteNumber, Velocity);
}

/// <summary>
/// Starts a note.
/// </summary>
public class NoteOnEvent : NoteEvent
{
    public NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity)
        : base(NA.MidiCommandCode.NoteOn, noteNumber, velocity)
    {
    }
}

/// <summary>
/// Ends a note.
/// </summary>
public class NoteOffEvent : NoteEvent
{
    public NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity)
        : base(NA.MidiCommandCode.NoteOff, noteNumber, velocity)
    {
    }
}

/// <summary>
/// Sets a controller of a channel.
/// </summary>
public class ControlChangeEvent : ChannelEvent
{
    public SevenBitNumber ControlNumber { get; }
    public SevenBitNumber ControlValue { get; }

    public ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue)
    {
        ControlNumber = controlNumber;
        ControlValue = controlValue;
    }

    internal override NA.MidiEvent ToNAudio(long absoluteTime, WritingSettings settings) =>
        new NA.ControlChangeEvent(absoluteTime, NAudioChannel, (NA.MidiController)(byte)ControlNumber, ControlValue);
}

/// <summary>
/// Sets the pitch wheel of a channel (0..16383, 8192 is the centre).
/// </summary>
public class PitchBendEvent : ChannelEvent
{
    public ushort PitchValue { get; }

    public PitchBendEvent(ushort pitchValue)
    {
        PitchValue = pitchValue;
    }

    internal override NA.MidiEvent ToNAudio(long absoluteTime, WritingSettings settings) =>
        new NA.PitchWheelChangeEvent(absoluteTime, NAudioChannel, PitchValue);
}
