/*
 * Stores, as an editable asset, a multiplier and a low threshold for each of 52 facial blend
 * shapes, plus a few profile-wide settings read elsewhere. Every entry starts at value 1 and
 * threshold 0.1. GetIndex turns the fields into a dictionary keyed by lower-camel-case shape name
 * and keeps only entries whose value is not exactly 1. It builds that dictionary once and keeps it
 * on the instance for later calls. ProcessingSettings reads it at startup into a static index.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Pairs a multiplier with a threshold between 0 and 1, and is serializable so Unity shows and
/// saves it inside the profile asset. Because this is a class, the index dictionary and the asset
/// fields point at the same entry objects.
/// </summary>
[System.Serializable]
public class ExaggerationEntry
{
    /// <summary>
    /// GetIndex treats exactly 1 as no change and leaves such entries out of the index.
    /// </summary>
    public float value = 1;
    /// <summary>
    /// The Range attribute limits only the Inspector slider; code can still assign values outside 0
    /// to 1.
    /// </summary>
    [Range(0, 1)]
    public float lowThreshold = 0.1f;

    public ExaggerationEntry(float val, float thresh)
    {
        value = val;
        lowThreshold = thresh;
    }
}

/// <summary>
/// Names a blend shape directly instead of relying on a field, and carries a value and a 0-to-1
/// threshold.
/// </summary>
[System.Serializable]
public class emphasisEntry
{
    public string shapeName;
    public float shapeVal;
    [Range(0, 1)]
    public float lowThreshold;

    /// <summary>
    /// The threshold defaults to 0.1, the same default every ExaggerationEntry field below starts
    /// with.
    /// </summary>
    public emphasisEntry(string newName, float newVal, float newThresh = 0.1f)
    {
        shapeName = newName;
        shapeVal = newVal;
        lowThreshold = newThresh;
    }
}

/// <summary>
/// CreateAssetMenu adds Data/Exaggeration to the asset creation menu, producing an asset named
/// ExaggerationProfile.
/// </summary>
[CreateAssetMenu(fileName = "ExaggerationProfile", menuName = "Data/Exaggeration")]
public class ExaggerationProfile : ScriptableObject
{
    public string Name;
    public float CutOffWeight;
    public float SigmoidBlendSpeed;
    public string TargetBlendshape = "";

    /// <summary>
    /// Each field name matches its index key with the first letter upper-cased, e.g. JawOpen is
    /// stored under "jawOpen". Adding a shape needs both a field here and a line in GetIndex.
    /// </summary>
    [Header("BlendShapes")]
    public ExaggerationEntry BrowDownLeft =
        new ExaggerationEntry(1,0.1f);
    public ExaggerationEntry BrowDownRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry BrowInnerUp =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry BrowOuterUpLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry BrowOuterUpRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry CheekPuff =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry CheekSquintLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry CheekSquintRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeBlinkLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeBlinkRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeLookDownLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeLookDownRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeLookInLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeLookInRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeLookOutLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeLookOutRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeLookUpLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeLookUpRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeSquintLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeSquintRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeWideLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry EyeWideRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry JawForward =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry JawLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry JawOpen =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry JawRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthClose =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthDimpleLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthDimpleRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthFrownLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthFrownRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthFunnel =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthLowerDownLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthLowerDownRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthPressLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthPressRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthPucker =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthRollLower =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthRollUpper =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthShrugLower =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthShrugUpper =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthSmileLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthSmileRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthStretchLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthStretchRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthUpperUpLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry MouthUpperUpRight =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry NoseSneerLeft =
        new ExaggerationEntry(1, 0.1f);
    public ExaggerationEntry NoseSneerRight =
        new ExaggerationEntry(1,0.1f);
    public ExaggerationEntry TongueOut =
        new ExaggerationEntry(1,0.1f);

    /// <summary>
    /// Cache for GetIndex. Unity does not serialize dictionaries, so it is null when the asset is
    /// freshly loaded and is rebuilt on the first call.
    /// </summary>
    private Dictionary<string, ExaggerationEntry> Index;
    /// <summary>
    /// Builds the index on the first call and returns the same dictionary afterwards. Edits to an
    /// entry already in the index show through, because it is the same object. An entry whose value
    /// changes to or from 1 after the first call is not added or removed.
    /// </summary>
    public Dictionary<string, ExaggerationEntry> GetIndex()
    {
        if (Index == null)
        {
            // Maps every field to its key before filtering, so the set of possible keys is fixed
            // here.
            var query = new Dictionary<string, ExaggerationEntry>()
            {
{"browDownLeft", BrowDownLeft},
{"browDownRight", BrowDownRight},
{"browInnerUp", BrowInnerUp},
{"browOuterUpLeft", BrowOuterUpLeft},
{"browOuterUpRight", BrowOuterUpRight},
{"cheekPuff", CheekPuff},
{"cheekSquintLeft", CheekSquintLeft},
{"cheekSquintRight", CheekSquintRight},
{"eyeBlinkLeft", EyeBlinkLeft},
{"eyeBlinkRight", EyeBlinkRight},
{"eyeLookDownLeft", EyeLookDownLeft},
{"eyeLookDownRight", EyeLookDownRight},
{"eyeLookInLeft", EyeLookInLeft},
{"eyeLookInRight", EyeLookInRight},
{"eyeLookOutLeft", EyeLookOutLeft},
{"eyeLookOutRight", EyeLookOutRight},
{"eyeLookUpLeft", EyeLookUpLeft},
{"eyeLookUpRight", EyeLookUpRight},
{"eyeSquintLeft", EyeSquintLeft},
{"eyeSquintRight", EyeSquintRight},
{"eyeWideLeft", EyeWideLeft},
{"eyeWideRight", EyeWideRight},
{"jawForward", JawForward},
{"jawLeft", JawLeft},
{"jawOpen", JawOpen},
{"jawRight", JawRight},
{"mouthClose", MouthClose},
{"mouthDimpleLeft", MouthDimpleLeft},
{"mouthDimpleRight", MouthDimpleRight},
{"mouthFrownLeft", MouthFrownLeft},
{"mouthFrownRight", MouthFrownRight},
{"mouthFunnel", MouthFunnel},
{"mouthLeft", MouthLeft},
{"mouthLowerDownLeft", MouthLowerDownLeft},
{"mouthLowerDownRight", MouthLowerDownRight},
{"mouthPressLeft", MouthPressLeft},
{"mouthPressRight", MouthPressRight},
{"mouthPucker", MouthPucker},
{"mouthRight", MouthRight},
{"mouthRollLower", MouthRollLower},
{"mouthRollUpper", MouthRollUpper},
{"mouthShrugLower", MouthShrugLower},
{"mouthShrugUpper", MouthShrugUpper},
{"mouthSmileLeft", MouthSmileLeft},
{"mouthSmileRight", MouthSmileRight},
{"mouthStretchLeft", MouthStretchLeft},
{"mouthStretchRight", MouthStretchRight},
{"mouthUpperUpLeft", MouthUpperUpLeft},
{"mouthUpperUpRight", MouthUpperUpRight},
{"noseSneerLeft", NoseSneerLeft},
{"noseSneerRight", NoseSneerRight},
{"tongueOut", TongueOut},
            };
            // Drops neutral entries by exact float comparison. With BrowDownLeft.value 1.5 and
            // JawOpen.value 1, "browDownLeft" is kept and "jawOpen" is absent, while 0.999 would
            // be kept. A missing key therefore means the value was 1 when the index was built.
            Index
                = query.Where(x => x.Value.value != 1)
                .ToDictionary(x => x.Key, x => x.Value);
        }

        return Index;
    }
}
