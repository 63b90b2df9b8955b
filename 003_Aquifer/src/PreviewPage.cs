/*
 * Fills a preview page from an AquiferTemplate with its title, its description and one button per
 * story block; each button loads its block and opens the timeline interface. Enabling the object
 * starts the template's full video with a fade-in when a URL is set and URLExists accepts it, and
 * disabling it stops playback and mutes the audio.
 */
using System.Collections;
using System.Collections.Generic;
using Aquifer.Flow;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;
using Button = UnityEngine.UI.Button;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;

public partial class PreviewPage : Pages
{
	public VideoPlayer previewVideo;
	public TextMeshProUGUI title;
	public TextMeshProUGUI description;
	public Button backButton;
	public Transform storyBlockContainer;
	public Pages returnPage { get; set; }

	private List<GameObject> curButtons = new List<GameObject>();
	public Animator fadeIn;

	private AquiferTemplate currentTemplate;
	public AudioSource videoAudioSource;

	private void Awake()
	{
		// Cached from the video player's object so PlayPreviewDelay and OnDisable can unmute and
		// mute it.
		videoAudioSource = previewVideo.gameObject.GetComponent<AudioSource>();
	}

	public void SetUp(AquiferTemplate aquiferTemplate)
	{
		ClearButtons();

		currentTemplate = aquiferTemplate;
		title.text = aquiferTemplate.templateName;
		description.text = aquiferTemplate.description;
		// Old listeners are removed so a repeated SetUp leaves a single back handler, which
		// returns to DesktopManager's previousPage.
		backButton.onClick.RemoveAllListeners();
		backButton.onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(Singleton<DesktopManager>.Instance.previousPage));

		foreach (AquiferTemplate.StoryBlock storyBlock in aquiferTemplate.storyBlocks)
		{
			GameObject currentObj = Instantiate(selectionButtonPrefab, storyBlockContainer);
			currentObj.GetComponent<SelectionButtonData>().SetUp(storyBlock.flowData, storyBlock.previewImage);
			currentObj.GetComponent<SelectionButtonData>().storyBlock = storyBlock;
			currentObj.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "Edit";
			currentObj.GetComponent<Button>().onClick.AddListener(() =>
			{
				currentObj.GetComponent<SelectionButtonData>().LoadStoryBlock();
				Singleton<DesktopManager>.Instance.GotoTimelineInterface();
			});

			curButtons.Add(currentObj);
		}
	}

	public void ClearButtons()
	{
		foreach (GameObject button in curButtons)
		{
			Debug.Log("destroying old buttons");
			Destroy(button);
		}

		curButtons = new List<GameObject>();
	}

	IEnumerator PlayPreviewDelay()
	{
		// Plays from time 0 with the FadeIn state restarted at normalized time 0; without a usable
		// URL, the animator is disabled instead.
		if (!string.IsNullOrEmpty(currentTemplate.fullVideoURL) && URLExists(currentTemplate.fullVideoURL))
		{
			fadeIn.enabled = true;
			fadeIn.Play("FadeIn", -1, 0.0f);
			previewVideo.url = currentTemplate.fullVideoURL;
			previewVideo.time = 0;
			previewVideo.Play();

			videoAudioSource.mute = false;
		}
		else
		{
			fadeIn.enabled = false;
		}
		yield break;
	}

	public void OnEnable()
	{
		StartCoroutine(PlayPreviewDelay());
	}

	public void OnDisable()
	{
		// Releasing the render texture drops its current contents before playback stops.
		previewVideo.targetTexture.Release();
		previewVideo.Stop();
		videoAudioSource.mute = true;
	}
}
