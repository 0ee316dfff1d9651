/*
 * Collects the shared numbers of the MBM reader: channel counts and the drum range derived from
 * them, event and command byte codes, channel type and frequency mode codes, a frequency table,
 * modulation steps and a table of named nine-byte audio voice presets. Everything is static, so
 * every caller reads the same values, and readonly fixes only the array references, not their
 * elements. Both methods work from AudioVoicePresets: one returns the name at a table position,
 * and the other compares raw voice bytes with each preset in order. Neither throws for a bad
 * argument; both answer null when no name applies.
 */
namespace Mbm2Midi;

/// <summary>
/// MBM event and command byte constants.
/// </summary>
public static class MbmConstants
{
    // Number of channels
    public const int NumChannels = 9;
    /// <summary>
    /// Also sizes the first dimension of MBMHeader.DrumFrequenciesMusic, and changing it moves
    /// FirstDrumChannel, because the drum channels are taken from the top of the NumChannels range.
    /// </summary>
    public const int NumDrumChannels = 3;
    /// <summary>
    /// Derived rather than fixed: with 9 channels and 3 drum channels, the drum channels are
    /// indices 6, 7 and 8, the last three of the zero-based range 0 to 8.
    /// </summary>
    public const int FirstDrumChannel = NumChannels - NumDrumChannels; // 6

    /// <summary>
    /// Thirteen slots cover indices 0 through 12, which takes in the nine channel indices as well
    /// as DrumChannel (11) and CommandChannel (12).
    /// </summary>
    public const int StepBufferSize = 13;
    /// <summary>
    /// This and CommandChannel lie above the channel range 0 to 8. They are not the same kind of
    /// number as FirstDrumChannel, which indexes inside that range.
    /// </summary>
    public const int DrumChannel = 11;
    public const int CommandChannel = 12;
    /// <summary>
    /// Equals byte.MaxValue, the largest value a byte field such as MBMHeader.SongLength or
    /// LoopPosition can hold.
    /// </summary>
    public const int MaxPosition = 255;
    public const int MaxStep = 15;
    public const int DefaultTranspose = 48;
    /// <summary>
    /// LookupAudioVoiceName rejects input shorter than this, and its loop reads exactly this many
    /// bytes from both the input and each preset, so extra input bytes are ignored.
    /// </summary>
    public const int AudioInstrumentDataSize = 9;

    // Note events
    public const int NoteOn = 0x60;        // 96
    /// <summary>
    /// The note event codes below rise strictly from 0x60 to 0xEE, so no two share a value and each
    /// can be told apart by a plain equality test.
    /// </summary>
    public const int NoteOff = 0x61;       // 97
    public const int InstrumentChange = 0x62;
    public const int VolumeChange = 0x72;
    public const int StereoSet = 0xB1;     // 177
    public const int NoteLink = 0xB4;      // 180
    public const int Pitch = 0xC7;         // 199
    /// <summary>
    /// Brightness has one code per direction, 0xDA and 0xE7, and Reverb's 0xE0 lies between them,
    /// so a range test from one brightness code to the other would also take in Reverb.
    /// </summary>
    public const int BrightnessNegative = 0xDA; // 218
    public const int Reverb = 0xE0;        // 224
    public const int BrightnessPositive = 0xE7; // 231
    /// <summary>
    /// This event code only shares its name with MBMHeader.Sustain, whose bit 0x20 is the drum-mode
    /// flag; the two values are unrelated.
    /// </summary>
    public const int Sustain = 0xED;       // 237
    public const int Modulation = 0xEE;    // 238

    // Command bytes (0x17-0x31)
    public const int CommandTempo = 0x17;
    /// <summary>
    /// All command codes lie in 0x17 to 0x31, below the lowest event code NoteOn (0x60), so the
    /// command set and the event set never overlap.
    /// </summary>
    public const int CommandPatternEnd = 0x18;
    public const int CommandDrumSetMusic = 0x19;
    public const int CommandStatusByte = 0x1C;
    public const int CommandTranspose = 0x31;

    // Channel types
    public const int ChannelAudio = 0x01;
    /// <summary>
    /// The two channel type codes are distinct single bits, 0x01 and 0x02, so they can be tested
    /// with a mask or held together in one byte.
    /// </summary>
    public const int ChannelMusic = 0x02;

