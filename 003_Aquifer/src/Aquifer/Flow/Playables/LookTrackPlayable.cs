/*
 * Plays a character's look clips on a playable graph and cross-fades between them by timeline
 * time. Initialize collects the clip inputs from the track data, or from the character's default
 * look data when the track yields none. It then wires the clip playables into a mixer, which feeds
 * a one-input layer mixer on the owner, and subscribes to timeline scrubbing. Each frame,
 * PrepareFrame weights the current and upcoming inputs and sets the local time of each clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Aquifer.Flow.Playables {

	public class LookTrackPlayable : AquiferTrackPlayable {
		private AnimationLayerMixerPlayable allLayersMixer;
		private AnimationMixerPlayable baseAnimationMixer;

		/// <summary>
		/// Read once per frame by PrepareFrame; when no accessor is passed in, it defaults to the
		/// timeline controller's GetTime.
		/// </summary>
		private Func<float> timeAccessorFunction;
		private List<FlowTrackData> trackDataOverride;

		private Playable[] animationPlayables;
		/// <summary>
		/// Kept in track order. PrepareFrame depends on this order when it picks the current input
		/// and the next input.
		/// </summary>
		private List<LookAnimationInput> lookAnimationInputs;

		private static int allLayerMixerCount = 1;
		private static int lookGraphIndex = 2;

		private Animator animator;
		private Character currentCharacter;

		/// <summary>
		/// An override list passed to Initialize takes precedence over the character's own
		/// lookTrackData.
		/// </summary>
		public override List<FlowTrackData> GetTrackData() {
			if ( trackDataOverride != null ) {
				return trackDataOverride;
			}

			return currentCharacter.lookTrackData;
		}

		public void Initialize (Character character, int animLayer, Playable owner, PlayableGraph graph, Func<float> timeAccessor = null, List<FlowTrackData> trackDataOverride = null) {
			this.timeAccessorFunction = (timeAccessor == null) ? AquiferTimelineController.Instance.GetTime : timeAccessor;

			currentCharacter = character;
			this.trackDataOverride = trackDataOverride;
			// The layer mixer has one input and sits at full weight on owner input 0; the clip
			// mixer is connected later to its input 0.
			allLayersMixer = AnimationLayerMixerPlayable.Create (graph, allLayerMixerCount);
			owner.SetInputCount(1);
			owner.SetDuration(AquiferTimelineController.Instance.TimelineLength);
			graph.Connect (allLayersMixer, 0, owner, 0);
			owner.SetInputWeight (0, 1);
			allLayersMixer.SetInputWeight (0, 1);

			List<FlowTrackData> look_targets = GetTrackData();

			// Create animation inputs
			lookAnimationInputs = new List<LookAnimationInput>();
			if (look_targets != null && look_targets.Count > 0) {
				for(int i = 0; i < look_targets.Count; ++i) {
					// Entries that are not LookTrackData are skipped here, and entries with a null
					// clip are dropped in CollectLookInputs.
					LookTrackData lookData = look_targets[i].obj as LookTrackData;
					if (lookData == null) { continue; }
					
					CollectLookInputs(lookData, look_targets[i].startTime, look_targets[i].stopTime);
				}
			}
			// Add default animation block
			if (lookAnimationInputs.Count == 0 && character.DefaultLookData != null) {
				
				// The fallback spans the whole timeline and is used only when no track entry
				// produced an input.
				CollectLookInputs(character.DefaultLookData, 0, AquiferTimelineController.Instance.TimelineLength);
			}
			
			baseAnimationMixer = AnimationMixerPlayable.Create (graph, lookAnimationInputs.Count);
			graph.Connect (baseAnimationMixer, 0, allLayersMixer, 0);

			// Add extra to account for empty playable
			animationPlayables = new Playable[lookAnimationInputs.Count + 1];
			for(int i = 0; i < lookAnimationInputs.Count; ++i) {
				animationPlayables[i] = AddEyeLookAnimation(graph, i, lookAnimationInputs[i].Clip);
			}
			
			// The event is reached through the type, so the handler stays registered until
			// OnPlayableDestroy removes it.
			AquiferTimelineController.TimelineScrubbed += OnTimelineScrubbed;
		}

		private void CollectLookInputs(LookTrackData lookData, float startTime, float stopTime)
		{
			if (lookData.clip != null) {
				lookAnimationInputs.Add(new LookAnimationInput {
					Clip = lookData.clip,
					StartTime = startTime,
					StopTime = stopTime,
					blendInTime = lookData.blendInTime
				});
			}
		}

		private Playable AddEyeLookAnimation(PlayableGraph graph, int index, AnimationClip clip) {
			if ( clip == null) {
				Debug.LogError("lookData.clip for input " + index + " cannot be null");
				// PrepareFrame's IsValid check skips setting the time on a null playable.
				return Playable.Null;
			}
			AnimationClipPlayable animationPlayable = AnimationClipPlayable.Create (graph, clip);
			animationPlayable.SetOutputCount (1);
			animationPlayable.SetDuration (clip.length);
			graph.Connect (animationPlayable, 0, baseAnimationMixer, index);
			return animationPlayable;
		}

		public override void PrepareFrame (Playable playable, FrameData info) {
			curTime = timeAccessorFunction.Invoke();

			// Example: A starts at 0, and B starts at 5 with blendInTime 1. At time 4.5, A becomes
			// foundIndex and B, inside its 4 to 5 window, becomes foundNextIndex, which ends the
			// scan.
			int foundIndex = -1;
			int foundNextIndex = -1;
			float animationDelta;
			
			for(int i = 0; i < lookAnimationInputs.Count; ++i) {
				LookAnimationInput anim = lookAnimationInputs[i];
				
				// previous playing animation clip found
				if(curTime >= anim.StartTime)
				{
					foundIndex = i;
				}
				// blend to next playing animation
				if(curTime >= anim.StartTime - anim.blendInTime && curTime < anim.StartTime) {
					
					foundNextIndex = i;
					break;
				}
			}
			
			animationDelta = 0.0f;
			// next animation is playing
			if(foundNextIndex != -1)
			{
				LookAnimationInput nextAnim = lookAnimationInputs[foundNextIndex];
				// In that example, InverseLerp(4, 5, 4.5) gives 0.5, so A and B each get weight
				// 0.5. Outside any blend window, the latest started input gets weight 1.
				animationDelta = Mathf.InverseLerp(nextAnim.StartTime - nextAnim.blendInTime, nextAnim.StartTime, curTime);
			}
			
			for(int i = 0; i < lookAnimationInputs.Count; ++i) {
				
				float animationWeight = 0.0f;
				if (i == foundNextIndex) {
					
					animationWeight = animationDelta;
				}
				else if (i == foundIndex)
				{
					animationWeight = (foundNextIndex != -1) ? (1.0f - animationDelta ) : 1.0f;
				}
				else
				{
					animationWeight = 0.0f;
				}
				
				baseAnimationMixer.SetInputWeight (i, animationWeight);
				
				LookAnimationInput anim = lookAnimationInputs[i];
				
				if(curTime >= anim.StartTime - anim.blendInTime)
				{
					float time = anim.Clip.length;
					// While blending in, the upcoming clip is held at time 0. A clip that has
					// passed its length holds its last frame.
					float timeStep = Mathf.Clamp(curTime - anim.StartTime, 0.0f, time);
					if(animationPlayables[i].IsValid())
					{
						animationPlayables[i].SetTime(timeStep);
					}
				}
			}
		}
		
		public override void OnPlayableDestroy (Playable playable) {
			AquiferTimelineController.TimelineScrubbed -= OnTimelineScrubbed;
		}

		private void OnTimelineScrubbed () {
		}
		
		private class LookAnimationInput
		{
			public float blendInTime;
			public float StartTime;
			public float StopTime;
			public AnimationClip Clip;
		}
	}

}
