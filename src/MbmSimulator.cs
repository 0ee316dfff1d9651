/*
 * Replays an MBM song tick by tick and records what it would play as CapturedEvent entries for a
 * later MIDI build. Simulate resets all state through Initialize, then calls Update once per tick
 * until the song ends or a tick limit is reached. Each step takes two phases in Update: on the
 * tick before a step is due it advances the row and position, unpacks the next run-length coded
 * step into stepBuffer and transposes its notes; on the due tick it turns each buffered byte into
 * channel, drum, ADPCM and command events. Pitch-bend and modulation effects run on every tick.
 * Each channel's chip routing comes from stereoSettings, filled from the header and then
 * overridden by the global chip mode and the chip selection, and every event helper checks that
 * routing.
 */
namespace Mbm2Midi;

/// <summary>
/// Interprets MBM pattern data and emits CapturedEvents.
/// </summary>
public class MbmSimulator {
    /// <summary>
    /// Events are kept in the order they are produced, so their ticks never decrease. A channel of
    /// -1 marks song-wide events such as tempo changes, drum hits and ADPCM hits.
    /// </summary>
    private readonly List<CapturedEvent> events = [];
    public IReadOnlyList<CapturedEvent> Events => events;

    private readonly MBMFile mbmFile;
    /// <summary>
    /// Command-line chip choice. "msx-audio" or "msx-music" forces every slot onto one chip, and
    /// any other string keeps the per-channel routing.
    /// </summary>
    private readonly string chipSelection;

    // Playback state
    private int speed;
    /// <summary>
    /// Counts ticks within the current step. It equals speed - 1 on the decode tick and reaches
    /// speed on the play tick, where it wraps to 0.
    /// </summary>
    private int speedCount;
    private int position;
    private int step;
    /// <summary>
    /// Added to each note byte when that byte is decoded; a transpose command sets it.
    /// </summary>
    private int transposeValue;
    /// <summary>
    /// Read index into currentPatternData; it is reset only when a new position supplies data.
    /// </summary>
    private int patternDataIndex;
    private long currentTick;

    // Per-channel state
    private readonly int[] lastNoteAudio = new int[MbmConstants.NumChannels];
    /// <summary>
    /// Holds the transposed note last decoded for each chip. A copy is updated only if its chip was
    /// routed when the note was decoded.
    /// </summary>
    private readonly int[] lastNoteMusic = new int[MbmConstants.NumChannels];
    private readonly int[] lastInstrumentAudio = new int[MbmConstants.NumChannels];
    private readonly int[] lastInstrumentMusic = new int[MbmConstants.NumChannels];
    /// <summary>
    /// Per channel this holds normal mode, pitch-bend mode, or the modulation base plus the index
    /// of the next ModulationValues entry to send.
    /// </summary>
    private readonly int[] frequencyMode = new int[MbmConstants.NumChannels];
    private readonly int[] pitchBendValue = new int[MbmConstants.NumChannels];
    private readonly int[] reverbValue = new int[MbmConstants.NumChannels];
    /// <summary>
    /// Chip routing for each of the ten slots, tested bitwise against ChannelAudio and
    /// ChannelMusic. Slot 9 decides whether MSX-Music drums sound.
    /// </summary>
    private readonly byte[] stereoSettings = new byte[10];
    /// <summary>
    /// The current decoded step: one byte per channel, with the drum and command bytes at the
    /// DrumChannel and CommandChannel indexes.
    /// </summary>
    private readonly byte[] stepBuffer = new byte[MbmConstants.StepBufferSize];
    /// <summary>
    /// True while a NoteOn has been emitted without a matching NoteOff, so each release is written
    /// only once.
    /// </summary>
    private readonly bool[] noteIsOn = new bool[MbmConstants.NumChannels];

    // Current pattern data for the active position
    private byte[] currentPatternData = [];

    public MbmSimulator(MBMFile mbmFile, string chipSelection) {
        this.mbmFile = mbmFile;
        this.chipSelection = chipSelection;
    }

    /// <summary>
    /// Simulate the full song playback and capture events.
    /// </summary>
    public void Simulate(bool verbose) {
        // Clearing first lets Simulate run again on the same instance without doubling the event
        // list.
        events.Clear();
        Initialize();

        const long MAX_TICKS = 500_000; // Safety limit (~2.3 hours at 60Hz)

        // Each pass is one player tick. Update returns false once the position equal to SongLength
        // has been passed.
        while (currentTick < MAX_TICKS) {
            if (!Update()) break;
            currentTick++;
        }

        if (verbose) {
            Console.WriteLine($"Simulation completed: {currentTick} ticks, {events.Count} events captured");
        }
    }

