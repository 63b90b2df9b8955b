/*
 * On Awake, copies the thinning, smoothing, exaggeration and expression-overlay indexes from the
 * assigned profile assets into static dictionaries. Other code can then read them without a
 * reference to this component. Each Awake replaces the dictionaries, and until one runs they are
 * empty.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class ProcessingSettings : MonoBehaviour
{
    [SerializeField]
    private ThinningProfile curThinningProfile;

    [SerializeField]
    private SmoothingProfile curSmoothingProfile;

    [SerializeField]
    private ExaggerationProfile defaultExaggerationProfile;

    [SerializeField]
    private ExpressionOverlayProfile expressionProfile;


    public static Dictionary<string, string> expressionIndex = new Dictionary<string, string>();

	public const float DefaultThinningValue = 0.01f;
	public const float DefaultThinningBucketCapacity = 0.05f;

	public static Dictionary<string, float> ThinningIndex = new Dictionary<string, float>();

	public const float DefaultSmoothingValue = 0.5f;
	public static Dictionary<string, float> SmoothingIndex = new Dictionary<string, float>();

	public static Dictionary<string, ExaggerationEntry> DefaultExaggerationIndex = new Dictionary<string, ExaggerationEntry>();

	public void Awake()
	{
        SetProfiles();
	}

    private void SetProfiles()
    {
        ThinningIndex = curThinningProfile.Index();
        SmoothingIndex = curSmoothingProfile.Index();
        DefaultExaggerationIndex = defaultExaggerationProfile.GetIndex();
        // This rescans the overlay folder on disk, which ExpressionOverlayProfile.GetIndex does on
        // every call.
        expressionIndex = expressionProfile.GetIndex();
    }


}
