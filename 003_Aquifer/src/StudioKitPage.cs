/*
 * Builds and filters the kit page's buttons. SetUp clears earlier buttons, then makes one button
 * per studioKitData entry and one per AquiferTemplate held by the DesktopManager singleton. Kit
 * buttons open sceneSelectionPage with the kit's name, and template buttons set up and open
 * previewPage. ViewCategory then shows only the buttons whose isTemplate flag matches
 * templatesClicked and whose category fits, and moves the side-menu highlight. curButtons is the
 * shared list that ClearPage and ViewCategory walk, so ViewCategory has nothing to show until
 * SetUp has run.
 */
using System.Collections.Generic;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Kit page: one button per studio kit, which opens the kit's scenes, and one per template, which
/// opens its preview. The side menu's templates entry shows the templates, the kits entry the kits.
/// </summary>
public class StudioKitPage : Pages
{
	public Transform kitsContainer;
	public StudioSceneSelection sceneSelectionPage;
	public PreviewPage previewPage;
	public List<TemplateData> studioKitData = new List<TemplateData>();
	/// <summary>
	/// Picks the set that ViewCategory shows: true shows template buttons and false shows kit
	/// buttons. This class reads it but never writes it.
	/// </summary>
	public bool templatesClicked;

	/// <summary>
	/// Every button the last SetUp made, so that ClearPage can destroy them and ViewCategory can
	/// filter them.
	/// </summary>
	private List<GameObject> curButtons = new List<GameObject>();

	public override void SetUp()
	{
		// Clearing first keeps a second SetUp from stacking a second set of buttons on the first.
		ClearPage();

		foreach (TemplateData kit in studioKitData)
		{
			GameObject newKit = Instantiate(selectionButtonPrefab, kitsContainer);
			newKit.GetComponent<SelectionButtonData>().SetUp(kit.DisplayName, kit.PreviewImage, kit.DisplayName);
			// Each foreach pass has its own kit variable, so each button's listener opens its own
			// kit rather than the last one.
			newKit.GetComponent<Button>().onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(sceneSelectionPage, kit.DisplayName));
			newKit.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "New Scene";
			curButtons.Add(newKit);
		}

		foreach (AquiferTemplate template in Singleton<DesktopManager>.Instance.AquiferTemplates)
		{
			GameObject newTemplate = Instantiate(selectionButtonPrefab, kitsContainer);
			// Reads storyBlocks[0] unchecked, so each template needs at least one story block or
			// SetUp throws here and the remaining buttons are not made.
			newTemplate.GetComponent<SelectionButtonData>().storyBlock = template.storyBlocks[0];
			newTemplate.GetComponent<SelectionButtonData>().SetUp(template.templateName, template.storyBlocks[0].previewImage, template.storyBlocks[0].flowSaveData.kitName, true);
			newTemplate.GetComponent<Button>().onClick.AddListener(() => previewPage.SetUp(template));
			// Listeners run in the order they were added, so previewPage is set up with this
			// template before the page manager shows it.
			newTemplate.GetComponent<Button>().onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(previewPage, ""));
			newTemplate.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "View";
			curButtons.Add(newTemplate);
		}
	}

	/// <summary>
	/// Shows the templates or the kits, as templatesClicked says; a category narrows them to one
	/// kit.
	/// </summary>
	public override void ViewCategory(string category = "")
	{
		Singleton<DesktopManager>.Instance.returnCategory = category;
		foreach (GameObject button in curButtons)
		{
			SelectionButtonData data = button.GetComponent<SelectionButtonData>();
			// Worked example: templatesClicked is true and category is "" gives every template
			// button shown and every kit button hidden. A category of "X" leaves only the template
			// buttons whose category equals "X".
			button.SetActive(data.isTemplate == templatesClicked && (string.IsNullOrEmpty(category) || data.category.Equals(category)));
		}

		// Both highlights are switched off first, so only the entry chosen below stays lit.
		RemoveHighlights();
		if (templatesClicked)
			Singleton<DesktopManager>.Instance.templatesCategories.highlight.SetActive(true);
		else
			Singleton<DesktopManager>.Instance.studioKitCategories.highlight.SetActive(true);
	}

	public override void RemoveHighlights()
	{
		Singleton<DesktopManager>.Instance.templatesCategories.highlight.SetActive(false);
		Singleton<DesktopManager>.Instance.studioKitCategories.highlight.SetActive(false);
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
