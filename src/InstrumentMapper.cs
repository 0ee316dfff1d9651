namespace Mbm2Midi;

/// <summary>
/// Maps MBM instrument IDs to General MIDI program numbers.
/// </summary>
public static class InstrumentMapper
{
    // OPLL/FM instrument table -> GM program (indexed by OPLL tone ID)
    private static readonly int[] OpllToGm =
    [
        0,   // 0 -> Acoustic Grand Piano
        40,  // 1 -> Violin
        24,  // 2 -> Nylon Guitar
        0,   // 3 -> Acoustic Grand Piano
        73,  // 4 -> Flute
        71,  // 5 -> Clarinet
        68,  // 6 -> Oboe
        56,  // 7 -> Trumpet
        19,  // 8 -> Church Organ
        60,  // 9 -> French Horn
        80,  // 10 -> Square Wave
        6,   // 11 -> Harpsichord
        11,  // 12 -> Vibraphone
        38,  // 13 -> Synth Bass 1
        32,  // 14 -> Acoustic Bass
        27,  // 15 -> Clean Guitar
    ];

    /// <summary>
    /// Maps a music instrument definition -> GM program.
    /// Uses the OPLL tone ID from the instrument definition.
    /// </summary>
    public static int MapMusicInstrument(MBMFile mbmFile, int instrumentIndex)
    {
        // instrumentIndex is 1-based (1-16)
        if (instrumentIndex < 1 || instrumentIndex > 16) return 0;
        // The 1-based index is shifted to 0-based. The guard above limits it to 0-15, so the music
        // instrument list must hold at least 16 entries.
        var inst = mbmFile.Header.InstrumentListMusic[instrumentIndex - 1];
        // The tone ID is range-checked against the table rather than trusted. Values 16 and up, or
        // negative ones, fall back to program 0.
        int opllTone = inst.Instrument;
        if (opllTone >= 0 && opllTone < OpllToGm.Length)
            return OpllToGm[opllTone];
        return 0; // Acoustic Grand Piano as fallback
    }

    /// <summary>
    /// Maps an audio/voice instrument definition -> GM program.
    /// Uses the OPLL voice data lookup table.
    /// </summary>
    public static int MapAudioInstrument(MBMFile mbmFile, int instrumentIndex)
    {
        // instrumentIndex is 1-based (1-16)
        if (instrumentIndex < 1 || instrumentIndex > 16) return 80; // Square Wave fallback

        // Read 9-byte OPLL voice bank entry
        byte[] bankBytes = new byte[MbmConstants.AudioInstrumentDataSize];
        // This copies one row of the two-dimensional voice data, and the lookup takes it as a
        // single 9-byte array. The row index is the 0-based instrument slot.
        for (int i = 0; i < MbmConstants.AudioInstrumentDataSize; i++)
            bankBytes[i] = mbmFile.Header.VoiceDataAudio[instrumentIndex - 1, i];

        // Null means the bytes matched no known voice. That gets the same Square Wave fallback as
        // an out-of-range index.
        string? vName = MbmConstants.LookupAudioVoiceName(bankBytes);
        if (vName == null) return 80;

        // Map OPLL voice name to GM
        return MapOplNameToGm(vName);
    }

