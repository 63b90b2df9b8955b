/// <summary>
/// Names color channels: R, G, B, A, and Hue, Saturation, Value.
/// </summary>
public enum ColorValues
{
    R,
    G,
    B,
    A,
    Hue,
    Saturation,
    Value
}