    // Frequency modes
    public const int FrequencyModeNormal = 0;
    public const int FrequencyModePitchBend = 1;
    /// <summary>
    /// The frequency modes are plain values 0, 1 and 2 rather than flags: 1 | 2 gives 3, which
    /// names no mode, so compare for equality.
    /// </summary>
    public const int FrequencyModeModulation = 2;

    /// <summary>
    /// Frequency lookup table for period-to-note conversion.
    /// </summary>
    public static readonly ushort[] FrequencyTable =
    {
        0xAD, 0xB7, 0xC2, 0xCD, 0xD9, 0xE6, 0xF4, 0x103, 0x112, 0x122, 0x134, 0x146,
        0x2AD, 0x2B7, 0x2C2, 0x2CD, 0x2D9, 0x2E6, 0x2F4, 0x303, 0x312, 0x322, 0x334, 0x346,
        0x4AD, 0x4B7, 0x4C2, 0x4CD, 0x4D9, 0x4E6, 0x4F4, 0x503, 0x512, 0x522, 0x534, 0x546,
        0x6AD, 0x6B7, 0x6C2, 0x6CD, 0x6D9, 0x6E6, 0x6F4, 0x703, 0x712, 0x722, 0x734, 0x746,
        0x8AD, 0x8B7, 0x8C2, 0x8CD, 0x8D9, 0x8E6, 0x8F4, 0x903, 0x912, 0x922, 0x934, 0x946,
        0xAAD, 0xAB7, 0xAC2, 0xACD, 0xAD9, 0xAE6, 0xAF4, 0xB03, 0xB12, 0xB22, 0xB34, 0xB46,
        0xCAD, 0xCB7, 0xCC2, 0xCCD, 0xCD9, 0xCE6, 0xCF4, 0xD03, 0xD12, 0xD22, 0xD34, 0xD46,
        0xEAD, 0xEB7, 0xEC2, 0xECD, 0xED9, 0xEE6, 0xEF4, 0xF03, 0xF12, 0xF22, 0xF34, 0xF46
    };

    /// <summary>
    /// Modulation amount values for each modulation step.
    /// </summary>
    public static readonly sbyte[] ModulationValues = { 1, 2, 2, -2, -2, -1, -2, -2, 2, 2 };

