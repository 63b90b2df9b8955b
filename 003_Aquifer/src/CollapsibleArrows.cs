using UnityEngine;

/// <summary>
/// The pair of arrows on a button that opens a menu: one shows while it is closed, the other while
/// it is open.
/// </summary>
public class CollapsibleArrows : MonoBehaviour
{
	public GameObject closedArrow;
	public GameObject openArrow;

	public void SetArrows(bool closed)
	{
		closedArrow.SetActive(closed);
		openArrow.SetActive(!closed);
	}
}
