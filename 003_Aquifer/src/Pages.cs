/*
 * Base page whose virtual hooks do nothing until subclasses override them. OpenPage activates the
 * object and then calls ViewCategory; ClosePage deactivates it and then calls RemoveHighlights.
 * The prefab and mode flags are inherited by every subclass.
 */
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
public class Pages : MonoBehaviour
{
	public GameObject selectionButtonPrefab { get; set; }
	public bool collapseEnabled;
	public bool multiSeleteMode;

	public bool useDropdownAsAll = true;

	public virtual void SetUp()
	{

	}
	public virtual void RemoveHighlights()
	{

	}
	public virtual void ViewCategory(string category = "")
	{

	}
	public virtual void OpenPage(string category = "")
	{
		gameObject.SetActive(true);
		ViewCategory(category);
	}
	public virtual void ClosePage()
	{
		gameObject.SetActive(false);
		RemoveHighlights();
	}

	public virtual void ClearPage()
	{

	}

}
