namespace Mbm2Midi;

/// <summary>
/// A single captured event on one channel at a given song tick,
/// with up to two event-specific values.
/// </summary>
public record struct CapturedEvent(
    long Tick,
    int Channel,
    CapturedEventType Type,
    int Value1 = 0,
    int Value2 = 0);