    /// <summary>
    /// Maps OPLL voice names to GM program numbers.
    /// </summary>
    private static int MapOplNameToGm(string name)
    {
        // Substring mapping from OPLL voice names to GM equivalents
        string lower = name.ToLowerInvariant();

        // Bass voices
        if (lower.Contains("bass"))
        {
            // Checks run top to bottom and the first match wins. A name containing both "synth"
            // and "bass" lands here as 38, never in the synth block further down.
            if (lower.Contains("synth")) return 38;    // Synth Bass 1
            if (lower.Contains("electric")) return 33;  // Electric Bass (finger)
            if (lower.Contains("slap")) return 36;       // Slap Bass 1
            if (lower.Contains("rock")) return 34;       // Electric Bass (pick)
            return 32;                                     // Acoustic Bass
        }

        // String voices
        if (lower.Contains("string") || lower.Contains("violin") || lower.Contains("synth violin"))
        {
            // "synth" is tested before "violin", so a synth violin name gives 50 rather than 40.
            if (lower.Contains("synth")) return 50;      // Synth Strings 1
            if (lower.Contains("violin")) return 40;     // Violin
            return 48;                                     // String Ensemble 1
        }

        // Harp/Keyboard
        if (lower.Contains("harp") && !lower.Contains("harpsichord"))
        {
            // Harpsichord names are kept out of this block so they can reach the harpsichord check
            // further down.
            if (lower.Contains("mouth")) return 22;       // Harmonica (mouth harp)
            if (lower.Contains("laser")) return 80;       // Synth Lead (effect)
            return 46;                                      // Orchestral Harp
        }

        // Brass voices
        if (lower.Contains("trumpet"))
        {
            // Any trumpet name returns before the generic "brass" and "horn" checks, so "synth
            // trumpet" is 62, not 61.
            if (lower.Contains("synth")) return 62;       // Synth Brass 1
            return 56;                                      // Trumpet
        }
        if (lower.Contains("trombone")) return 57;          // Trombone
        if (lower.Contains("tuba")) return 58;              // Tuba
        if (lower.Contains("brass"))
        {
            // A brass bell name is caught here, before the later generic "bell" branch.
            if (lower.Contains("bell")) return 14;          // Tubular Bells
            return 61;                                        // Brass Section
        }
        if (lower.Contains("saxophone")) return 65;        // Alto Sax
        if (lower.Contains("clarinet")) return 71;         // Clarinet
        if (lower.Contains("oboe")) return 68;             // Oboe
        // This runs after the trumpet, trombone and tuba checks, so "horn" only catches names that
        // none of them matched.
        if (lower.Contains("horn")) return 60;             // French Horn

        // Woodwinds
        if (lower.Contains("flute"))
        {
            // A synth flute becomes Pan Flute (75). The later synth block never sees flute names.
            if (lower.Contains("synth")) return 75;       // Pan Flute
            return 73;                                      // Flute
        }
        if (lower.Contains("piccolo")) return 72;          // Piccolo

        // Piano voices
        if (lower.Contains("piano"))
        {
            // A piano name is decided here even if it also contains "synth" or "electric". For
            // example, "synth piano" gives 4, not 80.
            if (lower.Contains("electric")) return 4;      // Electric Piano 1
            if (lower.Contains("dx-7")) return 5;          // Electric Piano 2
            // The synth, space and acid variants all share Electric Piano 1, the same as
            // "electric".
            if (lower.Contains("synth")) return 4;         // Electric Piano 1
            if (lower.Contains("space")) return 4;
            if (lower.Contains("acid")) return 4;
            return 0;                                        // Acoustic Grand Piano
        }

        // Organ voices
        if (lower.Contains("organ"))
        {
            // An organ name that matches none of these variants gets the same program as
            // "electric", 16.
            if (lower.Contains("pipe")) return 19;        // Church Organ
            if (lower.Contains("electric")) return 16;    // Drawbar Organ
            if (lower.Contains("funk")) return 18;       // Rock Organ
            return 16;                                      // Drawbar Organ
        }
        if (lower.Contains("accordion")) return 21;      // Accordion
        if (lower.Contains("harmonica")) return 22;      // Harmonica

        // Guitar voices
        if (lower.Contains("guitar"))
        {
            if (lower.Contains("spanish")) return 24;     // Nylon Guitar
            // "rock" also matches "hardrock", so a hardrock guitar is caught by the "rock" test
            // alone. A rock bass never reaches this line because the bass block returned first.
            if (lower.Contains("fuzz") || lower.Contains("rock") || lower.Contains("hardrock"))
                return 29;                                  // Overdriven Guitar
            if (lower.Contains("blues")) return 25;      // Steel Guitar
            if (lower.Contains("slide")) return 26;      // Jazz Guitar
            if (lower.Contains("funny")) return 27;       // Clean Guitar
            return 25;                                      // Steel Guitar
        }
        if (lower.Contains("banjo")) return 105;          // Banjo
        if (lower.Contains("koto")) return 107;          // Koto
        if (lower.Contains("sitar")) return 104;         // Sitar
        if (lower.Contains("plucked")) return 45;         // Pizzicato Strings

        // Synth voices
        if (lower.Contains("synth"))
        {
            // This block only sees "synth" names that no earlier family claimed. For example,
            // "synth lead" gives 80 and "synth heavy" gives 81.
            if (lower.Contains("lead")) return 80;       // Square Wave / Synth Lead
            if (lower.Contains("sweep")) return 95;       // Synth Pad 8 (sweep)
            if (lower.Contains("heavy")) return 81;       // Saw Wave / Synth Lead 2
            return 80;                                      // Synth Lead
        }

        // Other voices
        if (lower.Contains("marimba")) return 12;         // Marimba
        if (lower.Contains("xylophone")) return 13;      // Xylophone
        if (lower.Contains("vibraphone")) return 11;     // Vibraphone
        if (lower.Contains("bell"))
        {
            // A plain bell name gives Tubular Bells. Only one also containing "percussion" gives
            // 112.
            if (lower.Contains("percussion")) return 112; // Tinkle Bell
            return 14;                                      // Tubular Bells
        }
        if (lower.Contains("chimes")) return 14;           // Tubular Bells (chimes)
        if (lower.Contains("celeste")) return 8;           // Celesta
        if (lower.Contains("santool")) return 15;         // Dulcimer
        if (lower.Contains("harpsichord")) return 6;      // Harpsichord
        if (lower.Contains("clavicode")) return 7;       // Clavinet
        // "snare drum" and "steel drum" are told apart here. Any other drum name gets Melodic Tom,
        // 117.
        if (lower.Contains("drum"))
        {
            if (lower.Contains("steel")) return 114;     // Steel Drums
            if (lower.Contains("snare")) return 115;     // Woodblock
            return 117;                                     // Melodic Tom
        }
        // A hi-hat voice shares the Woodblock program with the snare drum above.
        if (lower.Contains("hihat")) return 115;         // Woodblock
        if (lower.Contains("warmth")) return 89;         // Pad 2 (warm)
        if (lower.Contains("chord")) return 89;         // Pad 2 (warm)
        if (lower.Contains("new wave")) return 81;       // Sawtooth Wave (sharp synth)
        if (lower.Contains("psg")) return 80;           // Square Wave
        if (lower.Contains("electron")) return 82;       // Calliope Lead
        if (lower.Contains("comic")) return 124;        // Helicopter
        // Any of these three words gives the same program, 102.
        if (lower.Contains("alien") || lower.Contains("invasion") || lower.Contains("sonic")) return 102; // Echo Drops
        if (lower.Contains("wanderer")) return 88;      // Pad 1 (new age)

        // Default fallback
        return 80; // Square Wave Lead
    }

