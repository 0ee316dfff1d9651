/*
 * Runs the command-line program end to end. Each test builds a small song with MbmSong, saves it
 * in its own temporary folder, calls the entry point through Run with the path and options, and
 * checks the exit code, the printed text and the MIDI file read back with NAudio. Unless -o names
 * another path, the output is song.mid beside the input. Run swaps the console writers during each
 * call, so the assembly turns test parallelization off.
 */
using NAudio.Midi;
using static Mbm2Midi.Tests.MbmSong;

namespace Mbm2Midi.Tests;

/// <summary>
/// One test a job of the command-line program, run through its entry point.
/// </summary>
public class ProgramTests
{
    [Fact]
    public void ConvertsSongToMidiFileBesideInput()
    {
        var song = new MbmSong();
        // Slot 0 plays MBM note 37 on the first channel; 0x10 in byte 11 triggers ADPCM sample 1,
        // which comes out on track 10 as drum note 36.
        song.Patterns.Add(Pattern(Step((0, 37), (11, 0x10))));
        var run = Run(song.Save());

        Assert.Equal(0, run.ExitCode);
        Assert.Contains($"Written: {song.OutputPath}", run.Output);
        Assert.Matches(@"MIDI: 11 tracks, \d+ events", run.Output);
        var midi = new MidiFile(song.OutputPath, false);
        Assert.Equal(1, midi.FileFormat);
        // Track 0 holds the name and tempo, track 1 the first channel and track 10 the drums.
        Assert.Equal(11, midi.Tracks);
        Assert.Equal(60, midi.DeltaTicksPerQuarterNote);
        Assert.Contains(midi.Events[0], e => e is TextEvent { Text: "Test Song" });
        // At 60 ticks per quarter note and one second per quarter note, one tick lasts 1/60 s,
        // matching the default 60 Hz rate.
        Assert.Contains(midi.Events[0], e => e is TempoEvent { MicrosecondsPerQuarterNote: 1_000_000 });
        Assert.Contains(midi.Events[1], e => e is PatchChangeEvent { Patch: 48, Channel: 1, AbsoluteTime: 0 });
        // Step 0 plays on tick 6 (speed 6); MBM note 37 is MIDI 60.
        Assert.Equal([(6L, 1, 60, 127)], NoteOns(midi, 1));
        Assert.Equal([(6L, 10, 36, 100)], NoteOns(midi, 10));
    }

    [Fact]
    public void WritesChosenOutputFileAtChosenRate()
    {
        var song = new MbmSong();
        song.Patterns.Add(Pattern(Step((0, 37))));
        string output = Path.Combine(song.Folder, "out.mid");
        var run = Run(song.Save(), "-o", output, "--hz", "50");

        Assert.Equal(0, run.ExitCode);
        // With --hz 50 the ticks per quarter note follow the rate, so a tick still lasts one
        // frame.
        Assert.Equal(50, new MidiFile(output, false).DeltaTicksPerQuarterNote);
        Assert.False(File.Exists(song.OutputPath));
    }

    [Fact]
    public void ChipSelectionPicksInstrumentList()
    {
        var song = new MbmSong();
        // Chip set 3 leaves the choice to --chip: msx-music takes music instrument 1 (flute, GM
        // 73), msx-audio the Strings 1 voice (GM 48).
        song.Header.ChannelChipSet[0] = 3;
        song.Header.InstrumentListMusic[0] = new InstrumentDataMusic { Instrument = 4 }; // OPLL flute, GM 73
        song.Header.StartInstrumentsMusic[0] = 1;
        song.Patterns.Add(Pattern(Step((0, 37))));
        int[] Programs(params string[] options) =>
            [.. song.Convert(options).Events[1].OfType<PatchChangeEvent>().Select(e => e.Patch)];

        Assert.Equal([73], Programs("--chip", "msx-music"));
        Assert.Equal([48], Programs("--chip", "msx-audio"));
        // The --chip msx-audio output is kept so the --chip-mode audio run can be compared byte
        // for byte.
        var audioBytes = File.ReadAllBytes(song.OutputPath);
        song.Convert("--chip-mode", "audio");
        Assert.Equal(audioBytes, File.ReadAllBytes(song.OutputPath));
    }

    [Fact]
    public void VerboseListsInstrumentsAndChips()
    {
        var song = new MbmSong();
        song.Patterns.Add(Pattern(Step((0, 37))));
        var run = Run(song.Save(), "-v");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("   1: Strings 1 -> GM 48 (String Ensemble 1)", run.Output);
        Assert.Contains("  Ch 0: Audio (start audio=1, music=0)", run.Output);
        Assert.Contains("Simulation completed: ", run.Output);
    }

    [Theory]
    [InlineData(new string[0], 1, "Usage: mbm2midi")]
    [InlineData(new[] { "--help" }, 0, "Usage: mbm2midi")]
    [InlineData(new[] { "song.mbm", "--hz", "44" }, 1, "--hz must be 50 or 60")]
    [InlineData(new[] { "song.mbm", "--bogus" }, 1, "Unknown option: --bogus")]
    [InlineData(new[] { "missing.mbm" }, 1, "File not found: missing.mbm")]
    public void HelpAndWrongInput(string[] args, int exitCode, string message)
    {
        var run = Run(args);

        Assert.Equal(exitCode, run.ExitCode);
        // Output and Error are joined because a message may go to either stream.
        Assert.Contains(message, run.Output + run.Error);
    }

    [Fact]
    public void TruncatedFileFailsWithoutOutput()
    {
        var song = new MbmSong();
        // The first 100 bytes cut the file off inside the header, so loading fails before anything
        // is written.
        File.WriteAllBytes(song.InputPath, song.ToBytes()[..100]);
        var run = Run(song.InputPath);

        Assert.Equal(1, run.ExitCode);
        Assert.StartsWith("Error: ", run.Error);
        Assert.False(File.Exists(song.OutputPath));
    }

    [Fact]
    public void EditModeFileReadsFieldsOneByteLaterAndEndsAfterSongLength()
    {
        // Edit mode keeps a 0xC9-entry position table; entries after SongLength are not played.
        var song = new MbmSong { EditMode = true, Positions = [1, 1] };
        song.Patterns.Add(Pattern(Step((0, 37))));
        var midi = song.Convert();

        Assert.Contains(midi.Events[0], e => e is TextEvent { Text: "Test Song" });
        Assert.Equal([(6L, 1, 60, 127)], NoteOns(midi, 1));
    }
}