    /// <summary>
    /// Initialize playback state.
    /// </summary>
    private void Initialize() {
        // Initialize stereo settings from channel chip set
        Array.Copy(mbmFile.Header.ChannelChipSet, stereoSettings, 10);

        // Apply global chip mode overrides
        ApplyGlobalChipModeOverrides();

        // Apply chip selection override
        ApplyChipSelectionOverrides();

        // Reverb starts from the header, and only ReverbChangeEvent changes it afterwards.
        for (int i = 0; i < MbmConstants.NumChannels; i++) {
            frequencyMode[i] = MbmConstants.FrequencyModeNormal;
            pitchBendValue[i] = 0;
            reverbValue[i] = mbmFile.Header.StartReverb[i];
            // Last notes start empty; they are only set by TransposeNote, so a
            // channel without a played note never emits a NoteOn.
            lastNoteAudio[i] = 0;
            lastNoteMusic[i] = 0;
            noteIsOn[i] = false;

            // Pre-set instruments (emitted at tick 0 for all channel types)
            int startAudio = mbmFile.Header.StartInstrumentsAudio[i];
            // A start instrument outside 1..16 means none. The routing tested here already
            // includes both overrides.
            if (IsAudioChannelActive(i) && startAudio >= 1 && startAudio <= 16) {
                lastInstrumentAudio[i] = startAudio;
                events.Add(new CapturedEvent(0, i, CapturedEventType.InstrumentChangeAudio, startAudio));
            }
            // In drum mode the drum channels get no MSX-Music preset and no initial volume.
            if (i < MbmConstants.FirstDrumChannel || !mbmFile.Header.IsDrumMode) {
                if (IsMusicChannelActive(i)) {
                    int startMusic = mbmFile.Header.StartInstrumentsMusic[i];
                    if (startMusic >= 1 && startMusic <= 16) {
                        lastInstrumentMusic[i] = startMusic;
                        events.Add(new CapturedEvent(0, i, CapturedEventType.InstrumentChangeMusic, startMusic));
                    }
                    // Initial volume from InstrumentListMusic for this preset instrument
                    int musicVolume = GetInitialMusicVolume(i, startMusic);
                    // A zero result means there is no valid instrument or the listed volume is
                    // zero, and then no event is written.
                    if (musicVolume > 0) {
                        events.Add(new CapturedEvent(0, i, CapturedEventType.VolumeChange, musicVolume));
                    }
                }
            }
        }

        transposeValue = MbmConstants.DefaultTranspose;
        // Two ticks is the fastest step: one to decode it and one to play it, as with tempo command 23.
        speed = mbmFile.Header.StartTempo;
        // At speed 1, speedCount would reach speed on every tick and never equal speed - 1, so no
        // step would ever be decoded and the loop would run to MAX_TICKS.
        if (speed < 2) speed = 2;
        // Starting one below speed makes the first Update a play tick on the cleared buffer. The
        // first step is decoded speed - 1 ticks later.
        speedCount = speed - 1;
        // Both start at their maximum, so the first decode tick wraps step to 0 and
        // NextSongPosition moves to position 0.
        position = MbmConstants.MaxPosition;
        step = MbmConstants.MaxStep;
        currentTick = 0;

        Array.Clear(stepBuffer, 0, stepBuffer.Length);

        // Emit initial tempo
        events.Add(new CapturedEvent(0, -1, CapturedEventType.TempoChange, speed));
    }

    /// <summary>
    /// Get the initial MSX-Music volume for a channel based on its preset instrument.
    /// Volume = InstrumentListMusic[instrument-1].Volume * 4, clamped to 62 (0x3E).
    /// </summary>
    private int GetInitialMusicVolume(int channel, int musicInstrument) {
        // Example: a listed volume of 10 gives 40, and a volume of 20 gives 80, which is cut to
        // 62.
        if (musicInstrument < 1 || musicInstrument > 16) return 0;
        int vol = mbmFile.Header.InstrumentListMusic[musicInstrument - 1].Volume * 4;
        if (vol > 62) vol = 62;
        return vol;
    }