    /// <summary>
    /// Known 9-byte audio channel voice presets for name lookup.
    /// Each entry holds the display name and the 9 voice bytes.
    /// </summary>
    public static readonly (string Name, byte[] Data)[] AudioVoicePresets =
    {
        ("Bass 1", new byte[]{49,33,25,128,242,242,16,86,12}),
        ("Bass 2", new byte[]{33,226,209,0,134,136,55,23,12}),
        ("Cool Bass 1", new byte[]{33,1,10,0,245,245,245,250,6}),
        ("Cool Bass 2", new byte[]{1,2,7,0,203,227,54,37,0}),
        ("Rasp Bass", new byte[]{97,49,148,0,228,193,27,235,14}),
        ("Slap Bass 1", new byte[]{113,1,149,0,152,212,101,86,8}),
        ("Slap Bass 2", new byte[]{97,49,21,0,243,243,187,236,12}),
        ("Slap Bass 3", new byte[]{65,97,84,0,246,242,116,89,0}),
        ("Short Bass", new byte[]{49,50,15,0,242,244,35,153,10}),
        ("Synth Bass 1", new byte[]{33,2,15,0,245,245,245,245,6}),
        ("Synth Bass 2", new byte[]{1,1,70,0,229,245,244,247,4}),
        ("Synth Bass 3", new byte[]{33,1,8,0,150,178,73,248,0}),
        ("Electric Bass 1", new byte[]{49,49,23,0,211,225,187,235,12}),
        ("Electric Bass 2", new byte[]{1,65,18,0,148,242,249,232,8}),
        ("Electric Bass 3", new byte[]{65,97,84,0,246,242,116,89,12}),
        ("Rock Bass", new byte[]{50,34,12,64,242,242,16,86,12}),
        ("Elastic Bass", new byte[]{1,16,14,0,202,230,68,36,14}),
        ("Strings 1", new byte[]{97,97,27,0,148,84,20,6,14}),
        ("Strings 2", new byte[]{97,178,15,64,109,76,48,6,14}),
        ("Strings 3", new byte[]{66,100,23,64,161,162,51,37,14}),
        ("Jarre String", new byte[]{113,113,24,0,159,48,20,6,14}),
        ("Synth String 1", new byte[]{97,97,34,0,148,84,20,6,14}),
        ("Synth String 2", new byte[]{113,49,10,5,175,199,20,36,13}),
        ("Synth String 3", new byte[]{66,66,0,0,254,253,65,1,12}),
        ("Plink String", new byte[]{33,4,9,0,65,166,180,198,11}),
        ("Heavy String", new byte[]{97,98,143,0,245,242,47,254,14}),
        ("Violin", new byte[]{113,113,24,0,241,65,20,22,14}),
        ("Synth Violin", new byte[]{97,161,10,0,118,84,18,7,10}),
        ("Harp", new byte[]{50,177,41,0,244,210,52,243,14}),
        ("Mouth Harp", new byte[]{240,243,21,128,114,241,36,116,12}),
        ("Laser Harp", new byte[]{0,32,0,0,242,255,242,4,38}),
        ("Bell Brass", new byte[]{81,114,148,0,65,98,36,2,14}),
        ("Brass 1", new byte[]{113,49,28,0,81,113,36,38,14}),
        ("Brass 2", new byte[]{113,113,25,0,50,68,53,42,14}),
        ("Brass 3", new byte[]{48,112,25,0,66,98,38,36,14}),
        ("Trumpet 1", new byte[]{114,114,25,0,99,143,21,14,14}),
        ("Trumpet 2", new byte[]{113,113,21,0,99,143,21,14,14}),
        ("Trumpet 3", new byte[]{96,97,29,0,241,113,26,218,14}),
        ("Synth Trumpet 1", new byte[]{49,97,26,0,225,193,31,31,14}),
        ("Synth Trumpet 2", new byte[]{114,114,24,0,165,192,40,38,14}),
        ("Synth Trumpet 3", new byte[]{81,97,23,0,80,241,92,220,14}),
        ("Trombone", new byte[]{112,112,32,0,65,111,21,14,14}),
        ("Saxophone 1", new byte[]{112,176,135,8,111,82,3,37,8}),
        ("Saxophone 2", new byte[]{97,97,14,0,129,117,245,5,8}),
        ("Saxophone 3", new byte[]{96,96,64,0,129,117,245,5,8}),
        ("Tuba 1", new byte[]{112,112,20,0,66,79,99,7,8}),
        ("Tuba 2", new byte[]{49,113,22,0,81,82,38,36,0}),
        ("Clarinet", new byte[]{114,49,151,0,81,111,117,9,10}),
        ("Horn", new byte[]{112,48,77,0,66,111,37,6,6}),
        ("Oboe", new byte[]{113,118,147,0,64,79,244,7,10}),
        ("Flute 1", new byte[]{97,113,38,0,97,80,117,246,10}),
        ("Flute 2", new byte[]{36,34,36,0,168,159,23,7,2}),
        ("Flute 3", new byte[]{98,113,37,0,100,67,18,38,14}),
        ("Flute 4", new byte[]{97,97,92,0,86,68,29,12,10}),
        ("Flute 5", new byte[]{114,49,23,0,249,97,97,83,0}),
        ("Synth Flute", new byte[]{34,225,21,128,164,98,179,148,14}),
        ("Piccolo", new byte[]{98,114,38,0,97,80,117,246,0}),
        ("Plucked 1", new byte[]{97,97,27,0,197,150,245,246,14}),
        ("Plucked 2", new byte[]{97,97,24,0,197,150,245,246,14}),
        ("Plucked 3", new byte[]{97,97,31,0,197,150,245,246,14}),
        ("Sitar", new byte[]{113,117,6,0,241,241,114,162,0}),
        ("Banjo", new byte[]{49,54,13,0,242,244,35,153,10}),
        ("Spanish Guitar 1", new byte[]{179,177,82,0,243,242,168,233,8}),
        ("Spanish Guitar 2", new byte[]{243,241,160,0,179,210,166,230,14}),
        ("Fuzz Guitar 1", new byte[]{49,18,16,0,240,241,103,149,12}),
        ("Fuzz Guitar 2", new byte[]{96,224,16,15,113,244,182,250,13}),
        ("Fuzz Guitar 3", new byte[]{112,240,22,0,243,255,2,6,14}),
        ("Blues Guitar", new byte[]{179,177,22,0,243,242,168,233,8}),
        ("Rock Guitar", new byte[]{1,17,64,0,194,209,255,255,8}),
        ("Hardrock Guitar", new byte[]{32,113,13,0,193,213,86,6,12}),
        ("Wanderer", new byte[]{16,20,0,0,241,241,241,17,8}),
        ("Funny Guitar", new byte[]{97,101,64,0,244,246,26,125,8}),
        ("Slide Guitar 1", new byte[]{65,100,65,0,244,255,34,31,6}),
        ("Slide Guitar 2", new byte[]{18,26,6,0,161,128,33,98,0}),
        ("Slide Guitar 3", new byte[]{17,24,0,0,239,241,18,32,6}),
        ("Koto 1", new byte[]{115,177,77,0,228,244,132,148,0}),
        ("Koto 2", new byte[]{19,17,12,0,252,210,51,131,12}),
        ("Space Piano", new byte[]{48,0,65,0,241,241,160,247,4}),
        ("Synth Piano", new byte[]{96,32,26,128,243,243,36,55,10}),
        ("Acid Piano", new byte[]{240,49,10,0,128,129,48,69,8}),
        ("Piano 1", new byte[]{33,34,82,64,225,211,244,246,10}),
        ("Piano 2", new byte[]{1,1,18,16,227,227,243,246,6}),
        ("Piano 3", new byte[]{48,0,65,0,241,241,160,247,4}),
        ("Piano 4", new byte[]{17,17,8,0,250,178,32,244,8}),
        ("DX-7 Piano 1", new byte[]{48,17,14,0,217,178,17,244,2}),
        ("DX-7 Piano 2", new byte[]{48,17,14,0,217,178,17,244,10}),
        ("DX-7 Piano 3", new byte[]{48,16,15,0,217,178,16,243,8}),
        ("Electric Piano 1", new byte[]{51,49,208,0,145,145,130,133,6}),
        ("Electric Piano 2", new byte[]{96,97,137,0,242,241,90,26,0}),
        ("Electric Piano 3", new byte[]{19,17,17,0,250,242,33,244,0}),
        ("Electric Piano 4", new byte[]{0,0,18,0,227,227,243,246,6}),
        ("Synth 1", new byte[]{96,32,17,128,243,243,36,53,10}),
        ("Synth 2", new byte[]{96,34,13,128,243,243,36,53,10}),
        ("Synth 3", new byte[]{114,116,9,0,241,241,114,162,0}),
        ("Synth 4", new byte[]{0,65,83,0,224,130,248,152,14}),
        ("Synth 5", new byte[]{97,97,21,0,145,145,20,22,0}),
        ("Synth Lead", new byte[]{241,50,10,1,128,129,48,66,8}),
        ("New Synth", new byte[]{64,66,11,0,148,176,51,246,8}),
        ("Wow Synth", new byte[]{64,64,138,0,116,225,246,246,10}),
        ("Wave Synth", new byte[]{32,96,148,71,227,210,213,197,15}),
        ("Synth Sweep 1", new byte[]{97,97,32,64,33,49,34,2,14}),
        ("Synth Sweep 2", new byte[]{98,34,25,0,84,18,8,214,10}),
        ("Heavy Synth", new byte[]{96,33,9,128,243,243,36,52,10}),
        ("Base Synth", new byte[]{177,34,135,192,162,68,182,102,13}),
        ("Smad Synth", new byte[]{241,242,21,128,114,241,36,116,12}),
        ("Dark Synth", new byte[]{81,66,19,0,19,16,66,1,0}),
        ("Marimba 1", new byte[]{19,16,24,0,247,243,86,133,12}),
        ("Marimba 2", new byte[]{64,0,0,0,250,217,55,4,0}),
        ("Marimba 3", new byte[]{18,17,24,0,247,243,86,140,12}),
        ("Marimba 4", new byte[]{20,17,35,0,247,243,86,140,12}),
        ("Marimba 5", new byte[]{114,113,143,128,182,178,67,183,12}),
        ("Marimba 6", new byte[]{68,97,153,0,249,245,42,237,14}),
        ("Vibraphone 1", new byte[]{249,241,219,0,245,243,116,242,0}),
        ("Vibraphone 2", new byte[]{243,241,219,0,245,243,116,247,0}),
        ("Vibraphone 3", new byte[]{249,241,219,0,243,242,116,242,0}),
        ("Vibraphone 4", new byte[]{37,96,30,0,250,195,252,135,10}),
        ("Xylophone 1", new byte[]{56,50,8,3,249,244,246,245,7}),
        ("Xylophone 2", new byte[]{23,82,24,0,136,217,102,36,0}),
        ("Bell 1", new byte[]{50,48,148,12,241,241,33,49,10}),
        ("Bell 2", new byte[]{36,40,74,0,242,241,68,86,2}),
        ("Bell 3", new byte[]{181,177,21,129,150,216,99,34,14}),
        ("Synth Bell", new byte[]{115,49,15,0,193,242,207,78,12}),
        ("Space Bell 1", new byte[]{107,99,26,0,197,150,245,244,14}),
        ("Space Bell 2", new byte[]{165,193,4,0,103,97,184,165,4}),
        ("Chimes 1", new byte[]{62,50,87,0,245,244,116,243,0}),
        ("Chimes 2", new byte[]{67,64,146,0,244,242,170,170,14}),
        ("Santool", new byte[]{25,83,21,0,231,149,33,3,14}),
        ("Celeste", new byte[]{45,34,25,0,198,198,246,245,1}),
        ("Harpsichord 1", new byte[]{51,17,12,0,241,243,88,201,6}),
        ("Harpsichord 2", new byte[]{25,83,12,0,199,245,17,3,0}),
        ("Harpsichord 3", new byte[]{1,1,17,0,192,180,1,246,12}),
        ("Clavicode 1", new byte[]{3,9,17,0,210,180,244,244,12}),
        ("Clavicode 2", new byte[]{33,3,11,0,144,212,2,245,10}),
        ("Organ", new byte[]{115,113,22,0,169,128,17,52,8}),
        ("SF Organ", new byte[]{112,97,8,133,185,249,38,6,13}),
        ("Funk Organ", new byte[]{241,50,7,0,128,129,48,73,8}),
        ("Pipe Organ 1", new byte[]{115,224,87,129,134,194,102,150,2}),
        ("Pipe Organ 2", new byte[]{115,226,77,129,134,194,102,150,2}),
        ("Pipe Organ 3", new byte[]{33,36,16,22,137,154,31,14,11}),
        ("Electric Organ 1", new byte[]{240,241,18,0,248,255,63,15,8}),
        ("Electric Organ 2", new byte[]{240,242,7,3,248,248,24,24,9}),
        ("Warmth 1", new byte[]{114,50,25,0,132,66,1,37,10}),
        ("Warmth 2", new byte[]{96,96,23,0,240,64,0,5,0}),
        ("Chord", new byte[]{18,18,22,0,80,64,16,26,14}),
        ("New Wave 1", new byte[]{48,48,9,196,130,107,50,2,13}),
        ("New Wave 2", new byte[]{54,48,10,196,130,107,50,2,13}),
        ("Accordion", new byte[]{113,116,16,0,255,95,2,7,10}),
        ("Harmonica", new byte[]{113,244,27,0,115,63,2,6,14}),
        ("MSX-PSG 1", new byte[]{50,161,22,0,192,192,32,23,14}),
        ("MSX-PSG 2", new byte[]{114,49,146,0,81,111,117,9,14}),
        ("Synth Perc. 1", new byte[]{1,3,11,0,186,217,37,6,14}),
        ("Synth Perc. 2", new byte[]{0,33,1,0,218,246,95,255,14}),
        ("Harm drum", new byte[]{2,3,9,0,203,255,57,6,14}),
        ("Bass Drum 1", new byte[]{32,32,9,0,250,246,255,255,0}),
        ("Bass Drum 2", new byte[]{0,1,7,0,203,227,54,37,12}),
        ("Chop 1", new byte[]{67,97,65,0,249,246,252,252,0}),
        ("Chop 2", new byte[]{3,0,4,0,249,244,240,250,0}),
        ("Electrons 1", new byte[]{97,97,13,0,245,244,245,245,6}),
        ("Electrons 2", new byte[]{97,97,7,0,246,245,245,245,6}),
        ("Electrons 3", new byte[]{114,49,6,0,244,242,250,253,0}),
        ("Bell Percussion", new byte[]{82,65,44,0,69,153,250,250,0}),
        ("Snare Drum", new byte[]{32,0,0,0,241,247,0,184,14}),
        ("Steel Drum 1", new byte[]{179,178,40,0,243,242,146,180,14}),
        ("Steel Drum 2", new byte[]{97,97,0,0,197,150,229,246,16}),
        ("Open Hihat", new byte[]{47,47,0,0,241,169,0,72,14}),
        ("Closed Hihat", new byte[]{47,15,0,0,241,153,0,184,14}),
        ("Comic", new byte[]{1,8,13,0,120,248,127,249,14}),
        ("Nice Sound", new byte[]{0,104,2,0,229,212,181,148,11}),
        ("Alien 1", new byte[]{96,118,9,0,18,33,114,33,0}),
        ("Alien 2", new byte[]{96,114,13,0,18,33,114,33,0}),
        ("Invasion", new byte[]{97,120,13,0,133,242,20,3,0}),
        ("SE-Star", new byte[]{81,66,16,0,3,16,66,1,4}),
        ("Sonic 1", new byte[]{32,160,16,0,1,244,182,250,16}),
        ("Sonic 2", new byte[]{66,100,31,64,164,114,51,36,14}),
        ("Lo Ho 1", new byte[]{2,99,6,2,229,212,183,151,11}),
        ("Lo Ho 2", new byte[]{0,97,6,2,229,212,183,151,11})
    };

