using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI.Extensions;

public class KitSelectionScroll : MonoBehaviour
{
	// Horizontal scroll snap component to derive from:
	[SerializeField]
	private HorizontalScrollSnap scrollSnap;

	// Container having screens as children:
	private Transform contentParent;

    private void Start()
    {
		// Cached in Start, so it is not set until after the scroll snap has run its own Awake.
		contentParent = scrollSnap._screensContainer;
    }
}
