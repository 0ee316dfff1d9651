// Stand-in for the DryWetMidi package, which the NuGet registry here does not serve.
namespace Melanchall.DryWetMidi.Common;

/// <summary>
/// A 7-bit MIDI data value (0..127).
/// </summary>
public readonly struct SevenBitNumber
{
    private readonly byte value;

    private SevenBitNumber(byte value)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, (byte)127);
        this.value = value;
    }

    public static explicit operator SevenBitNumber(byte value) => new(value);
    public static implicit operator byte(SevenBitNumber number) => number.value;
}

/// <summary>
/// A 4-bit MIDI channel number (0..15).
/// </summary>
public readonly struct FourBitNumber
{
    private readonly byte value;

    private FourBitNumber(byte value)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, (byte)15);
        this.value = value;
    }

    public static explicit operator FourBitNumber(byte value) => new(value);
    public static implicit operator byte(FourBitNumber number) => number.value;
}