    /// <summary>
    /// Get the name of an audio voice by its index in the instrument list.
    /// Matches by index position in the list (0-based).
    /// </summary>
    public static string? GetAudioVoiceNameByIndex(int index)
    {
        // Bounds are checked first, so a bad index yields null instead of an
        // IndexOutOfRangeException. For example, index 0 gives "Bass 1", while -1 or
        // AudioVoicePresets.Length gives null.
        if (index < 0 || index >= AudioVoicePresets.Length)
            return null;
        // The index is a position in AudioVoicePresets, so inserting, removing or reordering
        // entries changes which name every existing index maps to.
        return AudioVoicePresets[index].Name;
    }

    /// <summary>
    /// Look up an audio voice name from its 9 raw bytes.
    /// Returns null if no match found.
    /// </summary>
    public static string? LookupAudioVoiceName(byte[] voiceData)
    {
        // A null or short array returns null before the loop, so the loop never reads past the end
        // of voiceData.
        if (voiceData == null || voiceData.Length < AudioInstrumentDataSize)
            return null;

        // Match by 9-byte comparison, ignoring byte 3
        foreach (var preset in AudioVoicePresets)
        {
            // match starts true and is cleared only by a differing byte, so a preset is accepted
            // only when every compared position agrees.
            bool match = true;
            // Presets are tried in table order, and the scan for each one stops at its first
            // mismatch.
            for (int i = 0; i < AudioInstrumentDataSize; i++)
            {
                // Byte 3 is left out of the comparison, so voices that differ only there get the
                // same name. For example, the bytes of "Bass 1" with 0 in place of 128 at byte 3
                // still return "Bass 1".
                if (i == 3) continue;
                // preset.Data is indexed up to position 8 with no length check of its own, so each
                // preset entry has to hold at least nine bytes.
                if (preset.Data[i] != voiceData[i])
                {
                    match = false;
                    break;
                }
            }
            // The first full match wins. "Space Piano" and "Piano 3" carry identical bytes, so
            // those bytes always return "Space Piano" and never "Piano 3".
            if (match)
                return preset.Name;
        }
        // The same null is returned for bytes that match no preset and for null or short input, so
        // a caller cannot tell these cases apart from the result alone.
        return null;
    }

}
