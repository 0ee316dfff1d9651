/*
 * Holds the decoded header of an MBM song as public, mutable fields. Its fixed-size arrays take
 * their sizes from MbmConstants, so per-channel arrays get one slot per channel and
 * DrumFrequenciesMusic gets one row per drum channel.
 */
namespace Mbm2Midi;

/// <summary>
/// Represents the MBM file header.
/// </summary>
public class MBMHeader
{
    public byte SongLength;
    public ushort Id;
    public byte StartTempo;
    public byte Sustain;
    public byte LoopPosition;
    public byte GlobalChipMode;
    /// <summary>
    /// Drum mode is not stored on its own but read from bit 0x20 of Sustain: 0x21 gives true, 0x1F
    /// gives false.
    /// </summary>
    public bool IsDrumMode => (Sustain & 0x20) != 0;
    public byte[,] VoiceDataAudio = new byte[16, MbmConstants.AudioInstrumentDataSize];
    public byte[] InstrumentListAudio = new byte[16];
    public InstrumentDataMusic[] InstrumentListMusic = new InstrumentDataMusic[16];
    public byte[] ChannelChipSet = new byte[10];
    public string TrackName = "";
    public byte[] StartInstrumentsAudio = new byte[MbmConstants.NumChannels];
    public byte[] StartInstrumentsMusic = new byte[MbmConstants.NumChannels];
    public byte[,] OriginalInstrumentData = new byte[6, 8];
    public byte[] OriginalInstrumentProg = new byte[6];
    public string SampleKitName = "";
    public byte[] DrumSetupMusicPsg = new byte[15];
    public byte[] DrumVolumesMusic = new byte[3];
    public ushort[,] DrumFrequenciesMusic = new ushort[MbmConstants.NumDrumChannels, 3];
    public byte[] StartReverb = new byte[MbmConstants.NumChannels];
}
