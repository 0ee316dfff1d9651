/*
 * Converts a list of captured events into a multi-track MIDI file. The file has one tempo track,
 * one track per channel in MbmConstants.NumChannels, and a drum track on MIDI channel index 9.
 * Ticks per quarter note equal updateHz, and the tempo is fixed at one quarter note per second, so
 * one tick is one update frame. Each melodic track keeps only its own channel's events and turns
 * absolute ticks into deltas from the last event it wrote. The per-channel arrays are reset at the
 * start of Build, so the same builder can be reused. A NoteOn's velocity comes from the last
 * VolumeChange on the same channel.
 */
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Common;

namespace Mbm2Midi;

public class MidiBuilder
{
    private readonly MBMFile mbmFile;
    /// <summary>
    /// Used as ticks per quarter note, so with the fixed 60 BPM tempo one tick lasts 1/updateHz
    /// seconds: about 16.7 ms at 60, and 20 ms at 50.
    /// </summary>
    private readonly int updateHz;
    /// <summary>
    /// Only the exact strings "msx-audio" and "msx-music" force a chip in ShouldUseAudioChip; any
    /// other value falls back to the header's GlobalChipMode.
    /// </summary>
    private readonly string chipSelection;
    private readonly bool verbose;

    // Per-channel tracking
    private readonly int[] currentNote = new int[MbmConstants.NumChannels];
    /// <summary>
    /// -1 means no program has been written yet for the channel; it is overwritten with each
    /// program change emitted.
    /// </summary>
    private readonly int[] currentGmProgram = new int[MbmConstants.NumChannels];
    /// <summary>
    /// Holds the raw MBM volume rather than the CC value, because NoteOn converts it to velocity; 0
    /// maps to the loudest velocity.
    /// </summary>
    private readonly int[] currentVolume = new int[MbmConstants.NumChannels];
    private readonly long[] cumulativePitchBend = new long[MbmConstants.NumChannels];

    public MidiBuilder(MBMFile mbmFile, int updateHz, string chipSelection, bool verbose)
    {
        this.mbmFile = mbmFile;
        this.updateHz = updateHz;
        this.chipSelection = chipSelection;
        this.verbose = verbose;
    }

    /// <summary>
    /// Builds the tracks in a fixed order (tempo, then melodic channels in index order, then
    /// drums), and each track walks the whole event list on its own.
    /// </summary>
    public MidiFile Build(IReadOnlyList<CapturedEvent> events)
    {
        var midiFile = new MidiFile();
        // With updateHz 60 this gives 60 ticks per quarter note; at the 1,000,000 µs tempo below,
        // each tick is 1/60 s.
        midiFile.TimeDivision = new TicksPerQuarterNoteTimeDivision((short)updateHz);

        // Initialize tracking arrays
        Array.Fill(currentVolume, 0);
        Array.Fill(currentNote, 0);
        Array.Fill(currentGmProgram, -1);
        Array.Fill(cumulativePitchBend, 0L);

        // Track 0: Tempo track
        var tempoTrack = BuildTempoTrack(events);
        midiFile.Chunks.Add(tempoTrack);

        // Tracks 1-9: Channel melodic tracks
        for (int ch = 0; ch < MbmConstants.NumChannels; ch++)
        {
            var trackChunk = BuildMelodicTrack(ch, events);
            midiFile.Chunks.Add(trackChunk);
        }

        // Track 10: Drum track
        var drumTrack = BuildDrumTrack(events);
        midiFile.Chunks.Add(drumTrack);

        return midiFile;
    }

    /// <summary>
    /// Holds only the header track name, when it is present, and one tempo event at tick 0.
    /// </summary>
    private TrackChunk BuildTempoTrack(IReadOnlyList<CapturedEvent> events)
    {
        var trackEvents = new List<MidiEvent>();

        if (!string.IsNullOrEmpty(mbmFile.Header.TrackName))
        {
            trackEvents.Add(new SequenceTrackNameEvent(mbmFile.Header.TrackName));
        }

        // Set tempo to 60 BPM (exactly) in microseconds per quarter note
        // 1 second per beat = 1 tick per frame at this resolution
        var tempo = new SetTempoEvent(1000000); // 60 BPM exact
        tempo.DeltaTime = 0;
        trackEvents.Add(tempo);

        return new TrackChunk(trackEvents.ToArray());
    }

