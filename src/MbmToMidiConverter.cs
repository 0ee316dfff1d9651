/*
 * Runs the whole conversion: it loads the MBM file, prints its details, simulates playback into
 * captured events, builds a MIDI file from those events and writes it, then prints track and event
 * counts. The public properties are the settings and must be set before Convert is called.
 * ChipSelection goes to both the simulator and the MIDI builder, so both use the same routing,
 * while UpdateHz goes only to the builder.
 */
namespace Mbm2Midi;

/// <summary>
/// Main converter that orchestrates the MBM to MIDI conversion pipeline.
/// </summary>
public class MbmToMidiConverter {
    public string InputPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    /// <summary>
    /// The player tick rate handed to MidiBuilder; the simulator itself counts ticks without
    /// knowing their length.
    /// </summary>
    public int UpdateHz { get; set; } = 60;
    public string ChipSelection { get; set; } = "stereo";
    public bool Verbose { get; set; } = false;

    /// <summary>
    /// Run the full conversion pipeline.
    /// </summary>
    public void Convert() {
        // Step 1: Load MBM file
        if (Verbose) {
            Console.WriteLine($"Loading: {InputPath}");
        }
        var mbmFile = MBMFile.Load(InputPath);

        // Print song info
        PrintSongInfo(mbmFile);

        // Step 2: Simulate playback to capture events
        if (Verbose) {
            Console.WriteLine("Simulating playback...");
        }
        // Simulate must run before Events is read, because Build gets the list the simulator
        // filled.
        var simulator = new MbmSimulator(mbmFile, ChipSelection);
        simulator.Simulate(Verbose);

        // Step 3: Build MIDI from captured events
        if (Verbose) {
            Console.WriteLine("Building MIDI file...");
        }
        var midiBuilder = new MidiBuilder(mbmFile, UpdateHz, ChipSelection, Verbose);
        var midiFile = midiBuilder.Build(simulator.Events);

        // Step 4: Write MIDI file
        var writingSettings = new Melanchall.DryWetMidi.Core.WritingSettings {
            TextEncoding = System.Text.Encoding.ASCII
        };
        // An existing output file is replaced, and text events are written as ASCII.
        midiFile.Write(OutputPath,
            overwriteFile: true,
            format: Melanchall.DryWetMidi.Core.MidiFileFormat.MultiTrack,
            settings: writingSettings);

        Console.WriteLine($"Written: {OutputPath}");

        // Print summary
        PrintSummary(simulator, midiFile);
    }

    private void PrintSongInfo(MBMFile mbmFile) {
        Console.WriteLine($"Song: {mbmFile.Header.TrackName}");
        // SongLength is the last position index, so one is added to give the count.
        Console.WriteLine($"Length: {mbmFile.Header.SongLength + 1} positions");
        Console.WriteLine($"Tempo: {mbmFile.Header.StartTempo} (speed)");
        Console.WriteLine($"Mode: {(mbmFile.IsEditMode ? "Edit" : "User")}");
        Console.WriteLine($"Drum mode: {(mbmFile.Header.IsDrumMode ? "Yes" : "No")}");
        Console.WriteLine($"Chip mode: {(mbmFile.Header.GlobalChipMode switch { 0 => "MSX-Audio", 1 => "MSX-Music", _ => "Stereo" })}");
        // A loop byte of 0xFF is shown as no loop.
        Console.WriteLine($"Loop: {(mbmFile.Header.LoopPosition == 0xFF ? "Off" : $"Position {mbmFile.Header.LoopPosition}")}");

        if (!string.IsNullOrEmpty(mbmFile.Header.SampleKitName)) {
            Console.WriteLine($"Sample kit: {mbmFile.Header.SampleKitName}");
        }

        if (Verbose) {
            Console.WriteLine();
            Console.WriteLine("Instruments (MSX-Audio):");
            for (int i = 0; i < 16; i++) {
                var voice = new byte[MbmConstants.AudioInstrumentDataSize];
                for (int j = 0; j < MbmConstants.AudioInstrumentDataSize; j++) voice[j] = mbmFile.Header.VoiceDataAudio[i, j];
                string name = MbmConstants.LookupAudioVoiceName(voice) ?? "Custom";
                // Voice slots that are all zero are skipped as unused. The others show the
                // looked-up name, or "Custom", together with their General MIDI mapping.
                bool isEmpty = voice.All(b => b == 0);
                if (!isEmpty) {
                    int gmProg = InstrumentMapper.MapAudioInstrument(mbmFile, i + 1);
                    Console.WriteLine($"  {i + 1,2}: {name} -> GM {gmProg} ({InstrumentMapper.GetGmProgramName(gmProg)})");
                }
            }

            Console.WriteLine("Instruments (MSX-Music):");
            for (int i = 0; i < 16; i++) {
                int inst = mbmFile.Header.InstrumentListMusic[i].Instrument;
                int vol = mbmFile.Header.InstrumentListMusic[i].Volume;
                // A music slot with both instrument and volume at zero is treated as empty.
                if (inst > 0 || vol > 0) {
                    int gmProg = InstrumentMapper.MapMusicInstrument(mbmFile, i + 1);
                    Console.WriteLine($"  {i + 1,2}: OPLL {inst} (vol {vol}) -> GM {gmProg} ({InstrumentMapper.GetGmProgramName(gmProg)})");
                }
            }

            Console.WriteLine("\nChannel chip assignments:");
            for (int i = 0; i < 10; i++) {
                int chip = mbmFile.Header.ChannelChipSet[i];
                string chipName = chip switch {
                    1 => "Audio",
                    2 => "Music",
                    3 => "Stereo",
                    _ => $"Unknown ({chip})"
                };
                // Indexes are capped at 8, so slot 9 shows the start instruments of slot 8.
                Console.WriteLine($"  Ch {i}: {chipName} (start audio={mbmFile.Header.StartInstrumentsAudio[Math.Min(i, 8)]}, music={mbmFile.Header.StartInstrumentsMusic[Math.Min(i, 8)]})");
            }
            Console.WriteLine();
        }
    }

    private void PrintSummary(MbmSimulator simulator, Melanchall.DryWetMidi.Core.MidiFile midiFile) {
        // Events are counted across track chunks only; chunks of any other type are ignored.
        int totalEvents = midiFile.Chunks.OfType<Melanchall.DryWetMidi.Core.TrackChunk>()
            .Sum(track => track.Events.Count);
        int trackCount = midiFile.Chunks.OfType<Melanchall.DryWetMidi.Core.TrackChunk>().Count();
        Console.WriteLine($"MIDI: {trackCount} tracks, {totalEvents} events");
    }
}
