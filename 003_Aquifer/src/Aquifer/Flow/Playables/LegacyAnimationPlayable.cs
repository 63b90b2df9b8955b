/*
 * Drives a character's legacy Animation component for a timeline track. Initialize must run before
 * the graph stops, because it is the only place that finds the component and stores the layer and
 * track data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Aquifer.Flow.Playables {
	public class LegacyAnimationPlayable : AquiferTrackPlayable {

		private UnityEngine.Animation anim;
		private int animationLayer;
		private AnimationData data;
		private AnimationClip curClip;
		private Character curCharacter;

		public override void OnGraphStop (Playable playable) {
			// If a current clip is recorded, only that clip is stopped by name; otherwise every
			// animation on the component is stopped.
			if (curClip != null) anim.Stop (curClip.name); else anim.Stop ();
		}

		public void Initialize (Character character, int animLayer, List<FlowTrackData> animData) {
			anim = character.GetComponentInChildren<UnityEngine.Animation> ();
			animationLayer = animLayer;
			trackData = animData;

			curCharacter = character;
		}

	}
}