    /// <summary>
    /// Maps a GM program number to its canonical program name.
    /// </summary>
    public static string GetGmProgramName(int program)
    {
        // Programs 112, 115, 117 and 124 can come from the name map but have no entry here. They
        // print with the fallback, for example "GM 117".
        return program switch
        {
            0 => "Acoustic Grand Piano",
            4 => "Electric Piano 1",
            5 => "Electric Piano 2",
            6 => "Harpsichord",
            7 => "Clavinet",
            8 => "Celesta",
            11 => "Vibraphone",
            12 => "Marimba",
            13 => "Xylophone",
            14 => "Tubular Bells",
            15 => "Dulcimer",
            16 => "Drawbar Organ",
            18 => "Rock Organ",
            19 => "Church Organ",
            21 => "Accordion",
            22 => "Harmonica",
            24 => "Nylon Guitar",
            25 => "Steel Guitar",
            26 => "Jazz Guitar",
            27 => "Clean Guitar",
            29 => "Overdriven Guitar",
            32 => "Acoustic Bass",
            33 => "Electric Bass (finger)",
            34 => "Electric Bass (pick)",
            36 => "Slap Bass 1",
            38 => "Synth Bass 1",
            40 => "Violin",
            45 => "Pizzicato Strings",
            46 => "Orchestral Harp",
            48 => "String Ensemble 1",
            50 => "Synth Strings 1",
            56 => "Trumpet",
            57 => "Trombone",
            58 => "Tuba",
            60 => "French Horn",
            61 => "Brass Section",
            62 => "Synth Brass 1",
            65 => "Alto Sax",
            68 => "Oboe",
            71 => "Clarinet",
            72 => "Piccolo",
            73 => "Flute",
            75 => "Pan Flute",
            80 => "Square Lead",
            81 => "Saw Lead",
            82 => "Calliope Lead",
            88 => "Pad 1 (new age)",
            89 => "Pad 2 (warm)",
            95 => "Pad 8 (sweep)",
            102 => "Echo Drops",
            104 => "Sitar",
            105 => "Banjo",
            107 => "Koto",
            114 => "Steel Drums",
            _ => $"GM {program}"
        };
    }
}