    /// <summary>
    /// Uses local state for the sounding MIDI note, whether a program has been sent, and the bend
    /// offset. Every branch that writes an event advances lastTick, so the next delta counts from
    /// it.
    /// </summary>
    private TrackChunk BuildMelodicTrack(int channel, IReadOnlyList<CapturedEvent> events)
    {
        var trackEvents = new List<MidiEvent>();
        int midiChannel = channel;

        // Track name
        var nameEvent = new SequenceTrackNameEvent($"Channel {channel + 1}");
        trackEvents.Add(nameEvent);

        long lastTick = 0;
        // Kept because NoteOff, Sustain and NoteLink events do not carry the note to release or
        // bend from.
        int activeNote = -1; // MIDI note number currently on
        bool instrumentSet = false;
        // Counted in PitchBend units, where one unit equals 64 pitch-wheel steps.
        long currentPitchBend = 0;

        foreach (var ev in events)
        {
            if (ev.Channel != channel)
                continue;

            // Delta is measured from the last emitted event, not the last seen one; every branch
            // that writes an event must update lastTick and zero deltaTime before writing another
            // at the same tick.
            // A sustain release sets lastTick one tick ahead, so an event at the sustain's own tick
            // goes out with the release.
            long eventTick = Math.Max(ev.Tick, lastTick);
            long deltaTime = eventTick - lastTick;

            switch (ev.Type)
            {
                case CapturedEventType.InstrumentChangeAudio:
                case CapturedEventType.InstrumentChangeMusic:
                    int gmProgram = GetGmProgram(ev);
                    // Duplicate changes that map to the same GM program write nothing and leave
                    // lastTick where it is. The first change on a track is always written, even if
                    // it matches the stored value.
                    if (gmProgram != currentGmProgram[channel] || !instrumentSet)
                    {
                        currentGmProgram[channel] = gmProgram;
                        var progChange = new ProgramChangeEvent((SevenBitNumber)(byte)gmProgram);
                        progChange.Channel = (FourBitNumber)(byte)midiChannel;
                        progChange.DeltaTime = deltaTime;
                        trackEvents.Add(progChange);
                        lastTick = eventTick;
                        deltaTime = 0;
                        instrumentSet = true;
                    }
                    break;

                case CapturedEventType.NoteOn:
                    int midiNote = MbmNoteToMidi(ev.Value1);
                    // MBM notes below -23 or above 104 fall outside MIDI's 0 to 127 range; they
                    // are dropped without releasing the current note.
                    if (midiNote < 0 || midiNote > 127)
                        break;

                    // A note still sounding is released before the new one starts
                    if (activeNote >= 0)
                    {
                        var prevNoteOff = new NoteOffEvent((SevenBitNumber)(byte)activeNote, (SevenBitNumber)0);
                        prevNoteOff.Channel = (FourBitNumber)(byte)midiChannel;
                        prevNoteOff.DeltaTime = deltaTime;
                        trackEvents.Add(prevNoteOff);
                        lastTick = eventTick;
                        deltaTime = 0;
                    }

                    // Ensure instrument is set
                    if (!instrumentSet)
                    {
                        int defaultGm = GetDefaultGmProgram(channel);
                        currentGmProgram[channel] = defaultGm;
                        var progChange = new ProgramChangeEvent((SevenBitNumber)(byte)defaultGm);
                        progChange.Channel = (FourBitNumber)(byte)midiChannel;
                        progChange.DeltaTime = deltaTime;
                        trackEvents.Add(progChange);
                        lastTick = eventTick;
                        deltaTime = 0;
                        instrumentSet = true;
                    }

                    // Reset pitch bend if needed
                    if (currentPitchBend != 0)
                    {
                        currentPitchBend = 0;
                        var bendReset = new PitchBendEvent(8192); // center
                        bendReset.Channel = (FourBitNumber)(byte)midiChannel;
                        bendReset.DeltaTime = deltaTime;
                        trackEvents.Add(bendReset);
                        lastTick = eventTick;
                        deltaTime = 0;
                    }

                    // Velocity from current volume
                    int velocity = MbmVolumeToVelocity(currentVolume[channel]);

                    var noteOn = new NoteOnEvent((SevenBitNumber)(byte)midiNote, (SevenBitNumber)(byte)velocity);
                    noteOn.Channel = (FourBitNumber)(byte)midiChannel;
                    noteOn.DeltaTime = deltaTime;
                    trackEvents.Add(noteOn);
                    lastTick = eventTick;
                    activeNote = midiNote;
                    // Stores the raw MBM note, not the MIDI number.
                    currentNote[channel] = ev.Value1;
                    break;

                case CapturedEventType.NoteOff:
                    // A NoteOff with nothing sounding is ignored and does not move lastTick.
                    if (activeNote < 0)
                        break;

                    var noteOff = new NoteOffEvent((SevenBitNumber)(byte)activeNote, (SevenBitNumber)0);
                    noteOff.Channel = (FourBitNumber)(byte)midiChannel;
                    noteOff.DeltaTime = deltaTime;
                    trackEvents.Add(noteOff);
                    lastTick = eventTick;
                    activeNote = -1;
                    break;

                case CapturedEventType.VolumeChange:
                    currentVolume[channel] = ev.Value1;
                    int ccVolume = MbmVolumeToMidiCC(ev.Value1);
                    var volCc = new ControlChangeEvent(
                        (SevenBitNumber)7, // CC7 = Channel Volume
                        (SevenBitNumber)(byte)ccVolume);
                    volCc.Channel = (FourBitNumber)(byte)midiChannel;
                    volCc.DeltaTime = deltaTime;
                    trackEvents.Add(volCc);
                    lastTick = eventTick;
                    break;

                case CapturedEventType.PitchBend:
                    // Value1 is added as a signed step, so bends build up until the next NoteOn
                    // resets them.
                    currentPitchBend += ev.Value1;

                    // Convert cumulative pitch bend to MIDI pitch wheel (14-bit)
                    // 8192 = center, each unit * 64 gives fine resolution
                    long pbCenter = 8192 + currentPitchBend * 64;
                    ushort pbValue = (ushort)Math.Clamp(pbCenter, 0, 16383);

                    var pitchBend = new PitchBendEvent(pbValue);
                    pitchBend.Channel = (FourBitNumber)(byte)midiChannel;
                    pitchBend.DeltaTime = deltaTime;
                    trackEvents.Add(pitchBend);
                    lastTick = eventTick;
                    break;

                case CapturedEventType.NoteLink:
                    // Slide to target note
                    int linkMidiNote = MbmNoteToMidi(ev.Value1);
                    // A slide needs a sounding note and a target in MIDI range; otherwise the
                    // event writes nothing.
                    if (activeNote >= 0 && linkMidiNote >= 0 && linkMidiNote <= 127)
                    {
                        // Use pitch bend for sliding
                        int semitone = linkMidiNote - activeNote;
                        // One semitone is 4096 steps. For example, sounding 60 and target 61 gives
                        // 12288, while a target of 62 reaches 16384 and clamps to 16383, so larger
                        // intervals all hit the wheel's end.
                        long bendValue = semitone * 4096; // scale to MIDI pitch wheel range
                        var slidePb = new PitchBendEvent((ushort)Math.Clamp(8192 + bendValue, 0, 16383));
                        slidePb.Channel = (FourBitNumber)(byte)midiChannel;
                        slidePb.DeltaTime = deltaTime;
                        trackEvents.Add(slidePb);
                        lastTick = eventTick;
                        currentNote[channel] = ev.Value1;
                        // Tracked in PitchBend units (64 wheel steps each), so the next note resets it.
                        currentPitchBend = bendValue / 64;
                    }
                    break;

                case CapturedEventType.Sustain:
                    // Release+sustain = release note properly so it decays to silence
                    // If there's an active note, release it
                    if (activeNote >= 0)
                    {
                        // Sustain pedal on
                        var sustainOn = new ControlChangeEvent((SevenBitNumber)64, (SevenBitNumber)127);
                        sustainOn.Channel = (FourBitNumber)(byte)midiChannel;
                        sustainOn.DeltaTime = deltaTime;
                        trackEvents.Add(sustainOn);
                        deltaTime = 0;

                        // Also send note-off
                        var sustainNoteOff = new NoteOffEvent((SevenBitNumber)(byte)activeNote, (SevenBitNumber)0);
                        sustainNoteOff.Channel = (FourBitNumber)(byte)midiChannel;
                        sustainNoteOff.DeltaTime = 0;
                        trackEvents.Add(sustainNoteOff);

                        // Release sustain
                        var sustainOff = new ControlChangeEvent((SevenBitNumber)64, (SevenBitNumber)0);
                        sustainOff.Channel = (FourBitNumber)(byte)midiChannel;
                        // Placing the pedal release one tick after the note-off lets the released
                        // note ring for one frame; lastTick is then set past it.
                        sustainOff.DeltaTime = 1;
                        trackEvents.Add(sustainOff);

                        lastTick = eventTick + 1;
                        activeNote = -1;
                    }
                    break;
            }
        }

        // Ensure note is off at end
        if (activeNote >= 0)
        {
            var noteOff = new NoteOffEvent((SevenBitNumber)(byte)activeNote, (SevenBitNumber)0);
            noteOff.Channel = (FourBitNumber)(byte)midiChannel;
            noteOff.DeltaTime = 0;
            trackEvents.Add(noteOff);
        }

        return new TrackChunk(trackEvents.ToArray());
    }

