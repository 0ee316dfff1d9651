namespace Mbm2Midi;

/// <summary>
/// Maps MBM drum/percussion indices to standard MIDI percussion notes (GM drum map, channel 10).
/// </summary>
public static class DrumMapper
{
    /// <summary>
    /// Maps FM drum bitmask bits to GM percussion notes.
    /// Bit values: 16=BD, 8=SD, 4=TOM, 2=TCY, 1=HH
    /// </summary>
    public static IEnumerable<int> MapFmDrumBits(int fmBits)
    {
        // Bits are tested independently, so one mask can yield several notes, always in the order
        // kick, snare, tom, cymbal, hi-hat. For example, 24 (16|8) yields 36 then 38. A mask of 0
        // yields nothing, and bits above 16 are ignored.
        if ((fmBits & 16) != 0) yield return 36; // Bass Drum 1 (kick)
        if ((fmBits & 8) != 0) yield return 38;  // Acoustic Snare (snare hit)
        if ((fmBits & 4) != 0) yield return 45;  // Low Tom
        if ((fmBits & 2) != 0) yield return 49;  // Crash Cymbal 1 (cymbal/tag)
        if ((fmBits & 1) != 0) yield return 42;  // Closed Hi-Hat
    }

    /// <summary>
    /// Gets the GM percussion note for PSG drum indices.
    /// </summary>
    public static int MapPsgDrum(int psgIndex)
    {
        // Index 0 and any value outside 1-7 fall to the snare default, so the caller always gets a
        // playable note.
        return psgIndex switch
        {
            1 => 36,  // BassDrum -> Bass Drum 1
            2 => 38,  // Snare -> Acoustic Snare
            3 => 42,  // Hi-Hat -> Closed Hi-Hat
            4 => 45,  // TomHigh -> Low Tom
            5 => 47,  // TomLow -> Low-Mid Tom
            6 => 49,  // TCY -> Crash Cymbal 1
            7 => 39,  // Clap -> Hand Clap
            _ => 38,  // unknown -> Acoustic Snare
        };
    }

    /// <summary>
    /// Gets the GM percussion note for ADPCM sample numbers used in PCM voices.
    /// Samples 1-14 are mapped; anything else falls back to a snare.
    /// </summary>
    public static int MapAdpcmSample(int sampleNumber)
    {
        // Sample 0, negatives and anything above 14 all become the snare. Several samples share
        // notes with the PSG map (1, 2, 3, 5 and 7 line up with 36, 38, 42, 49 and 45).
        return sampleNumber switch
        {
            1 => 36,  // BASS DRUM -> Bass Drum 1
            2 => 38,  // SNARE -> Acoustic Snare
            3 => 42,  // CLOSED HI-HAT -> Closed Hi-Hat
            4 => 46,  // OPEN HI-HAT -> Open Hi-Hat
            5 => 49,  // CRASH CYMBAL -> Crash Cymbal 1
            6 => 51,  // RIDE CYMBAL -> Ride Cymbal 1
            7 => 45,  // LOW TOM -> Low Tom
            8 => 47,  // LOW-MID TOM -> Low-Mid Tom
            9 => 50,  // HIGH TOM -> High Tom
            10 => 52, // CHINESE CYMBAL -> Chinese Cymbal
            11 => 53, // RIDE BELL -> Ride Bell
            12 => 54, // TAMBOURINE -> Tambourine
            13 => 55, // SPLASH CYMBAL -> Splash Cymbal
            14 => 56, // COWBELL -> Cowbell
            _ => 38,  // unknown -> Acoustic Snare
        };
    }

    /// <summary>
    /// Returns a friendly GM percussion name for comments/annotations.
    /// </summary>
    public static string GetPercussionName(int note)
    {
        // Every note the three mappers above can return has a name here. Any other note prints as
        // "Percussion N"; for example, 57 gives "Percussion 57".
        return note switch
        {
            36 => "Bass Drum 1",
            38 => "Acoustic Snare",
            39 => "Hand Clap",
            42 => "Closed Hi-Hat",
            45 => "Low Tom",
            46 => "Open Hi-Hat",
            47 => "Low-Mid Tom",
            49 => "Crash Cymbal 1",
            50 => "High Tom",
            51 => "Ride Cymbal 1",
            52 => "Chinese Cymbal",
            53 => "Ride Bell",
            54 => "Tambourine",
            55 => "Splash Cymbal",
            56 => "Cowbell",
            _ => $"Percussion {note}"
        };
    }
}
