using NAudio.Midi;
using static Mbm2Midi.Tests.MbmSong;

namespace Mbm2Midi.Tests;

/// <summary>
/// The rules of loading, playing and writing a song that would give a wrong MIDI file if broken.
/// Unless a test changes it, a step lasts 6 ticks and step n plays on tick 6 * (n + 1).
/// </summary>
public class RuleTests
{
    private static List<int> Notes(MidiFile midi, int track = 1) => [.. NoteOns(midi, track).Select(n => n.Note)];

    // MBMFile

    [Fact]
    public void PatternCountComesFromHighestPositionEntry()
    {
        var song = new MbmSong { Positions = [1, 2] };
        song.Header.SongLength = 1;
        song.Patterns.Add(Pattern(Step((0, 37))));
        song.Patterns.Add(Pattern(Step((0, 40))));

        Assert.Equal([(6L, 1, 60, 127), (102L, 1, 63, 127)], NoteOns(song.Convert(), 1));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EmptyPatternCarriesOnInPreviousPatternBytes(bool addressPastEnd)
    {
        // Position 1 is entry 0, or entry 2 whose address lies past the end of the file.
        var song = new MbmSong { Positions = addressPastEnd ? [1, 2] : [1, 0] };
        song.Header.SongLength = 1;
        song.Patterns.Add([.. Pattern(), .. Step((0, 40))]);
        if (addressPastEnd) song.Patterns.Add([]);
        var bytes = song.ToBytes();
        if (addressPastEnd) BitConverter.GetBytes((ushort)0xFFFF).CopyTo(bytes, 376 + 2 + 2);
        File.WriteAllBytes(song.InputPath, bytes);

        Assert.Equal(0, Run(song.InputPath).ExitCode);
        var midi = new MidiFile(song.OutputPath, false);
        Assert.Equal([(102L, 1, 63, 127)], NoteOns(midi, 1));
    }

    // MbmSimulator

    [Fact]
    public void RleCodesExpandToZerosAndRunsStopAtStepEnd()
    {
        // Step 0: note, then 13 zeros cut to the 12 left. Step 1: note, 10 zeros, ADPCM sample 1
        // in byte 11, one zero for the command byte.
        var song = new MbmSong();
        song.Patterns.Add([37, 255, 40, 252, 0x10, 243]);
        var midi = song.Convert();

        Assert.Equal([60, 63], Notes(midi));
        Assert.Equal([(12L, 10, 36, 100)], NoteOns(midi, 10));
    }

    [Fact]
    public void TransposeWrapsNotesFromTheNextDecodedStep()
    {
        // Commands from 49 up transpose by cmd - 55 semitones: MBM note 1 (MIDI 24) wraps to 91
        // (MIDI 114) under 49 and goes to 6 (MIDI 29) under 60. Command 28 is no transpose.
        var song = new MbmSong();
        song.Patterns.Add(Pattern(Step((0, 1), (12, 28)), Step((0, 1), (12, 49)), Step((0, 1), (12, 60)), Step((0, 1))));

        Assert.Equal([24, 24, 114, 29], Notes(song.Convert()));
    }

    [Fact]
    public void TempoCommandSetsTicksPerStep()
    {
        // Start tempo 1 plays at the fastest 2 ticks a step; command 20 gives 25 - 20 = 5.
        var song = new MbmSong();
        song.Header.StartTempo = 1;
        song.Patterns.Add(Pattern(Step((0, 37), (12, 20)), Step((0, 40)), Step((0, 44))));

        Assert.Equal([2L, 7, 12], NoteOns(song.Convert(), 1).Select(n => n.Tick));
    }

    [Fact]
    public void PatternEndCommandMovesToNextPosition()
    {
        var song = new MbmSong { Positions = [1, 2] };
        song.Header.SongLength = 1;
        song.Patterns.Add(Pattern(Step((12, 24)), Step((0, 37))));
        song.Patterns.Add(Pattern(Step((0, 40))));

        Assert.Equal([(12L, 1, 63, 127)], NoteOns(song.Convert(), 1));
    }

    [Fact]
    public void DrumModeKeepsMusicOffChannelsSixToEight()
    {
        var song = new MbmSong();
        song.Header.Sustain = 0x20;
        song.Header.ChannelChipSet[5] = song.Header.ChannelChipSet[6] = 2;
        song.Header.InstrumentListMusic[0] = new InstrumentDataMusic { Instrument = 4, Volume = 1 };
        song.Header.StartInstrumentsMusic[5] = song.Header.StartInstrumentsMusic[6] = 1;
        song.Patterns.Add(Pattern(Step((5, 37), (6, 37))));
        var midi = song.Convert();

        Assert.Contains(midi.Events[6], e => e is PatchChangeEvent { Patch: 73 });
        Assert.Equal([60], Notes(midi, 6));
        Assert.Equal(2, midi.Events[7].Count); // name and end of track
    }

    // MidiBuilder

    [Fact]
    public void VolumeSetsChannelVolumeAndNextVelocity()
    {
        // Codes 114..176 are volumes 0 (loudest) to 62 (silent).
        var song = new MbmSong();
        song.Patterns.Add(Pattern(Step((0, 114)), Step((0, 176)), Step((0, 37))));
        var midi = song.Convert();

        Assert.Equal([127, 0], midi.Events[1].OfType<ControlChangeEvent>()
            .Where(e => e.Controller == MidiController.MainVolume).Select(e => e.ControllerValue));
        Assert.Equal([(18L, 1, 60, 1)], NoteOns(midi, 1));
    }

    [Fact]
    public void SustainHoldsPedalOverNoteOff()
    {
        var song = new MbmSong();
        song.Patterns.Add(Pattern(Step((0, 37)), Step((0, 237))));
        var events = song.Convert().Events[1].Where(e => e.AbsoluteTime >= 12 && e is not MetaEvent).ToList();

        Assert.Equal(3, events.Count);
        Assert.True(events[0] is ControlChangeEvent { AbsoluteTime: 12, Controller: MidiController.Sustain, ControllerValue: 127 });
        Assert.True(events[1] is NoteEvent { AbsoluteTime: 12, CommandCode: MidiCommandCode.NoteOff, NoteNumber: 60 });
        Assert.True(events[2] is ControlChangeEvent { AbsoluteTime: 13, Controller: MidiController.Sustain, ControllerValue: 0 });
    }

    [Fact]
    public void NoteLinkBendsFromSoundingNote()
    {
        // Code 190 links one semitone up: 8192 + 4096. The next note starts from the centre.
        var song = new MbmSong();
        song.Patterns.Add(Pattern(Step((0, 37)), Step((0, 190)), Step((0, 40))));

        Assert.Equal([12288, 8192], song.Convert().Events[1].OfType<PitchWheelChangeEvent>().Select(e => e.Pitch));
    }

    [Fact]
    public void NoteOffsMatchSoundingNotesAndDeltasNeverGoBack()
    {
        // A stray note-off writes nothing, a note-on over a sounding note releases it first, and a
        // volume change at a sustain's tick goes out with the pedal release one tick later without
        // moving the next note.
        var song = new MbmSong();
        song.Patterns.Add(Pattern());
        song.Save();
        var builder = new MidiBuilder(MBMFile.Load(song.InputPath), 60, "stereo", false);
        var midi = builder.Build([new CapturedEvent(5, 0, CapturedEventType.NoteOff),
            new CapturedEvent(6, 0, CapturedEventType.NoteOn, 37), new CapturedEvent(12, 0, CapturedEventType.NoteOn, 40),
            new CapturedEvent(18, 0, CapturedEventType.Sustain), new CapturedEvent(18, 0, CapturedEventType.VolumeChange),
            new CapturedEvent(24, 0, CapturedEventType.NoteOn, 44)]);
        var events = midi.Chunks.OfType<Melanchall.DryWetMidi.Core.TrackChunk>().ElementAt(1).Events;

        Assert.Equal([0L, 6, 0, 6, 0, 6, 0, 1, 0, 5, 0], events.Select(e => e.DeltaTime));
        Assert.Equal([60, 63, 67], events.OfType<Melanchall.DryWetMidi.Core.NoteOffEvent>().Select(e => (int)e.NoteNumber));
    }

    [Fact]
    public void DrumTrackMapsFmBitsPsgMaskAndAdpcmSamples()
    {
        // Drum 1 is FM kick and snare with ADPCM sample 1 re-triggering the kick; drum 2 (0xA3) is
        // FM cymbal and hi-hat with PSG mask 5, the low-mid tom.
        var song = new MbmSong();
        song.Header.Sustain = 0x20;
        song.Header.ChannelChipSet[9] = 3;
        song.Header.DrumSetupMusicPsg[0] = 16 | 8;
        song.Header.DrumSetupMusicPsg[1] = 0xA3;
        song.Patterns.Add(Pattern(Step((11, 0x11)), Step((11, 0x02))));
        var drums = song.Convert().Events[10].OfType<NoteEvent>().ToList();

        var on = MidiCommandCode.NoteOn;
        var off = MidiCommandCode.NoteOff;
        Assert.Equal([(6L, on, 36), (6, on, 38), (6, off, 36), (6, on, 36),
            (12, off, 36), (12, off, 38), (12, on, 49), (12, on, 42), (12, on, 47)],
            drums.Take(9).Select(e => (e.AbsoluteTime, e.CommandCode, e.NoteNumber)));
        Assert.All(drums, e => Assert.Equal(10, e.Channel));
    }

    // InstrumentMapper and MbmConstants

    [Fact]
    public void InstrumentMapsMatchPresetsAndFallBack()
    {
        var song = new MbmSong();
        song.Header.VoiceDataAudio[0, 3] = 64;  // byte 3 is left out of the match
        song.Header.VoiceDataAudio[1, 0] = 1;   // matches no preset
        song.Header.InstrumentListMusic[0] = new InstrumentDataMusic { Instrument = 16 };
        song.Patterns.Add(Pattern());
        song.Save();
        var file = MBMFile.Load(song.InputPath);

        Assert.Equal(48, InstrumentMapper.MapAudioInstrument(file, 1));
        Assert.Equal(80, InstrumentMapper.MapAudioInstrument(file, 2));
        Assert.Equal(0, InstrumentMapper.MapMusicInstrument(file, 1));
    }
}
