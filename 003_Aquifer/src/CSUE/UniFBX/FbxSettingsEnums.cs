/*
 * Groups the UniFBX setting enums: animation method, collider type, conversion target, FBX SDK
 * version, import method, normal and tangent handling, threading, shader type and spline drawing.
 */
namespace CSUE.UniFBX
{
    public enum AnimationMethode
    {
        Animation,
        Animator
    }

    public enum ColliderType
    {
        None,
        Box,
        Sphere,
        Mesh
    }

    public enum ConverTo
    {
        None,
        Terrain
    }

    /// <summary>
    /// SDKNone and SDKUnknown bracket the version members, with SDKBinary ahead of the year
    /// entries.
    /// </summary>
    public enum FBX
    {
        SDKNone,
        SDKBinary,
        SDK2010,
        SDK2011,
        SDK2012,
        SDK2013,
        SDK2014,
        SDK2015,
        SDK2016,
        SDKUnknown
    }

    public enum ImportMethode
    {
        Unity,
        FBX
    }

    public enum Imported
    {
        Yes,
        No
    }

    public enum NormalMethode
    {
        None,
        Imported,
        Calculated
    }

    public enum RunnningMethode
    {
        MainThread,
        AsyncThread
    }

    public enum ShaderType
    {
        Standard,
        Legacy
    }

    public enum SplineDrawing
    {
        Yes,
        No
    }

    public enum TangentMethode
    {
        None,
        Calculated
    }
}
