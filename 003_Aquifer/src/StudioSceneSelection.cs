using System;
using System.Collections.Generic;
using Aquifer.Flow;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// New-scene page: one button per preset flow of every kit, filtered to the kit that was chosen;
/// a click opens an empty scene of that flow.
/// </summary>
public class StudioSceneSelection : Pages
{
	/// <summary>
	/// A struct so that DesktopManager can skip duplicates with Contains.
	/// </summary>
	[Serializable]
	public struct StudioSelectionStruct
	{
		public FlowData _flowData;
		/// <summary>
		/// The kit's display name; the page is opened with it as the category.
		/// </summary>
		public string displayName;
		public string studioKitName;
		public StudioKitData.RuntimeData runtimeStudioKitData;
		public bool multipleCharacters;
	}

	public Transform selectionContainer;
	public List<StudioSelectionStruct> selectionItems = new List<StudioSelectionStruct>();

	private List<GameObject> curButtons = new List<GameObject>();

	public override void SetUp()
	{
		ClearPage();

		foreach (StudioSelectionStruct item in selectionItems)
		{
			GameObject currentObj = Instantiate(selectionButtonPrefab, selectionContainer);
			currentObj.GetComponent<SelectionButtonData>().SetUp(item._flowData.DisplayName, item._flowData.PreviewImage, item.displayName);
			currentObj.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "New Scene";
			currentObj.GetComponent<Button>().onClick.AddListener(() =>
			{
				LoadFlow(item);
				Singleton<DesktopManager>.Instance.GotoTimelineInterface();
			});
			curButtons.Add(currentObj);
		}
	}

	/// <summary>
	/// An empty category shows the flows of every kit.
	/// </summary>
	public override void ViewCategory(string category = "")
	{
		foreach (GameObject button in curButtons)
		{
			button.SetActive(string.IsNullOrEmpty(category) || button.GetComponent<SelectionButtonData>().category.Equals(category));
		}
	}

	/// <summary>
	/// An empty save path and id open the flow with no save, as a new scene.
	/// </summary>
	private void LoadFlow(StudioSelectionStruct item)
	{
		Singleton<DesktopManager>.Instance.SetUIStateOnLoad();
		Singleton<AssetLoader>.Instance.LoadedFlowSaveName = item.studioKitName + "_" + item._flowData.name;
		Singleton<AssetLoader>.Instance.LoadedKitname = item.studioKitName;
		Singleton<AssetLoader>.Instance.LoadedKitRuntimeData = item.runtimeStudioKitData;
		Singleton<AssetLoader>.Instance.LoadKitAndFlow(item._flowData.name, item.studioKitName, "", "");
	}

	public override void ClearPage()
	{
		foreach (GameObject button in curButtons)
		{
			Destroy(button);
		}
		curButtons.Clear();
	}
}
