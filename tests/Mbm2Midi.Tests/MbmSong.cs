using Mbm2Midi;
using NAudio.Midi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mbm2Midi.Tests;

/// <summary>
/// Test helper: lays out a small .mbm song in the order MBMFile.LoadFromFile reads it, runs the
/// program's entry point on it and reads the written MIDI file back.
/// </summary>
public class MbmSong
{
    public MBMHeader Header { get; } = new() { StartTempo = 6, GlobalChipMode = 2, TrackName = "Test Song", LoopPosition = 0xFF };
    public bool EditMode { get; set; }
    public byte[] Positions { get; set; } = [1];
    public List<byte[]> Patterns { get; } = [];
    public string Folder { get; } = Directory.CreateTempSubdirectory("mbm2midi-").FullName;
    public string InputPath => Path.Combine(Folder, "song.mbm");
    /// <summary>
    /// Where the program writes by default: beside the input, with the extension .mid.
    /// </summary>
    public string OutputPath => Path.Combine(Folder, "song.mid");

    public MbmSong()
    {
        // Every channel plays on MSX-Audio; instrument 1 is the "Strings 1" voice (GM 48).
        Array.Fill(Header.ChannelChipSet, (byte)1);
        var strings1 = MbmConstants.AudioVoicePresets.Single(p => p.Name == "Strings 1").Data;
        for (int j = 0; j < 9; j++) Header.VoiceDataAudio[0, j] = strings1[j];
        Header.StartInstrumentsAudio[0] = 1;
    }

    /// <summary>
    /// One RLE-packed 13-byte step: runs of zero bytes become code 242 + run length.
    /// </summary>
    public static byte[] Step(params (int Slot, int Code)[] codes)
    {
        var raw = new byte[13];
        foreach (var (slot, code) in codes) raw[slot] = (byte)code;
        var packed = new List<byte>();
        for (int i = 0; i < 13; i++)
        {
            if (raw[i] != 0) { packed.Add(raw[i]); continue; }
            int run = 1;
            while (i + 1 < 13 && raw[i + 1] == 0) { run++; i++; }
            packed.Add((byte)(242 + run));
        }
        return [.. packed];
    }

    /// <summary>
    /// A pattern of the given steps, filled up with empty ones to the 16 steps a position plays.
    /// </summary>
    public static byte[] Pattern(params byte[][] steps) =>
        [.. steps.Concat(Enumerable.Repeat(Step(), 16 - Math.Min(16, steps.Length))).SelectMany(s => s)];

    public byte[] ToBytes()
    {
        var h = Header;
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        if (EditMode) w.Write((byte)0xFF);
        w.Write(h.SongLength);
        w.Write(h.Id);
        foreach (byte b in h.VoiceDataAudio) w.Write(b);
        w.Write(h.InstrumentListAudio);
        foreach (var inst in h.InstrumentListMusic) { w.Write(inst.Instrument); w.Write(inst.Volume); }
        w.Write(h.ChannelChipSet);
        w.Write(h.StartTempo);
        w.Write(h.Sustain);
        w.Write(System.Text.Encoding.ASCII.GetBytes(h.TrackName.PadRight(40)));
        w.Write(h.GlobalChipMode);
        w.Write(h.StartInstrumentsAudio);
        w.Write(h.StartInstrumentsMusic);
        foreach (byte b in h.OriginalInstrumentData) w.Write(b);
        w.Write(h.OriginalInstrumentProg);
        w.Write(System.Text.Encoding.ASCII.GetBytes(h.SampleKitName.PadRight(8, '\0')));
        w.Write(h.DrumSetupMusicPsg);
        w.Write(h.DrumVolumesMusic);
        foreach (ushort f in h.DrumFrequenciesMusic) w.Write(f);
        w.Write(new byte[2]);
        w.Write(h.StartReverb);
        w.Write(h.LoopPosition);
        var positions = EditMode ? [.. Positions, .. new byte[0xC9 - Positions.Length]] : Positions;
        w.Write(positions);
        // Pattern addresses are offsets into the whole file.
        long address = stream.Position + 2 * Patterns.Count;
        foreach (var pattern in Patterns) { w.Write((ushort)address); address += pattern.Length; }
        foreach (var pattern in Patterns) w.Write(pattern);
        w.Flush();
        return stream.ToArray();
    }

    public string Save()
    {
        File.WriteAllBytes(InputPath, ToBytes());
        return InputPath;
    }

    /// <summary>
    /// Saves the song and converts it with the given options; fails unless the program succeeds.
    /// </summary>
    public MidiFile Convert(params string[] options)
    {
        var run = Run([Save(), .. options]);
        Assert.True(run.ExitCode == 0, run.Error);
        return new MidiFile(OutputPath, false);
    }

    /// <summary>
    /// Runs the program's entry point, as dotnet run does, and captures what it prints.
    /// </summary>
    public static (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var exitCode = (int)typeof(MbmToMidiConverter).Assembly.EntryPoint!.Invoke(null, [args])!;
            return (exitCode, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    /// <summary>
    /// The note-ons of one track as (tick, channel, note, velocity).
    /// </summary>
    public static List<(long Tick, int Channel, int Note, int Velocity)> NoteOns(MidiFile midi, int track) =>
        [.. midi.Events[track].OfType<NoteOnEvent>().Where(e => e.CommandCode == MidiCommandCode.NoteOn)
            .Select(e => (e.AbsoluteTime, e.Channel, e.NoteNumber, e.Velocity))];
}