    /// <summary>
    /// Takes DrumHit and AdpcmHit events from every channel, since it never checks ev.Channel, and
    /// writes them all on MIDI channel index 9. Other event types are skipped without moving
    /// lastTick.
    /// </summary>
    private TrackChunk BuildDrumTrack(IReadOnlyList<CapturedEvent> events)
    {
        var trackEvents = new List<MidiEvent>();
        var nameEvent = new SequenceTrackNameEvent("Drums");
        trackEvents.Add(nameEvent);

        long lastTick = 0;
        var activeDrumNotes = new HashSet<int>();

        foreach (var ev in events)
        {
            // The delta counts from the last event written. Only the first event written at a
            // given tick carries it; later ones at that tick get 0.
            long deltaTime = ev.Tick - lastTick;

            if (ev.Type == CapturedEventType.DrumHit)
            {
                // Release previous drum notes
                foreach (var drumNote in activeDrumNotes)
                {
                    var offEvent = new NoteOffEvent((SevenBitNumber)(byte)drumNote, (SevenBitNumber)0);
                    offEvent.Channel = (FourBitNumber)9;
                    offEvent.DeltaTime = deltaTime;
                    trackEvents.Add(offEvent);
                    lastTick = ev.Tick;
                    deltaTime = 0;
                }
                activeDrumNotes.Clear();

                // Map FM rhythm bits to GM drums
                var drumNotes = DrumMapper.MapFmDrumBits(ev.Value1);
                foreach (var drumNote in drumNotes)
                {
                    var onEvent = new NoteOnEvent((SevenBitNumber)(byte)drumNote, (SevenBitNumber)100);
                    onEvent.Channel = (FourBitNumber)9;
                    onEvent.DeltaTime = deltaTime;
                    trackEvents.Add(onEvent);
                    lastTick = ev.Tick;
                    deltaTime = 0;
                    activeDrumNotes.Add(drumNote);
                }

                // Map PSG drum
                int psgValue = ev.Value2;
                if (psgValue > 0)
                {
                    int psgDrum = DrumMapper.MapPsgDrum(psgValue);
                    if (!activeDrumNotes.Contains(psgDrum))
                    {
                        var onEvent = new NoteOnEvent((SevenBitNumber)(byte)psgDrum, (SevenBitNumber)90);
                        onEvent.Channel = (FourBitNumber)9;
                        onEvent.DeltaTime = deltaTime;
                        trackEvents.Add(onEvent);
                        lastTick = ev.Tick;
                        deltaTime = 0;
                        activeDrumNotes.Add(psgDrum);
                    }
                }
            }
            else if (ev.Type == CapturedEventType.AdpcmHit)
            {
                // An ADPCM hit leaves other sounding drums alone and retriggers only its own note.
                int adpcmDrum = DrumMapper.MapAdpcmSample(ev.Value1);
                // If the same drum retriggers before the mapped note is released,
                // MIDI playback can otherwise lose the retrigger entirely.
                if (activeDrumNotes.Contains(adpcmDrum))
                {
                    var offEvent = new NoteOffEvent((SevenBitNumber)(byte)adpcmDrum, (SevenBitNumber)0);
                    offEvent.Channel = (FourBitNumber)9;
                    offEvent.DeltaTime = deltaTime;
                    trackEvents.Add(offEvent);
                    lastTick = ev.Tick;
                    deltaTime = 0;
                }
                var onEvent = new NoteOnEvent((SevenBitNumber)(byte)adpcmDrum, (SevenBitNumber)100);
                onEvent.Channel = (FourBitNumber)9;
                onEvent.DeltaTime = deltaTime;
                trackEvents.Add(onEvent);
                lastTick = ev.Tick;
                activeDrumNotes.Add(adpcmDrum);
            }
        }

        // Release all active drum notes at end
        foreach (var drumNote in activeDrumNotes)
        {
            var offEvent = new NoteOffEvent((SevenBitNumber)(byte)drumNote, (SevenBitNumber)0);
            offEvent.Channel = (FourBitNumber)9;
            offEvent.DeltaTime = 0;
            trackEvents.Add(offEvent);
        }

        return new TrackChunk(trackEvents.ToArray());
    }

