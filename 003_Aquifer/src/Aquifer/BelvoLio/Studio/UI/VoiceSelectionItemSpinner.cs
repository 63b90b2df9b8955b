/*
 * Shows a spinner on one voice dropdown item while a voice change for that item runs. Start waits
 * a frame and finds the item's option index. It shows the spinner if any job is running and this
 * item is the selected one, then subscribes to FaceTrack's start and completion events, which
 * OnDestroy unsubscribes.
 */
using System;
using System.Collections;
using System.Linq;
using Aquifer.Audio;
using Aquifer.Flow;
using TMPro;
using UnityEngine;

namespace Aquifer.BelvoLio.Studio.UI {
	public class VoiceSelectionItemSpinner : MonoBehaviour {
		[SerializeField] private CanvasGroup CanvasGroup;
		[SerializeField] private Animator animator;
		
		private VoiceSelectionDropdown parentDropdownTMP;
		public int MyIndex { get; private set; }

		public IEnumerator Start() {
			yield return null; // wait a frame for the AI options to be added
			
			parentDropdownTMP = GetComponentInParent<VoiceSelectionDropdown>();
			TMP_Text textSibling = transform.parent.GetComponentInChildren<TMP_Text>();
			// Takes the first option whose text appears within the item's label; no match leaves
			// -1.
			MyIndex = parentDropdownTMP.options.FindIndex(option => textSibling.text.Contains(option.text));

			if(Singleton<ResembleAIClient>.Instance.GetCurrentRunningJobs().Count > 0 && parentDropdownTMP.value == MyIndex) { 
				Show();
			}

			FaceTrack.OnStartedVoiceChange += StartedVoiceChange;
			FaceTrack.OnCompletedVoiceChange += CompletedVoiceChange;
		}

		private void StartedVoiceChange(int startedIndex) {
			if(MyIndex == startedIndex) { 
				Show();
			}
		}

		private void CompletedVoiceChange() {
			// Hides regardless of index, since the completion event carries no index.
			Hide();
		}

		public void OnDestroy() {
			FaceTrack.OnStartedVoiceChange -= StartedVoiceChange;
			FaceTrack.OnCompletedVoiceChange -= CompletedVoiceChange;
		}

		public void Show() {
			animator.enabled = true;
			CanvasGroup.alpha = 1f;
		}

		public void Hide() {
			animator.enabled = false;
			CanvasGroup.alpha = 0f;
		}
	}
}
