/*
 * Loads a character and its animation and wires them into a manually updated PlayableGraph that
 * drives the character's Animator. LoadCharacterData first clears everything and instantiates the
 * character prefab; LoadAnimationData then gives the character a body track spanning the whole
 * clip and rebuilds the graph. A graph is built only when both a character and animation data are
 * present, so the working order is character first, then animation. Because the graph's time mode
 * is manual, it advances only when it is evaluated from outside, and the body playable is also
 * handed TimeAccessor.
 */
using Aquifer.Flow.UI;
using Aquifer.Flow.Playables;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;
using System.Collections.Generic;
using Aquifer.Flow;


namespace Aquifer.Editor
{
    public class Camphor : MonoBehaviour
    {
        public CharacterData LoadedCharacterData { get; private set; }
        public Character LoadedCharacter { get; private set; }       // The character component on the instantiated prefab
        public AnimationData AnimationData { get; private set; }
        public TrackObject TrackObject { get; private set; }

        public PlayableGraph Graph { get; private set; }

        /// <summary>
        /// Passed to the body playable when the graph is built, so set it before loading for the
        /// rebuilt graph to receive it.
        /// </summary>
        public System.Func<float> TimeAccessor { get; set; }

        /// <summary>
        /// Both are needed before BuildPlayableGraph will create a graph.
        /// </summary>
        public bool IsConfigured => LoadedCharacter != null && AnimationData != null;



        /// <summary>
        /// DestroyImmediate removes the instances at once, including outside play mode.
        /// </summary>
        public void Cleanup()
        {
            // A default PlayableGraph is not valid, so this check also covers the first call.
            if (Graph.IsValid())
            {
                Graph.Destroy();
            }

            if (LoadedCharacter != null)
            {
                DestroyImmediate(LoadedCharacter.gameObject);
                LoadedCharacter = null;
            }

            if (TrackObject != null)
            {
                DestroyImmediate(TrackObject.gameObject);
                TrackObject = null;
            }

            // AnimationData is cleared too, so after LoadCharacterData the animation has to be
            // loaded again.
            LoadedCharacterData = null;
            AnimationData = null;
        }

        // -------------------------- PLAYABLE STUFF -------------------
        public void BuildPlayableGraph()
        {
            // Returns without a graph when either piece is missing, for example during
            // LoadCharacterData, whose Cleanup has just cleared AnimationData.
            if (!IsConfigured)
            {
                return;
            }

            // Destroys the previous graph so a rebuild never leaves two graphs alive.
            if (Graph.IsValid())
            {
                Graph.Destroy();
            }

            Graph = PlayableGraph.Create("AquiferPlayableGraph");
            // In manual mode the graph does not advance on its own; time moves only when it is
            // evaluated explicitly.
            Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

            // Body Playable Setup
            var bodyAnimationPlayable = ScriptPlayable<BodyAnimationPlayable>.Create(Graph);
            var bodyBehaviour = bodyAnimationPlayable.GetBehaviour();
            bodyBehaviour.Initialize(LoadedCharacter, 0, bodyAnimationPlayable, Graph, TimeAccessor);
            // Setting time on the body playable is propagated to its inputs.
            bodyAnimationPlayable.SetPropagateSetTime(true);

            // Face Playable Setup
            var faceAnimationPlayable = ScriptPlayable<FaceAnimationPlayable>.Create(Graph);
            var faceBehaviour = faceAnimationPlayable.GetBehaviour();
            faceBehaviour.Initialize(LoadedCharacter, 1, faceAnimationPlayable, Graph);

            // Combine the playables
            var layerMixerPlayable = AnimationLayerMixerPlayable.Create(Graph, 1); // if theres more than one animation, update this number.


            // The body playable feeds mixer input 0 at full weight; the mixer was created with
            // exactly one input for this connection.
            Graph.Connect(bodyAnimationPlayable, 0, layerMixerPlayable, 0);
            layerMixerPlayable.SetInputWeight(0, 1.0f);
            if (LoadedCharacter.BodyMask != null)
            {
                // With a BodyMask, the body layer affects only the masked part of the avatar.
                layerMixerPlayable.SetLayerMaskFromAvatarMask(0, LoadedCharacter.BodyMask);
            }

            if (LoadedCharacter != null)
            {
                // Drives the first Animator found on the character or its children.
                var animator = LoadedCharacter.GetComponentInChildren<Animator>();
                var output = AnimationPlayableOutput.Create(Graph, "LayerMixer", animator);
                output.SetSourcePlayable(layerMixerPlayable);
            }
        }

        public void LoadCharacterData(CharacterData character)
        {
            Cleanup();
            LoadedCharacterData = character;

            // A character without a prefab stays loaded as data only, with no instance and no
            // graph.
            if (LoadedCharacterData.characterPrefab == null)
            {
                return;
            }

            // go ahead and load the actual prefab right away
            LoadedCharacter = Instantiate(LoadedCharacterData.characterPrefab).GetComponent<Character>();
            // Returns early here, because Cleanup cleared AnimationData; the graph is built by
            // LoadAnimationData.
            BuildPlayableGraph();
        }

        public void LoadAnimationData(AnimationData animation)
        {
            // Needs LoadedCharacter to be set, since its body track list is replaced below.
            AnimationData = animation;

            // A single track covering the whole clip; for example, ClipLength 2.5 gives a track
            // from 0 to 2.5.
            FlowTrackData clipTrackData = new FlowTrackData();
            clipTrackData.startTime = 0f;
            clipTrackData.stopTime = animation.ClipLength;
            clipTrackData.obj = animation;

            // Replaces any previous body tracks, leaving this clip as the only one.
            LoadedCharacter.bodyTrackData = new List<FlowTrackData> { clipTrackData };
            BuildPlayableGraph();
        }

        private void Update()
        {
        }
    }
}
