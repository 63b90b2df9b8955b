/// <summary>
/// Kinds of animated FBX curve node: translation, rotation, scale or visibility.
/// </summary>
public enum FbxAnimationCurveNodeType
{
    Translation,
    Rotation,
    Scale,
    Visibility
}
