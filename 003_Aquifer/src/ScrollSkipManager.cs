using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sits on the content of a horizontal row of buttons; the skip buttons scroll the row by one
/// button and show only when the row has more than one.
/// </summary>
public class ScrollSkipManager : MonoBehaviour
{
	public Button skipForward;
	public Button skipBack;

	private ScrollRect scrollRect;

	/// <summary>
	/// Called once the row is filled. Listeners are reset so calling it again doesn't stack them.
	/// </summary>
	public void SetUp()
	{
		scrollRect = GetComponentInParent<ScrollRect>();
		scrollRect.horizontalNormalizedPosition = 0;

		skipForward.onClick.RemoveAllListeners();
		skipBack.onClick.RemoveAllListeners();
		skipForward.onClick.AddListener(() => Skip(1));
		skipBack.onClick.AddListener(() => Skip(-1));

		skipForward.gameObject.SetActive(ActiveButtons() > 1);
		skipBack.gameObject.SetActive(ActiveButtons() > 1);
	}

	private void Skip(int direction)
	{
		int count = ActiveButtons();
		if (count > 1)
		{
			scrollRect.horizontalNormalizedPosition = Mathf.Clamp01(scrollRect.horizontalNormalizedPosition + direction / (float)(count - 1));
		}
	}

	private int ActiveButtons()
	{
		return GetComponentsInChildren<SelectionButtonData>(false).Length;
	}
}
