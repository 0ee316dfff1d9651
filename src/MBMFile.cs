using System.Text;

namespace Mbm2Midi;

/// <summary>
/// Parser for MBM (MoonBlaster Module) files.
/// </summary>
public class MBMFile {
    public MBMHeader Header { get; } = new();
    public byte[] PositionTable { get; private set; } = [];
    public ushort[] PatternAddresses { get; private set; } = [];
    public byte[] PatternData { get; private set; } = [];
    public bool IsEditMode { get; private set; }

    private byte[] _rawData = [];
    private int _patternDataOffset;

    /// <summary>
    /// Load an MBM file from disk.
    /// </summary>
    public static MBMFile Load(string filename) {
        var file = new MBMFile();
        file.LoadFromFile(filename);
        return file;
    }

    /// <summary>
    /// Load MBM file from a file path.
    /// </summary>
    private void LoadFromFile(string filename) {
        // The header ReadByte/ReadUInt16 calls throw EndOfStreamException on a truncated file.
        // ReadBytes returns a shorter array instead, so a short position table just shrinks
        // PositionTable.
        _rawData = File.ReadAllBytes(filename);
        using var stream = new MemoryStream(_rawData);
        using var r = new BinaryReader(stream);

        // Read first byte: either 0xFF (edit mode) or songlength
        byte firstByte = r.ReadByte();
        // A first byte of 0xFF marks edit mode. In that case the song length is in the next byte,
        // so every later header field sits one byte further on.
        IsEditMode = firstByte == 0xFF;

        if (IsEditMode) {
            Header.SongLength = r.ReadByte();
        } else {
            Header.SongLength = firstByte;
        }

        // Read the rest of the header
        Header.Id = r.ReadUInt16();

        // VoiceDataAudio[16][9]
        for (int i = 0; i < 16; i++) {
            for (int j = 0; j < MbmConstants.AudioInstrumentDataSize; j++) {
                Header.VoiceDataAudio[i, j] = r.ReadByte();
            }
        }

        // InstrumentListAudio[16]
        for (int i = 0; i < 16; i++) {
            Header.InstrumentListAudio[i] = r.ReadByte();
        }

        // InstrumentListMusic[16] (2 bytes each)
        for (int i = 0; i < 16; i++) {
            Header.InstrumentListMusic[i].Instrument = r.ReadByte();
            Header.InstrumentListMusic[i].Volume = r.ReadByte();
        }

        // ChipSetInfo
        for (int i = 0; i < 10; i++) {
            Header.ChannelChipSet[i] = r.ReadByte();
        }

        Header.StartTempo = r.ReadByte();
        Header.Sustain = r.ReadByte();

        // Track name (40 bytes)
        var nameBytes = r.ReadBytes(40);
        // The fixed 40-byte field is padded, so trailing NULs and spaces are trimmed. Non-ASCII
        // bytes decode as '?'.
        Header.TrackName = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0', ' ');

        Header.GlobalChipMode = r.ReadByte();

        // StartInstruments
        for (int i = 0; i < MbmConstants.NumChannels; i++) {
            Header.StartInstrumentsAudio[i] = r.ReadByte();
        }

        for (int i = 0; i < MbmConstants.NumChannels; i++) {
            Header.StartInstrumentsMusic[i] = r.ReadByte();
        }

        // OriginalInstrumentData[6][8]
        for (int i = 0; i < 6; i++) {
            for (int j = 0; j < 8; j++) {
                Header.OriginalInstrumentData[i, j] = r.ReadByte();
            }
        }

        // OriginalInstrumentProg[6]
        for (int i = 0; i < 6; i++) {
            Header.OriginalInstrumentProg[i] = r.ReadByte();
        }

        // Sample kit name (8 bytes)
        var kitBytes = r.ReadBytes(8);
        Header.SampleKitName = Encoding.ASCII.GetString(kitBytes).TrimEnd('\0', ' ');

        // Drum setup for MUSIC (15 bytes)
        for (int i = 0; i < 15; i++) {
            Header.DrumSetupMusicPsg[i] = r.ReadByte();
        }

        // Drum volumes for music (3 bytes)
        for (int i = 0; i < 3; i++) {
            Header.DrumVolumesMusic[i] = r.ReadByte();
        }

        // Drum frequencies for music (3x3 words)
        for (int i = 0; i < MbmConstants.NumDrumChannels; i++) {
            for (int j = 0; j < 3; j++) {
                Header.DrumFrequenciesMusic[i, j] = r.ReadUInt16();
            }
        }

        // Blank field (2 bytes)
        _ = r.ReadBytes(2);

        // StartReverb (9 bytes)
        for (int i = 0; i < MbmConstants.NumChannels; i++) {
            Header.StartReverb[i] = r.ReadByte();
        }

        Header.LoopPosition = r.ReadByte();

        // Position table
        int posCount = IsEditMode ? 0xC9 : Header.SongLength + 1;
        PositionTable = r.ReadBytes(posCount);

        // Calculate pattern count
        int maxPat = 0;
        // Only positions 0..SongLength are scanned, so unused edit-mode slots after the end do not
        // raise the pattern count.
        for (int i = 0; i < PositionTable.Length && i <= Header.SongLength; i++) {
            if (PositionTable[i] > maxPat) maxPat = PositionTable[i];
        }

        // Position entries are 1-based, so the highest entry is also the number of addresses
        // stored. For example, a highest entry of 5 reads 5 words for patterns 1..5. A table of
        // all zeros reads none.
        int numPatterns = maxPat;
        PatternAddresses = new ushort[numPatterns];
        for (int i = 0; i < numPatterns; i++) {
            PatternAddresses[i] = r.ReadUInt16();
        }

        _patternDataOffset = (int)stream.Position;
        PatternData = r.ReadBytes((int)(stream.Length - stream.Position));
    }

    /// <summary>
    /// Get pattern data at a given song position (0-indexed).
    /// </summary>
    public ReadOnlySpan<byte> GetPatternDataForPosition(int position) {
        // Out-of-range positions, entry 0 and bad addresses all give an empty span, which the
        // simulator treats as "keep the current pattern".
        if (position < 0 || position >= PositionTable.Length)
            return ReadOnlySpan<byte>.Empty;

        int patIndex = PositionTable[position];
        // Pattern index is 1-based in the position table
        // patIndex=0 means no pattern
        if (patIndex < 1 || patIndex > PatternAddresses.Length)
            return ReadOnlySpan<byte>.Empty;

        int addr = PatternAddresses[patIndex - 1];
        if (addr < 0 || addr >= _rawData.Length)
            return ReadOnlySpan<byte>.Empty;

        // The address is used as an offset into the whole file, not into PatternData. The span
        // runs to the end of the file, and decoding stops by step count rather than at a pattern
        // boundary.
        return new ReadOnlySpan<byte>(_rawData, addr, _rawData.Length - addr);
    }
}
