/// <summary>
/// Lists the up-axis choices: Y up, X up, Z up and X down.
/// </summary>
public enum UPVector
{
    YUp,
    XUp,
    ZUp,
    XDown
}
