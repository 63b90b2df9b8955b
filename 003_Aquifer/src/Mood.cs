/*
 * Mood settings asset, created from the SceneWizard/Mood asset menu. It describes how face data is
 * layered over time: a base face, a list of faces for random layering, and timing ranges for that
 * layering. It also holds blend and intensity values and tags for animation, camera and search
 * selection. The class holds data only, and nothing in it reads or validates these fields.
 */
using System.Collections.Generic;
using Aquifer.BelvoLio;
using UnityEngine;

[CreateAssetMenu(fileName = "Mood", menuName = "SceneWizard/Mood")]
public class Mood : ScriptableObject
{
    /// <summary>
    /// Public, so it is serialized, but hidden from the Inspector and so not editable there.
    /// </summary>
    [HideInInspector] public AssetHash MoodHash;

    [SerializeField, Tooltip("name of the mood, used in UI drop down")]
    public string Name;

    [Space(10), SerializeField, Tooltip("not yet implemented, used for randomization, moods with the same seed will generate the same random values")]
    public int Seed;

    [Space(10), SerializeField, Tooltip("Face That will be layered in the entire time.")]
    public TextAsset BaseFace;
    [Space(10), SerializeField, Tooltip("Faces that will be randomly layered in")]
    public List<TextAsset> MoodFaces;

    [Space(10), SerializeField, Tooltip("If true, layering is determined randomly from faces in list, if false, the base face is layered the entire time")]
    public bool randomizeLayering = false;
    /// <summary>
    /// Min and max bound the interval between generated snippets. This class does not check that
    /// the minimum is below the maximum.
    /// </summary>
    [Space(10), SerializeField, Tooltip("Will generate a snippet every X seconds. Not used if randomizeLayering is false.")]
    public float randomizedlayerRateMin;
    [Space(10), SerializeField, Tooltip("Will generate a snippet every X seconds. Not used if randomizeLayering is false.")]
    public float randomizedlayerRateMax;
    [Space(10), SerializeField, Tooltip("Min length of generated snippet. Not used if randomizeLayering is false.")]
    public float minLayerSnippetLength;
    [Space(10), SerializeField, Tooltip("Max length of generated snippet. Not used if randomizeLayering is false.")]
    public float maxLayerSnippetLength;

    [Space(10), SerializeField, Tooltip("If True, the layer weights will be multiplied by a random number between the minRandomIntensity and maxRandomIntensity values. - not implemented ")]
    public bool RandomizeIntensity = false;
    /// <summary>
    /// Stored as integers and marked with the AnimationTags category.
    /// </summary>
    [Space(10), Tooltip("For Scene Wizard, The animation tags to use when \"UseMood\" is selected in a state machine"), EnumeratedString(Category = "AnimationTags")]
    public List<int> animationTags;
    [Space(10), Tooltip("For Scene Wizard, Used to determine which Camera tracks to generate"), EnumeratedString(Category = "CameraTags")]
    public List<int> cameraTags;
    
    /// <summary>
    /// Unlike the nearby intensity fields, this one has no SerializeField attribute. That makes no
    /// difference, because public fields are serialized anyway.
    /// </summary>
    [Space(10), Tooltip("Minimum random intensity value for base face- not implemented")]
    public float minBaseFaceIntensity = 0.5f;
    [Space(10), SerializeField, Tooltip("Max random intensity value for base face - not implemented")]
    public float maxBaseFaceIntensity = 1.5f;
    [Space(10), SerializeField, Tooltip("Used to determine how fast to blend in/out of a face.")]
    public float blendSpeed = 0.5f;
    [Space(10), SerializeField, Tooltip("Minimum random intensity value - not implemented")]
    public float minRandomIntensity = 0.5f;
    [Space(10), SerializeField, Tooltip("Max random intensity value - not implemented")]
    public float maxRandomIntensity = 1.5f;
    
    /// <summary>
    /// Starts as an empty list rather than null when a new asset is created.
    /// </summary>
    public List<string> searchTags = new List<string>();
}