    /// <summary>
    /// Global chip mode 0 routes all ten slots to MSX-Audio and mode 1 routes them to MSX-Music.
    /// Any other value keeps the per-channel chip set read from the header.
    /// </summary>
    private void ApplyGlobalChipModeOverrides() {
        byte mode = mbmFile.Header.GlobalChipMode;
        switch (mode) {
            case 0: // MSX-Audio
                for (int i = 0; i < 10; i++)
                    stereoSettings[i] = MbmConstants.ChannelAudio; // audio only
                break;
            case 1: // MSX-Music
                for (int i = 0; i < MbmConstants.NumChannels; i++) {
                    // In drum mode, channels 6-8 are switched off
                    if (mbmFile.Header.IsDrumMode && i >= MbmConstants.FirstDrumChannel)
                        stereoSettings[i] = 0; // off
                    else
                        stereoSettings[i] = MbmConstants.ChannelMusic; // music only
                }
                // Slot 9 is set on its own because PlayMusicDrum reads it to decide whether
                // MSX-Music drums play.
                stereoSettings[9] = MbmConstants.ChannelMusic;
                break;
            // case 2: leave as-is (stereo)
        }
    }

    /// <summary>
    /// This runs after the global mode, so an explicit chip selection replaces the header's choice.
    /// "stereo" or any unrecognised string changes nothing.
    /// </summary>
    private void ApplyChipSelectionOverrides() {
        switch (chipSelection) {
            case "msx-audio":
                for (int i = 0; i < 10; i++)
                    stereoSettings[i] = MbmConstants.ChannelAudio; // audio only
                break;
            case "msx-music":
                for (int i = 0; i < MbmConstants.NumChannels; i++) {
                    // In drum mode, channels 6-8 are switched off
                    if (mbmFile.Header.IsDrumMode && i >= MbmConstants.FirstDrumChannel)
                        stereoSettings[i] = 0; // off
                    else
                        stereoSettings[i] = MbmConstants.ChannelMusic; // music only
                }
                stereoSettings[9] = MbmConstants.ChannelMusic;
                break;
            // "stereo": leave as-is
        }
    }