    /// <summary>
    /// The mapper is chosen only by event type: audio changes always use MapAudioInstrument, and
    /// music changes always use MapMusicInstrument, whatever ShouldUseAudioChip returns.
    /// </summary>
    private int GetGmProgram(CapturedEvent captured)
    {
        bool useAudio = ShouldUseAudioChip(captured.Channel);

        if (captured.Type == CapturedEventType.InstrumentChangeAudio && useAudio)
        {
            return InstrumentMapper.MapAudioInstrument(mbmFile, captured.Value1);
        }
        else if (captured.Type == CapturedEventType.InstrumentChangeMusic && !useAudio)
        {
            return InstrumentMapper.MapMusicInstrument(mbmFile, captured.Value1);
        }
        else if (captured.Type == CapturedEventType.InstrumentChangeAudio)
        {
            return InstrumentMapper.MapAudioInstrument(mbmFile, captured.Value1);
        }
        else
        {
            return InstrumentMapper.MapMusicInstrument(mbmFile, captured.Value1);
        }
    }

    /// <summary>
    /// Picks the header's start-instrument table for the chip ShouldUseAudioChip selects. For
    /// example, with "msx-music" it reads StartInstrumentsMusic[channel].
    /// </summary>
    private int GetDefaultGmProgram(int channel)
    {
        if (ShouldUseAudioChip(channel))
        {
            return InstrumentMapper.MapAudioInstrument(mbmFile, mbmFile.Header.StartInstrumentsAudio[channel]);
        }
        else
        {
            return InstrumentMapper.MapMusicInstrument(mbmFile, mbmFile.Header.StartInstrumentsMusic[channel]);
        }
    }

