using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Aquifer.BelvoLio.Studio.UI
{
	/// <summary>
	/// Picker over CameraAspectConfig entries: SetConfig clones Template once per aspect ratio,
	/// ToggleOptions fades the list in or out, and the chosen index is highlighted and reported
	/// through onValueChanged.
	/// </summary>
	public class AspectPickerDisplay : MonoBehaviour
	{
		//
		// ————————————————————————————
		//  Serialized inspector fields
		// ————————————————————————————
		//

		[SerializeField] private CanvasGroup OptionsBacker;	// This is merely the container.
		[SerializeField] public GameObject Template;		// The GameObject whose child should contain an image and a child of the Text that we're going to set.
		[SerializeField] public float FadeDuration;
		[SerializeField] public Color UnselectedColor;		// The color to give to non-selected options
		[SerializeField] public Color SelectedColor;        // The color to give to the selected option

        private bool optionsShowing = false;				// whether or not the options are currently showing
		private Coroutine fadeCoroutine;					// the coroutine processing the fading of the options

        public CameraAspectConfig AspectConfig { get; private set; }
        public int Selected { get; set; }					// Which item has been selected (if any).

        TextMeshProUGUI[] optionTexts;          // list of all Text Fields on all options
        Image[] optionImages;           // list of all Images on all options

		public void ToggleOptions()
		{
			if (optionsShowing)
			{
				HideOptions();
			}
			else
			{
				ShowOptions();
			}
		}

		private void ShowOptions()
		{
			// Stopping the running fade first keeps two coroutines from pushing alpha in opposite
			// directions when toggled mid-fade.
			if(fadeCoroutine != null)
			{
				StopCoroutine(fadeCoroutine);
			}

			// allow OptionsBacker to process input
			OptionsBacker.interactable = true;
			OptionsBacker.blocksRaycasts = true;

			fadeCoroutine = StartCoroutine(FadeOptions(1f));

			optionsShowing = true;
		}

		private void HideOptions()
		{
			if(fadeCoroutine != null)
			{
				StopCoroutine(fadeCoroutine);
			}

			// Input is cut off at once, before the fade-out ends, so the fading options cannot be
			// clicked.
			OptionsBacker.interactable = false;
			OptionsBacker.blocksRaycasts = false;

			fadeCoroutine = StartCoroutine(FadeOptions(0f));

			optionsShowing = false;
		}

		public IEnumerator FadeOptions(float fadeTo)
		{
			// Exact float comparison ends the loop only because the overshoot branch below snaps
			// alpha to fadeTo; a FadeDuration of zero makes the step infinite, which also lands
			// there on the first pass.
			while(OptionsBacker.alpha != fadeTo)
			{
				yield return null;

				// Sign before and after the step tells us whether we crossed the target. For
				// example, fading to 1 from 0.95 with a 0.1 step gives 1.05, so the sign flips and
				// alpha is clamped to 1.
				float lastSign = Mathf.Sign(fadeTo - OptionsBacker.alpha);

				OptionsBacker.alpha += lastSign * Time.deltaTime / FadeDuration;

				float currentSign = Mathf.Sign(fadeTo - OptionsBacker.alpha);

				if (lastSign != currentSign)
				{
					// we overshot, so clamp to target.
					OptionsBacker.alpha = fadeTo;
					break;
				}
			}
		}
		/// <summary>
		/// Sets the colors of all options according to which one is currently selected.
		/// </summary>
		private void SetOptionColors()
		{
			// Indexes line up with AspectRatioData; a Selected outside the range, such as -1,
			// leaves every option unselected.
			for(int iOption = 0; iOption < optionTexts.Length; iOption++)
			{
				if (iOption == Selected)
				{
					optionTexts[iOption].color = SelectedColor;
					optionImages[iOption].color = SelectedColor;
				}
				else
				{
					optionTexts[iOption].color = UnselectedColor;
					optionImages[iOption].color = UnselectedColor;
				}
			}
			
		}

        /// <summary>
        /// Each call instantiates a new set of option objects and never removes earlier ones, so it
        /// is meant to run once per picker.
        /// </summary>
        public void SetConfig (CameraAspectConfig config)
        {
            this.AspectConfig = config;

            optionTexts = new TextMeshProUGUI[AspectConfig.AspectRatioData.Count];
            optionImages = new Image[AspectConfig.AspectRatioData.Count];

            for (int iAspectPair = 0; iAspectPair < AspectConfig.AspectRatioData.Count; iAspectPair++)
            {
                CameraAspectConfig.CameraAspectData data = AspectConfig.AspectRatioData[iAspectPair];

                // Clones share the Template's parent, which SetColorOnLoad relies on when it
                // searches that parent.
                GameObject optionContainer = GameObject.Instantiate(Template, Template.transform.parent);
                TextMeshProUGUI optionText = optionContainer.GetComponentInChildren<TextMeshProUGUI>(true);
                Image optionImage = optionContainer.GetComponentInChildren<Image>(true);
                AspectRatioFitter aspectFitter = optionContainer.GetComponentInChildren<AspectRatioFitter>(true);
                Button button = optionContainer.GetComponentInChildren<Button>(true);
                // Copied to a local so each button's listener captures its own index rather than
                // the loop variable.
                int optionIndex = iAspectPair;

				//Activate the container so that its layout is processed in this frame, so we get valid results from our get position call
				optionContainer.SetActive(true);
				optionText.text = data.Name;
                // Width over height, e.g. a 1920x1080 render texture gives 1.777.
                aspectFitter.aspectRatio = (float)data.RenderTexture.width / data.RenderTexture.height;
                button.onClick.AddListener(() =>
                {
                    SelectionMade(optionIndex);
                });
                
                optionTexts[iAspectPair] = optionText;
                optionImages[iAspectPair] = optionImage;
            }

            SetOptionColors();
        }

		public void SelectionMade(int index)
		{
			Selected = index;
			HideOptions();
			onValueChanged?.Invoke(Selected);

			// update the display
			SetOptionColors();
		}

		/// <summary>
		/// Makes sure the selected item is highlighted when the gamescene loads
		/// </summary>
		public void SetColorOnLoad(string aspectName)
		{
			int index = 0;
			// Counts every active TextMeshProUGUI under the parent in hierarchy order, so the
			// index matches option order only if nothing else under the parent, including an
			// active Template, holds text. If no name matches, Selected keeps its earlier value.
			foreach (TextMeshProUGUI text in Template.transform.parent.GetComponentsInChildren<TextMeshProUGUI>())
			{
				if (text.text.Equals(aspectName))
				{
					Selected = index;
					break;
				}
				index++;
			}

			SetOptionColors();
		} 


        /// <summary>
        /// Event delegates triggered on click.
        /// </summary>

        public class ValueChangedEvent : UnityEvent<int> { }
        public ValueChangedEvent onValueChanged = new ValueChangedEvent();
    }

}