    /// <summary>
    /// Advance one playback step. Returns false when song is done.
    /// </summary>
    private bool Update() {
        // Effects run on every tick before speedCount moves, so a pitch or modulation set on a
        // play tick first gives output on the following tick.
        HandleFrequencyMode();

        speedCount++;

        // Play tick, which acts on the step decoded one tick earlier. Channel bytes go first, then
        // drums, ADPCM and finally the command, so a tempo or pattern-end command takes effect
        // from the next step.
        if (speedCount >= speed) {
            speedCount = 0;

            for (int i = 0; i < MbmConstants.NumChannels; i++) {
                if (stepBuffer[i] != 0) {
                    ProcessChannelEvent(i);
                }
            }
            PlayMusicDrum();

            // Check for ADPCM hit
            int adpcm = stepBuffer[MbmConstants.DrumChannel] >> 4;
            // The high nibble of the drum byte picks ADPCM sample 1..14, and the low nibble picks
            // a music drum. A hit is kept only if some channel is routed to MSX-Audio.
            if (adpcm > 0 && adpcm <= 14 && IsAnyAudioChannelActive()) {
                events.Add(new CapturedEvent(currentTick, -1, CapturedEventType.AdpcmHit, adpcm));
            }

            if (stepBuffer[MbmConstants.CommandChannel] != 0) {
                ProcessCommand();
            }
        } else if (speedCount == speed - 1) {
            // Decode tick, one tick before the play tick. It moves to the next row, and past the
            // last row to the next position, which may end the song.
            step++;

            if (step > MbmConstants.MaxStep) {
                step = 0;
                if (!NextSongPosition()) return false;
            }

            // Decoding must come before the loop below, because TransposeNote reads the newly
            // decoded bytes.
            DecrunchNextStep();

            for (int i = 0; i < MbmConstants.NumChannels; i++) {
                // Notes are transposed here on the decode tick, so a transpose command in the same
                // step only affects later steps. A new note also cancels any running pitch or
                // modulation effect.
                if (stepBuffer[i] != 0 && stepBuffer[i] <= MbmConstants.NoteOn) {
                    frequencyMode[i] = MbmConstants.FrequencyModeNormal;
                    if (IsAudioChannelActive(i)) {
                        TransposeNote(i, lastNoteAudio);
                    }
                    if (IsMusicChannelActive(i)) {
                        TransposeNote(i, lastNoteMusic);
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Advance to the next song position.
    /// </summary>
    private bool NextSongPosition() {
        // Stops after the position equal to SongLength, so the song plays through once.
        if (position < mbmFile.Header.SongLength) {
            position++;
        } else if (position == MbmConstants.MaxPosition) {
            // MaxPosition is the reset value set by Initialize, and this branch turns it into
            // position 0.
            position = 0;
        } else {
            return false; // Song ended
        }

        // The position table is stored from index 0, so the position is used directly.
        var patternData = mbmFile.GetPatternDataForPosition(position);
        // A position without a valid pattern keeps the previous data and read index, so decoding
        // carries on from where it was.
        if (patternData.Length > 0) {
            // The span runs from the pattern's address to the end of the file, so decoding can
            // read past this pattern. A pattern-end command stops this by forcing the step to
            // MaxStep.
            currentPatternData = patternData.ToArray();
            patternDataIndex = 0;
        }

        return true;
    }

    /// <summary>
    /// Decode the next step from the RLE-compressed pattern data.
    /// </summary>
    private void DecrunchNextStep() {
        int bufIdx = 0;

        // Bytes below 243 are literal step values. 243 and above stand for a run of code - 242
        // zero bytes, so 245 writes three zeros.
        while (bufIdx < MbmConstants.StepBufferSize && patternDataIndex < currentPatternData.Length) {
            byte code = currentPatternData[patternDataIndex++];

            if (code >= 243) {
                int zeros = code - 242;
                // A run longer than the space left is cut at the end of the buffer; the extra
                // zeros are not carried into the next step.
                for (int z = 0; z < zeros && bufIdx < MbmConstants.StepBufferSize; z++) {
                    stepBuffer[bufIdx++] = 0;
                }
            } else {
                stepBuffer[bufIdx++] = code;
            }
        }

        // If the pattern data runs out, the rest of the step is filled with zeros, which means
        // silence.
        while (bufIdx < MbmConstants.StepBufferSize) {
            stepBuffer[bufIdx++] = 0;
        }
    }

    /// <summary>
    /// Apply transpose and store the final note.
    /// </summary>
    private int TransposeNote(int channel, int[] noteArray) {
        // The sum is brought into 49..144 by one addition or subtraction of 96, then lowered by
        // 48. Example: a sum of 150 becomes 54 and then 6, and a sum of 30 becomes 126 and then
        // 78.
        int note = stepBuffer[channel] + transposeValue;

        if (note > 144) {
            note -= 96;
        } else if (note < 49) {
            note += 96;
        }

        note -= 48;
        noteArray[channel] = note;
        return note;
    }

    /// <summary>
    /// Process a channel event byte.
    /// </summary>
    private void ProcessChannelEvent(int channel) {
        // Each branch covers the values from the previous threshold up to the next one, so the
        // chain works only while the MbmConstants thresholds rise in this order.
        int val = stepBuffer[channel];

        if (val <= MbmConstants.NoteOn) {
            NoteOnEvent(channel);
        } else if (val == MbmConstants.NoteOff) {
            NoteOffEvent(channel);
        } else if (val < MbmConstants.VolumeChange) {
            InstrumentChangeEvent(channel);
        } else if (val < MbmConstants.StereoSet) {
            VolumeChangeEvent(channel);
        } else if (val < MbmConstants.NoteLink) {
            StereoChangeEvent(channel);
        } else if (val < MbmConstants.Pitch) {
            NoteLinkEvent(channel);
        } else if (val < MbmConstants.BrightnessNegative) {
            PitchEvent(channel);
        // Jump table gap (218-223) — ignored
        } else if (val >= MbmConstants.Reverb) {
            if (val < MbmConstants.BrightnessPositive) {
                ReverbChangeEvent(channel);
            } else if (val >= MbmConstants.Sustain) {
                if (val == MbmConstants.Sustain) {
                    SustainEvent(channel);
                } else {
                    ModulationEvent(channel);
                }
            }
            // 231-236 are rest codes — ignored
        }
    }

    private void NoteOnEvent(int channel) {
        // Release current note before starting a new one
        if (noteIsOn[channel]) {
            events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.NoteOff));
        }

        // On a channel routed to both chips, the MSX-Audio copy of the note is used.
        int note;
        if (IsAudioChannelActive(channel)) {
            note = lastNoteAudio[channel];
        } else {
            note = lastNoteMusic[channel];
        }

        if (note >= 1 && note <= MbmConstants.NoteOn) {
            events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.NoteOn, note));
            noteIsOn[channel] = true;
        }
    }

    private void NoteOffEvent(int channel) {
        // Any release also stops pitch and modulation effects. A release on a silent channel emits
        // nothing.
        frequencyMode[channel] = MbmConstants.FrequencyModeNormal;
        if (noteIsOn[channel]) {
            events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.NoteOff));
            noteIsOn[channel] = false;
        }
    }

    private void InstrumentChangeEvent(int channel) {
        frequencyMode[channel] = MbmConstants.FrequencyModeNormal;
        // The first instrument code maps to instrument 1, the next to 2, and so on.
        int instNum = stepBuffer[channel] - MbmConstants.InstrumentChange + 1;
        if (IsAudioChannelActive(channel)) {
            lastInstrumentAudio[channel] = instNum;
            events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.InstrumentChangeAudio, instNum));
        }
        if (IsMusicChannelActive(channel)) {
            lastInstrumentMusic[channel] = instNum;
            events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.InstrumentChangeMusic, instNum));
            // Apply volume from the new instrument
            int vol = GetInitialMusicVolume(channel, instNum);
            if (vol > 0) {
                events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.VolumeChange, vol));
            }
        }
    }

    private void VolumeChangeEvent(int channel) {
        // Volume is the offset from the first volume code, and it is emitted whatever the
        // channel's chip routing.
        int volNum = stepBuffer[channel] - MbmConstants.VolumeChange;
        events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.VolumeChange, volNum));
    }

    private void StereoChangeEvent(int channel) {
        frequencyMode[channel] = MbmConstants.FrequencyModeNormal;
        // The first stereo code gives 1. Storing the value means later routing checks on this
        // channel follow the new setting.
        int stereo = stepBuffer[channel] - MbmConstants.StereoSet + 1;
        stereoSettings[channel] = (byte)stereo;
        events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.StereoChange, stereo));
    }

    private void NoteLinkEvent(int channel) {
        // Offsets are measured from 189, so a byte of 191 raises both note copies by two. The
        // linked note is reported through a NoteLink event and leaves noteIsOn unchanged.
        int linkOffset = stepBuffer[channel] - 189;
        lastNoteAudio[channel] += linkOffset;
        lastNoteMusic[channel] += linkOffset;

        int note = IsAudioChannelActive(channel) ? lastNoteAudio[channel] : lastNoteMusic[channel];
        if (note >= 1 && note <= MbmConstants.NoteOn) {
            events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.NoteLink, note));
        }
    }

    private void PitchEvent(int channel) {
        // Values above 127 are read as negative two's-complement amounts. Switching the mode makes
        // HandleFrequencyMode repeat the bend.
        int pitch = stepBuffer[channel] - 208;
        frequencyMode[channel] = MbmConstants.FrequencyModePitchBend;
        pitchBendValue[channel] = pitch > 127 ? pitch - 256 : pitch;
        events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.PitchBend, pitchBendValue[channel]));
    }

    private void ReverbChangeEvent(int channel) {
        // The value is only stored; reverb produces no event.
        reverbValue[channel] = stepBuffer[channel] - 227;
    }

    private void SustainEvent(int channel) {
        frequencyMode[channel] = MbmConstants.FrequencyModeNormal;
        events.Add(new CapturedEvent(currentTick, channel, CapturedEventType.Sustain));
        // With noteIsOn cleared, the next note on this channel starts without a NoteOff, and a
        // later release byte emits nothing.
        noteIsOn[channel] = false;
    }

    private void ModulationEvent(int channel) {
        // Starts at the first ModulationValues entry; HandleFrequencyMode advances it on each
        // tick.
        frequencyMode[channel] = MbmConstants.FrequencyModeModulation;
    }

    /// <summary>
    /// Process pitch/modulation effects every tick.
    /// </summary>
    private void HandleFrequencyMode() {
        for (int i = 0; i < MbmConstants.NumChannels; i++) {
            if (frequencyMode[i] == MbmConstants.FrequencyModePitchBend) {
                // Pitch bend mode - only emit every 3rd tick to avoid flooding
                if (currentTick % 3 == 0) {
                    // The bend is sent on ticks divisible by 3, counted from the start of the song
                    // rather than from the pitch command, at three times the stored amount.
                    events.Add(new CapturedEvent(
                        currentTick, i, CapturedEventType.PitchBend, pitchBendValue[i] * 3));
                }
            } else if (frequencyMode[i] >= MbmConstants.FrequencyModeModulation) {
                // Modulation mode
                int modIdx = frequencyMode[i] - MbmConstants.FrequencyModeModulation;
                // One table entry is sent per tick, wrapping back to the start. The cycle
                // continues until a new note, a release, an instrument, a stereo, a sustain or a
                // pitch byte changes the mode.
                int modValue = MbmConstants.ModulationValues[modIdx];
                events.Add(new CapturedEvent(currentTick, i, CapturedEventType.PitchBend, modValue));
                frequencyMode[i]++;
                if (frequencyMode[i] >= MbmConstants.FrequencyModeModulation + MbmConstants.ModulationValues.Length) {
                    frequencyMode[i] = MbmConstants.FrequencyModeModulation;
                }
            }
        }
    }

    /// <summary>
    /// Handle MSX-Music drum events on event ticks.
    /// </summary>
    private void PlayMusicDrum() {
        // A low nibble of 1..15 picks one of the 15 DrumSetupMusicPsg entries; 0 means no drum.
        int drum = stepBuffer[MbmConstants.DrumChannel] & 0x0F;
        if (drum == 0) return;

        int drumVal = mbmFile.Header.DrumSetupMusicPsg[drum - 1];
        // Both drum parts need slot 9 routed to MSX-Music, and the low five bits are used only in
        // drum mode.
        bool musicDrums = (stereoSettings[9] & MbmConstants.ChannelMusic) != 0;

        int audioDrum = 0;
        if (mbmFile.Header.IsDrumMode && musicDrums) {
            audioDrum = drumVal & 0x1F;
        }

        // PSG drum mask from bits 5-7 of the drum setup value
        int psgDrumMask = 0;
        if (drumVal >= 32 && musicDrums) {
            // The left-shifted part has its low three bits clear, so only the top three bits
            // survive. Example: a setup value of 163 gives mask 5 and, in drum mode, drum bits 3.
            psgDrumMask = ((drumVal << 3) | (drumVal >> 5)) & 7;
        }

        if (audioDrum != 0 || psgDrumMask != 0) {
            events.Add(new CapturedEvent(currentTick, -1, CapturedEventType.DrumHit, audioDrum, psgDrumMask));
        }
    }

    private void ProcessCommand() {
        int cmd = stepBuffer[MbmConstants.CommandChannel];

        if (cmd <= MbmConstants.CommandTempo) {
            // Lower command values give more ticks per step: command 23 gives speed 2 and command
            // 1 gives speed 24.
            speed = 25 - cmd;
            events.Add(new CapturedEvent(currentTick, -1, CapturedEventType.TempoChange, speed));
        } else if (cmd == MbmConstants.CommandPatternEnd) {
            // Forcing the maximum step makes the next decode tick wrap to step 0 of the following
            // position.
            step = MbmConstants.MaxStep;
        } else if (cmd >= MbmConstants.CommandStatusByte && cmd >= MbmConstants.CommandTranspose) {
            // The new transpose applies to notes decoded from the next step on.
            transposeValue = cmd - 7;
        }
    }

    /// <summary>
    /// A channel routed to both chips counts as active for each chip.
    /// </summary>
    private bool IsAudioChannelActive(int channel) {
        return (stereoSettings[channel] & MbmConstants.ChannelAudio) != 0;
    }

    private bool IsMusicChannelActive(int channel) {
        bool active = (stereoSettings[channel] & MbmConstants.ChannelMusic) != 0;
        // In drum mode, channels from FirstDrumChannel upward never count as MSX-Music, whatever
        // their routing.
        if (mbmFile.Header.IsDrumMode) {
            active = active && channel < MbmConstants.FirstDrumChannel;
        }
        return active;
    }

    /// <summary>
    /// Used to drop ADPCM hits when no channel is routed to MSX-Audio.
    /// </summary>
    private bool IsAnyAudioChannelActive() {
        for (int i = 0; i < MbmConstants.NumChannels; i++) {
            if (IsAudioChannelActive(i)) return true;
        }
        return false;
    }

}