    /// <summary>
    /// An explicit chip selection wins. Otherwise GlobalChipMode 1 selects the music chip, while 0
    /// and every other value select the audio chip.
    /// </summary>
    private bool ShouldUseAudioChip(int channel)
    {
        if (chipSelection == "msx-audio") return true;
        if (chipSelection == "msx-music") return false;

        return mbmFile.Header.GlobalChipMode switch
        {
            0 => true,
            1 => false,
            _ => true
        };
    }

    private static int MbmNoteToMidi(int mbmNote)
    {
        // Fixed offset: MBM note 1 becomes MIDI 24, and MBM 37 becomes 60.
        return mbmNote + 23;
    }

    private static int MbmVolumeToVelocity(int mbmVolume)
    {
        // The scale is inverted: 0 gives 127, 31 gives 63, and 62 gives 0, which is clamped to 1
        // so a note-on never has velocity 0. Values above 62 also clamp to 1.
        return Math.Clamp((int)((62 - mbmVolume) * 127.0 / 62.0), 1, 127);
    }

    private static int MbmVolumeToMidiCC(int mbmVolume)
    {
        // Uses the same inverted scale as velocity but may reach 0, so channel volume can fall
        // silent.
        return Math.Clamp((int)((62 - mbmVolume) * 127.0 / 62.0), 0, 127);
    }
}
