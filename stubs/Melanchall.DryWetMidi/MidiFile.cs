// Stand-in for the DryWetMidi package, which the NuGet registry here does not serve.
// Writing hands on to NAudio.Midi.
using System.Text;
using NA = NAudio.Midi;

namespace Melanchall.DryWetMidi.Core;

/// <summary>
/// Layout of a written MIDI file; the value is the file format number.
/// </summary>
public enum MidiFileFormat
{
    MultiTrack = 1
}

/// <summary>
/// Options for writing a MIDI file.
/// </summary>
public class WritingSettings
{
    public Encoding TextEncoding { get; set; } = Encoding.ASCII;
}

/// <summary>
/// Time division given as ticks per quarter note.
/// </summary>
public class TicksPerQuarterNoteTimeDivision
{
    public short TicksPerQuarterNote { get; }

    public TicksPerQuarterNoteTimeDivision(short ticksPerQuarterNote)
    {
        TicksPerQuarterNote = ticksPerQuarterNote;
    }
}

/// <summary>
/// A chunk of a MIDI file.
/// </summary>
public abstract class MidiChunk
{
}

/// <summary>
/// A track chunk: events in order, each timed by its delta time.
/// </summary>
public class TrackChunk : MidiChunk
{
    public List<MidiEvent> Events { get; }

    public TrackChunk(MidiEvent[] events)
    {
        Events = [.. events];
    }
}

/// <summary>
/// A Standard MIDI file.
/// </summary>
public class MidiFile
{
    public List<MidiChunk> Chunks { get; } = [];
    public TicksPerQuarterNoteTimeDivision TimeDivision { get; set; } = new(96);

    /// <summary>
    /// Write the track chunks to a file; each track is closed with an end-of-track event.
    /// </summary>
    public void Write(string filePath, bool overwriteFile, MidiFileFormat format, WritingSettings settings)
    {
        if (!overwriteFile && File.Exists(filePath))
            throw new IOException($"File already exists: {filePath}");

        var collection = new NA.MidiEventCollection((int)format, TimeDivision.TicksPerQuarterNote);
        foreach (var track in Chunks.OfType<TrackChunk>())
        {
            var trackEvents = new List<NA.MidiEvent>();
            long time = 0;
            foreach (var midiEvent in track.Events)
            {
                time += midiEvent.DeltaTime;
                trackEvents.Add(midiEvent.ToNAudio(time, settings));
            }
            trackEvents.Add(new NA.MetaEvent(NA.MetaEventType.EndTrack, 0, time));
            collection.AddTrack(trackEvents);
        }
        NA.MidiFile.Export(filePath, collection);
    }
}
