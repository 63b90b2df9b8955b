using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One section of the dashboard's side menu. DesktopManager wires openMenu: it opens the section's
/// page and, when the page allows collapsing, shows or hides the categories; the arrow is shown
/// only then.
/// </summary>
public class CollapsibleSections : MonoBehaviour
{
	public Button openMenu;
	public Image arrow;
	public GameObject categories;
	public GameObject highlight;
}
