/*
 * Drives a character's face from timeline track data through a Unity PlayableGraph. Initialize
 * builds a two-layer animation mixer: face clips plus an idle face on layer 0, and additive emote
 * face clips on layer 1. It also builds an audio mixer for voice clips and binds blendshape and
 * head, neck and twist stream handles into FacePropertyStreamHandleJob script playables. Each
 * frame, PrepareFrame reads the time from the accessor, weights emote and face mixer inputs by
 * their clip windows and blend buffers, and calls SetClipTime for every weighted face input.
 * SetClipTime evaluates each face curve through the stop-motion, exaggeration, mask, mood-layer,
 * blink and snappy rules and writes the results back into the job. Face mixer input i, audio mixer
 * input i and GetTrackData()[i] refer to the same clip, and blendshape weight slots are packed in
 * runtimeFaceAnimationData order, so Initialize and SetAnimationJob must filter curves the same
 * way.
 */
namespace Aquifer.Flow.Playables
{
    using System.Collections.Generic;
    using System.Linq;
    using Unity.Collections;
    using UnityEngine;
    using UnityEngine.Audio;
    using UnityEngine.Playables;
    using UnityEngine.Animations;
    using System;

    /// <summary>
    /// Initialize must run before the graph evaluates, because the playables, buffers and index
    /// lists that PrepareFrame and SetClipTime touch are created there.
    /// </summary>
    public class FaceAnimationPlayable : AquiferTrackPlayable
    {
        /// <summary>
        /// Face clip whose voice audio PlayAudio last selected; -1 means none. PrepareFrame calls
        /// PlayAudio only when the face clip under the playhead differs from this.
        /// </summary>
        private int activeClipIndex = -1;
        /// <summary>
        /// Mixer input of the idle face script playable, which is the last input of
        /// animMixerPlayable.
        /// </summary>
        private int idleFaceGraphIndex = -1;
        private Character curCharacter;
        private Animator anim;
        private int animationLayer;
        private AudioSource voAudioSource;
        private PlayableGraph Graph;
        //Exaggeration
        private Dictionary<string, ExaggerationEntry> exaggerationDic;

        //Animation Playables
        private AudioClipPlayable AudioClipPlayable;
        /// <summary>
        /// Input 0 takes animMixerPlayable at full weight; input 1 is additive and takes the emote
        /// face mixer, weighted each frame by the strongest emote blend.
        /// </summary>
        private AnimationLayerMixerPlayable layersPlayable;
        /// <summary>
        /// Inputs 0 up to the face count minus one match GetTrackData indices; the last input is
        /// the idle face; inputs in between are left unconnected.
        /// </summary>
        private AnimationMixerPlayable animMixerPlayable;
        /// <summary>
        /// Inputs are packed: only emotes that have a FaceAnimation are connected, and
        /// faceEmoteIndices maps each emote track index to its input here.
        /// </summary>
        private AnimationMixerPlayable overrideAnimationMixerPlayable;
        /// <summary>
        /// Input i holds the voice audio of face clip i; inputs whose FaceData has no audio clip
        /// stay empty.
        /// </summary>
        public AudioMixerPlayable audioMixerPlayable;
        /// <summary>
        /// When not null, this list replaces the character's face, emote and expression lists, and
        /// the Get*TrackData methods filter it by object type.
        /// </summary>
        private List<FlowTrackData> trackDataOverride;
        //Struct to  hold Animation Data
        private NativeArray<PropertyStreamHandle> blendShapeHandles;
        /// <summary>
        /// Idle-face buffers with one slot per mesh blendshape, in mesh order; created in
        /// Initialize and disposed in OnPlayableDestroy. Per-clip buffers live on each FaceData
        /// instead.
        /// </summary>
        private NativeArray<float> blendShapeWeights;


        //Mood Layers:
        private BlendshapeAssociation layerAnimCurves;
        /// <summary>
        /// layerAnimCurves above is set by CalculateMoodLayerAmount when a mood snippet is active;
        /// this field holds the exaggeration entry of the last profile CalculateExagWeight looked
        /// at.
        /// </summary>
        private float curExagWeight;


        //Emotes
        private List<int> faceEmoteIndices;

        // Accessor
        private Func<float> timeAccessorFunction;

        /// <summary>
        /// When true, PlayAudio returns at once, so a preview plays no voice audio.
        /// </summary>
        private bool previewing;

        //Blend Out SmappyAnimation: 
        private SnappyFace blendOutFace;
        /// <summary>
        /// Snappy state shared by every CalculateSnappyValue call: the face currently being blended
        /// out of and the clip time of the last snap.
        /// </summary>
        private float lastSnapTime;
        /// <summary>
        /// Connects the graph once per playable. The face mixer is sized from GetAllTrackData plus
        /// one idle slot, the emote mixer from the emote count, and the audio mixer from the face
        /// count. Without a timeAccessor, time comes from AquiferTimelineController.Instance.
        /// </summary>
        public void Initialize(Character character, int animLayer, Playable owner, PlayableGraph graph,
                                List<FlowTrackData> trackDataOverride = null, Func<float> timeAccessor = null, bool preview = false)
        {
            timeAccessorFunction = timeAccessor ?? AquiferTimelineController.Instance.GetTime;
            previewing = preview;
            
            this.trackDataOverride = trackDataOverride;
            Graph = graph;
            // Every stream handle below is bound through this Animator; only a warning is logged
            // if none is found.
            anim = character.GetComponentInChildren<Animator>();

            if (anim == null)
            {
                Debug.LogWarning("Animator not found on character " + character.name);
            }

            animationLayer = animLayer;
            curCharacter = character;
            voAudioSource = character.voAudioSource;

            // Layer 0 is the face mixer, layer 1 the emote face overrides; owner gets a single
            // input, the layer mixer.
            int numAnimLayers = 2;
            owner.SetInputCount(1);

            layersPlayable = AnimationLayerMixerPlayable.Create(graph, numAnimLayers);
            graph.Connect(layersPlayable, 0, owner, 0);
            owner.SetInputWeight(0, 1.0f);

            // Example: 3 face, 2 emote and 1 expression items give 7 inputs, with faces at 0 to 2,
            // the idle face at 6 and inputs 3 to 5 unconnected.
            int numFaceClips = GetAllTrackData().Count + 1;
            animMixerPlayable = AnimationMixerPlayable.Create(graph, numFaceClips);
            graph.Connect(animMixerPlayable, 0, layersPlayable, 0);
            layersPlayable.SetInputWeight(0, 1f);

            int numEmoteClips = GetEmoteTrackData().Count;
            overrideAnimationMixerPlayable = AnimationMixerPlayable.Create(graph, numEmoteClips);
            graph.Connect(overrideAnimationMixerPlayable, 0, layersPlayable, 1);
            // Additive and at weight 0 until PrepareFrame finds an emote in range, so emote face
            // clips add on top of the face layer.
            layersPlayable.SetLayerAdditive(1, true);
            layersPlayable.SetInputWeight(1, 0f);

            audioMixerPlayable = AudioMixerPlayable.Create(graph, GetTrackData().Count);

            // Voice audio goes to the character's voAudioSource; evaluation on seek is turned off
            // for this output.
            var audioOutput = AudioPlayableOutput.Create(graph, "Audio", voAudioSource);
            audioOutput.SetEvaluateOnSeek(false);
            audioOutput.SetSourcePlayable(audioMixerPlayable);

            // One job value is reused for every script playable created below; as a struct it is
            // passed by value, so each Create takes its fields as they stand, including handles
            // set on earlier iterations.
            var job = new FacePropertyStreamHandleJob();

            // Null when the renderer has no SkinnedMeshRenderer or mesh; comparisons with a null
            // int? are false, so no blendshapes are bound in that case.
            int? skinnedMeshBlendShapeCount = character.Renderer.GetComponent<SkinnedMeshRenderer>()?.sharedMesh?.blendShapeCount;

            for (int i = 0; i < GetTrackData().Count; i++)
            {
                var faceData = GetTrackData()[i].obj as FaceData;
                if (faceData == null)
                {
                    continue;
                }

                // Audio mixer input i is left empty when the clip has no audio; PlayAudio checks
                // for that with IsNull.
                if (faceData.audioClip != null)
                {
                    var clipPlayable = AudioClipPlayable.Create(graph, faceData.audioClip);
                    graph.Connect(clipPlayable, 0, audioMixerPlayable, i);
                }

                // All voice inputs start silent; PlayAudio turns one of them up.
                audioMixerPlayable.SetInputWeight(i, 0f);

                // A script playable is created only for faces with an animation clip or a face
                // data path; otherwise mixer input i stays empty and SetClipTime returns early for
                // it.
                if (faceData.animClip != null || !string.IsNullOrEmpty(faceData.faceDataPath))
                {
                    // Binds blendshapes only when the face's count is positive and fits within the
                    // mesh's blendshape count.
                    if (faceData.blendShapeCount > 0 && faceData.blendShapeCount <= skinnedMeshBlendShapeCount)
                    {
                        // The buffers are persistent and kept on the FaceData, so a later
                        // Initialize for the same FaceData reuses them instead of allocating
                        // again.
                        if (!faceData.blendShapeHandles.IsCreated)
                        {
                            faceData.blendShapeHandles = new NativeArray<PropertyStreamHandle>(faceData.blendShapeCount, Allocator.Persistent);
                        }

                        if (!faceData.blendShapeWeights.IsCreated)
                        {
                            faceData.blendShapeWeights = new NativeArray<float>(faceData.blendShapeCount, Allocator.Persistent);
                        }
                        // f counts only Face curves on a SkinnedMeshRenderer, packing their
                        // handles; SetAnimationJob fills weights in the same order, so both must
                        // use the same filter. Example: curves [jaw, a Head rotation, smile] bind
                        // jaw to slot 0 and smile to slot 1.
                        int f = 0;
                        for (int j = 0; j < faceData.runtimeFaceAnimationData.Count; j++)
                        {
                            var runtimeFace = faceData.runtimeFaceAnimationData[j];

                            if (runtimeFace.transformType == FaceTransformType.Face && runtimeFace.type == typeof(SkinnedMeshRenderer))
                            {
                                faceData.blendShapeHandles[f++] =
                                    anim.BindStreamProperty(character.Renderer.transform, runtimeFace.type, runtimeFace.propertyName);
                                // The weight array uses the same packed slot as the handle just
                                // bound.
                                faceData.blendShapeWeights[f - 1] = 0f;
                            }
                        }

                        // Rotations start at identity; SetClipTime writes the curve values into
                        // them each frame.
                        job.headRotation = Quaternion.identity;
                        job.neckRotation = Quaternion.identity;
                        job.twistRotation = Quaternion.identity;
                        job.blendShapeHandles = faceData.blendShapeHandles;
                        job.blendShapeWeights = faceData.blendShapeWeights;
                        SetBlendWindows(1f);
                    }

                    // Head, neck and twist handles are bound only when the character has those
                    // transforms.
                    if (character.Head)
                    {
                        job.headTransformHandle = anim.BindStreamTransform(character.Head);
                    }

                    if (character.Neck)
                    {
                        job.neckTransformHandle = anim.BindStreamTransform(character.Neck);
                    }

                    if (character.Twist)
                    {
                        job.twistTransformHandle = anim.BindStreamTransform(character.Twist);
                    }

                    var scriptPlayable = AnimationScriptPlayable.Create(graph, job);

                    // Input i matches the index in GetTrackData, which PrepareFrame, SetClipTime
                    // and DeactivateClip rely on.
                    graph.Connect(scriptPlayable, 0, animMixerPlayable, i);
                }

                // Face inputs start at zero weight; PrepareFrame sets them from the clip windows.
                animMixerPlayable.SetInputWeight(i, 0f);
            }

            // Idle face: one handle per mesh blendshape, so the mesh-order pass in SetClipTime can
            // write any blendshape by its mesh index.
            if (skinnedMeshBlendShapeCount > 0)
            {
                // The idle face takes the last mixer input; if the mesh has no blendshapes this
                // stays -1 and PrepareFrame skips the idle blend.
                idleFaceGraphIndex = animMixerPlayable.GetInputCount() - 1;

                if (!blendShapeHandles.IsCreated)
                {
                    blendShapeHandles = new NativeArray<PropertyStreamHandle>(skinnedMeshBlendShapeCount.Value, Allocator.Persistent);
                }

                if (!blendShapeWeights.IsCreated)
                {
                    blendShapeWeights = new NativeArray<float>(skinnedMeshBlendShapeCount.Value, Allocator.Persistent);
                }

                for (int j = 0; j < skinnedMeshBlendShapeCount.Value; j++)
                {
                    // Slot j binds the mesh's j-th blendshape, so idle weights are indexed in mesh
                    // order, unlike the packed per-clip buffers.
                    blendShapeHandles[j] = anim.BindStreamProperty(character.Renderer.transform,
                                                typeof(SkinnedMeshRenderer),
                                                "blendShape." + character.Renderer.GetComponent<SkinnedMeshRenderer>()?.sharedMesh?.GetBlendShapeName(j));

                    blendShapeWeights[j] = 0;
                }

                job.headRotation = Quaternion.identity;
                job.neckRotation = Quaternion.identity;
                job.twistRotation = Quaternion.identity;
                job.blendShapeHandles = blendShapeHandles;
                job.blendShapeWeights = blendShapeWeights;

                if (character.Head)
                {
                    job.headTransformHandle = anim.BindStreamTransform(character.Head);
                }

                if (character.Neck)
                {
                    job.neckTransformHandle = anim.BindStreamTransform(character.Neck);
                }

                if (character.Twist)
                {
                    job.twistTransformHandle = anim.BindStreamTransform(character.Twist);
                }

                var scriptPlayable = AnimationScriptPlayable.Create(graph, job);
                // Uses the last mixer input, which the + 1 in the mixer size reserved.
                graph.Connect(scriptPlayable, 0, animMixerPlayable, idleFaceGraphIndex);
                animMixerPlayable.SetInputWeight(idleFaceGraphIndex, 0f);
            }

            //Emotes
            List<EmoteData> emotesForOverride = new List<EmoteData>();
            // faceEmoteIndices[i] is the emote mixer input for emote i, or -1 when that emote has
            // no face animation. Example: emotes [A with face, B without, C with] give [0, -1, 1].
            faceEmoteIndices = new List<int>();

            for (int i = 0; i < GetEmoteTrackData().Count; i++)
            {
                int faceOverrideIndex = -1;

                // Check if object is valid EmoteData
                EmoteData emoteData = GetEmoteTrackData()[i].obj as EmoteData;
                // If it is, check if it has animation on face override layer
                if (emoteData != null && emoteData.FaceAnimation != null)
                {
                    faceOverrideIndex = emotesForOverride.Count;
                    emotesForOverride.Add(GetEmoteTrackData()[i].obj as EmoteData);
                }

                faceEmoteIndices.Add(faceOverrideIndex);
            }

            // Connects the face clips to the packed emote mixer inputs in the order recorded
            // above.
            for (int i = 0; i < emotesForOverride.Count; i++)
            {
                AnimationClipPlayable animationClipPlayable = AnimationClipPlayable.Create(graph, emotesForOverride[i].FaceAnimation);
                graph.Connect(animationClipPlayable, 0, overrideAnimationMixerPlayable, i);
            }
        }

        /// <summary>
        /// Runs every frame: weights emotes on the additive layer, then face clips on layer 0,
        /// gives the leftover weight to the idle face, and switches voice audio when the face clip
        /// under the playhead changes. The emote pass comes first so SetClipTime receives the
        /// winning emote.
        /// </summary>
        public override void PrepareFrame(Playable playable, FrameData info)
        {

            // The controller flag is cleared here, so only the first instance whose PrepareFrame
            // runs after it is set resets its index; with activeClipIndex at -1 the audio check at
            // the end re-seeks the clip under the playhead.
            if (AquiferTimelineController.Instance.resetAudioIndex)
            {
                activeClipIndex = -1;
                AquiferTimelineController.Instance.resetAudioIndex = false;
            }

            // Reset on each frame; an emote with OverrideEyeLock clears it further down.
            curCharacter.CanSuppressEyeBlendshapes = true;
            curTime = timeAccessorFunction.Invoke();

            var faceClips = GetTrackData();
            var emoteClips = GetEmoteTrackData();
            
            // With no face clips and no emote clips, only the idle face is driven, at full weight
            // and at timeline time.
            if (faceClips == null || faceClips.Count < 1)
            {
                if (emoteClips == null || emoteClips.Count < 1)
                {
                    if (idleFaceGraphIndex >= 0)
                    {
                        animMixerPlayable.SetInputWeight(idleFaceGraphIndex, 1f);
                        SetClipTime(idleFaceGraphIndex, curTime, scaleBy: 1f, currentEmote: null);
                    }
                    return;
                }
            }

            layersPlayable.SetInputWeight(0, 1f);

            var overrideClipBlendAmount = 0f;
            // Tracks the emote with the highest blend weight; it is passed to SetClipTime to apply
            // masks, the mood override and the blink rules.
            EmoteData emoteWithFace = null;
            
            // Falls back to the character's emote list when GetEmoteTrackData returns null.
            if (emoteClips is null)
                emoteClips = curCharacter.emoteTrackData;
            
            for (int i = 0; i < emoteClips.Count; i++)
            {
                // Stops when the emote list has more entries than faceEmoteIndices, which was
                // filled in Initialize.
                if (faceEmoteIndices.Count - 1 < i)
                    break;
                
                int overrideClipIndex = faceEmoteIndices[i];
                if (overrideClipIndex >= 0)
                {
                    var emoteData = emoteClips[i].obj as EmoteData;
                    if (emoteData == null)
                        continue;

                    var emoteClipStart = emoteClips[i].startTime;
                    var emoteClipEnd = emoteClips[i].stopTime;
                    var emoteClipLength = emoteClipEnd - emoteClipStart;

                    // An emote is weighted from 0.1 s before its start to 0.1 s after its end.
                    // Example: start 2 and curTime 1.95 give weight 1 - 0.05/0.1 = 0.5 with the
                    // clip held at time 0; after the end the clip is held 0.01 s before its track
                    // length.
                    if (curTime > emoteClipStart - .1f && curTime < emoteClipEnd + .1f)
                    {
                        var blendWeight = 1f;
                        var overrideClipTime = curTime - emoteClipStart;
                        if (curTime < emoteClipStart)
                        {
                            blendWeight = 1 - (emoteClipStart - curTime)/.1f;
                            overrideClipTime = 0f;
                        }
                        else if (curTime > emoteClipEnd)
                        {
                            blendWeight = 1 - (curTime - emoteClipEnd)/.1f;
                            overrideClipTime = emoteClipLength - .01f;
                        }

                        // Inputs of this mixer are the AnimationClipPlayables connected at the end
                        // of Initialize.
                        var clip = (AnimationClipPlayable) overrideAnimationMixerPlayable.GetInput(overrideClipIndex);

                        //LOOPING LOGIC

                        //Are there events with LoopStart and LoopEnd
                        if (emoteData.FaceAnimation.events.Count() >= 2 && overrideClipTime > 0)
                        {
                            // The part between the LoopStart and LoopEnd events repeats a whole
                            // number of times to fill the emote's track length, each repeat
                            // stretched so that the section after LoopEnd still ends with the
                            // emote. Not applied while the clip time is 0.
                            AnimationEvent loopStart = emoteData.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopStart");
                            AnimationEvent loopEnd = emoteData.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopEnd");


                            if (loopStart != null && loopEnd != null && loopStart.time != loopEnd.time)
                            {
                                // Example: clip length 3, loopStart 1, loopEnd 2 and an emote
                                // lasting 5.4 s give postLoopEndTime 1, loopPeriod 1, a loop
                                // window from 1 to 4.4, numberOfLoops 3.4 rounded to 3, multiplier
                                // 3/3.4 ≈ 0.882 and a stretched period ≈ 1.133 s.
                                var emoteClipTrackTimeLength = emoteData.FaceAnimation.length;
                                var postLoopEndTime = emoteClipTrackTimeLength - loopEnd.time;
                                var loopPeriod = loopEnd.time - loopStart.time;
                                var timeToUse = 0f;

                                if (overrideClipTime < loopStart.time)
                                {
                                    //Before loop
                                    timeToUse = overrideClipTime;
                                }
                                else if (overrideClipTime >= loopStart.time &&
                                         overrideClipTime <= emoteClipLength - postLoopEndTime)
                                {
                                    //Between it's playing the looping animation.
                                    float numberOfLoops = (emoteClipLength - postLoopEndTime - loopStart.time)/loopPeriod;

                                    float multiplier = Mathf.RoundToInt(numberOfLoops)/numberOfLoops;
                                    float loopPeriodMultiplied = loopPeriod/multiplier;
                                    // Maps track time into the loop; continuing the example,
                                    // overrideClipTime 2 gives (1 % 1.133) × 0.882 + 1 ≈ 1.882.
                                    timeToUse = ((overrideClipTime - loopStart.time)%loopPeriodMultiplied)*multiplier +
                                                loopStart.time;
                                }
                                else
                                {
                                    //After loop
                                    timeToUse = emoteClipTrackTimeLength + (overrideClipTime - emoteClipLength);
                                }
                                
                                // The after-loop branch aligns the clip's tail to the emote's end:
                                // in the example 4.9 maps to 3 + (4.9 - 5.4) = 2.5, and 4.4 maps
                                // to 2, the LoopEnd time. Times past the clip length or under
                                // 0.001 are clamped into 0 to length.
                                if (timeToUse > emoteClipTrackTimeLength || timeToUse < 0.001f)
                                {
                                    timeToUse = Mathf.Clamp(timeToUse, 0f, emoteClipTrackTimeLength);
                                }
                                
                                overrideClipTime = timeToUse;
                            }
                        }

                        //UpdateNormal
                        clip.SetTime(overrideClipTime);
                        overrideAnimationMixerPlayable.SetInputWeight(overrideClipIndex, blendWeight);

                        //The emote with the highest blend weight wins as the emote that we should override the mood with.
                        if (blendWeight > overrideClipBlendAmount )
                        {
                            overrideClipBlendAmount = blendWeight;
                            emoteWithFace = emoteData;
                        }
                    }
                    else
                    {
                        overrideAnimationMixerPlayable.SetInputWeight(overrideClipIndex, 0f);
                    }
                }
            }

            // Lets the emote's eye blendshapes through by turning off eye suppression for this
            // frame.
            if (emoteWithFace != null && emoteWithFace.OverrideEyeLock)
                curCharacter.CanSuppressEyeBlendshapes = false;

            // The additive emote layer takes the strongest emote's weight, or 0 when no emote is
            // in range.
            layersPlayable.SetInputWeight(1, overrideClipBlendAmount);
            //Blendends
            var blendBuffer = blendWindow/2;
            int anyAnimationIndex = -1;
            int blendInIndex = -1;
            int blendOutIndex = -1;
            // For each of the three roles, the last matching clip in list order wins.
            for (var i = 0; i < faceClips.Count; i++)
            {
                var clipData = faceClips[i];
                var clipStart = clipData.startTime;
                var clipEnd = clipData.stopTime;

                if (curTime >= clipStart && curTime < clipEnd)
                {
                    anyAnimationIndex = i;
                }

                if (curTime >= clipStart - blendBuffer && curTime < clipStart)
                {
                    blendInIndex = i;
                }

                if (curTime >= clipEnd && curTime < clipEnd + blendBuffer)
                {
                    blendOutIndex = i;
                }
            }

            // Time into the clip that is active or blending in, used to seek its audio; stays -1
            // when neither applies.
            var animationClipTime = -1f;

            var blendWeightSum = 0f;

            for (var i = 0; i < faceClips.Count; i++)
            {
                var clipData = faceClips[i];
                var overrideTimeWeight = 0f;

                // Blend-in takes precedence over blend-out, which takes precedence over the fully
                // active clip; every other face input gets weight 0 this frame.
                if (i == blendInIndex)
                {
                    overrideTimeWeight = Mathf.InverseLerp(clipData.startTime - blendBuffer, clipData.startTime, curTime);
                    // Negative while blending in, so the audio check at the end waits until the
                    // clip has actually started.
                    animationClipTime = curTime - clipData.startTime;
                }
                else if (i == blendOutIndex)
                {
                    overrideTimeWeight = 1 - Mathf.InverseLerp(clipData.stopTime, clipData.stopTime + blendBuffer, curTime);
                }
                else if(i == anyAnimationIndex)
                {
                    overrideTimeWeight = 1f;
                    animationClipTime = curTime - clipData.startTime;  
                }

                // Adjust weight if blending.
                animMixerPlayable.SetInputWeight(i, overrideTimeWeight);

                //Run update on clip if active.
                if (overrideTimeWeight > 0)
                {
                    // During blend-out this time is larger than stopTime - startTime.
                    var clipTime = curTime - clipData.startTime;
                    SetClipTime(i, clipTime, scaleBy: 1, emoteWithFace);
                }

                blendWeightSum += overrideTimeWeight;
            }

            // The idle face takes whatever weight the face clips leave: 0 with one clip fully
            // active, 0.5 halfway through a lone blend-in. It is evaluated at timeline time.
            var idleClipWeight = 1 - blendWeightSum;
            if (idleFaceGraphIndex >= 0)
            {
                animMixerPlayable.SetInputWeight(idleFaceGraphIndex, idleClipWeight);
                SetClipTime(idleFaceGraphIndex, curTime, scaleBy: 1f, currentEmote: emoteWithFace);
            }


            ///Check for override
            if (activeClipIndex != anyAnimationIndex)
            {
                if ((anyAnimationIndex != -1 && animationClipTime > 0) || anyAnimationIndex == -1)
                {
                    PlayAudio(anyAnimationIndex, animationClipTime);
                }
            }
        }

        /// <summary>
        /// Reads the job data of a face mixer input, fills in blendshape weights and head, neck and
        /// twist rotations for clipTime, and writes it back with SetJobData. GetJobData returns a
        /// copy of the struct; writes through its NativeArrays reach the shared buffers, but the
        /// rotation fields take effect only through SetJobData at the end. Returns without change
        /// when the input is empty.
        /// </summary>
        public void SetClipTime(int clipIndex, float clipTime, float scaleBy, EmoteData currentEmote)
        {
            var mixerInput = animMixerPlayable.GetInput(clipIndex);
            if (mixerInput.IsNull())
            {
                return;
            }

            var scriptPlayable = (AnimationScriptPlayable) mixerInput;
            var job = scriptPlayable.GetJobData<FacePropertyStreamHandleJob>();

            // Uses timeline time, not clipTime, to find the mood snippet; an emote with
            // OverrideMood turns the mood layer off.
            var faceLayeringAmount = CalculateMoodLayerAmount(curTime);
            if (currentEmote != null && currentEmote.OverrideMood)
                faceLayeringAmount = 0;
            

            // An emote with face animation clears all weights first, so slots the clip does not
            // write stay at 0.
            if (currentEmote?.FaceAnimation != null)
            {
                //reset weights to zero
                for (int i = 0; i < job.blendShapeWeights.Length; i++)
                {
                    job.blendShapeWeights[i] = 0;
                }
            }

            List<FlowTrackData> trackData = GetTrackData();
            bool updateBlendShapeFromGraph = false;

            // With OverrideSpeakingMovements, the mesh-order pass below runs after the per-curve
            // pass.
            if (currentEmote != null && currentEmote.OverrideSpeakingMovements)
            {
                updateBlendShapeFromGraph = true;
            }

            // Indices past the face list, such as the idle face input, get only the mesh-order
            // pass.
            if (trackData.Count > clipIndex)
            {
                var faceData = trackData[clipIndex].obj as FaceData;

                if (faceData != null || faceData.animClip != null)
                {
                    // Packed weight slot, advanced by SetAnimationJob in the same order in which
                    // Initialize bound the handles.
                    int index = 0;

                    for (int ri = 0; ri < faceData.runtimeFaceAnimationData.Count; ri++)
                    {
                        var runtimeData = faceData.runtimeFaceAnimationData[ri];

                        //Trim blendshape prefix
                        int blendIndex = runtimeData.propertyName.IndexOf("blendShape.blendShape.", StringComparison.OrdinalIgnoreCase);
                        var blendshapeName = blendIndex != -1
                            ? runtimeData.propertyName[(blendIndex + 22) ..]
                            : runtimeData.propertyName;

                        var value = 0f;
                        //Check to see if blendshape override
                        if (!curCharacter.CurBlendShapeOverrides.Contains(blendshapeName))
                        {
                            // The steps below run in order: curve value times
                            // AllBlendshapeMultiplier, eye shapes zeroed, stop motion replacing
                            // the value, exaggeration, emote mask, mood layer added, blink remap,
                            // snappy; the result is then clamped to 0 to 100.
                            value = faceData.runtimeFaceAnimationData[ri].animationCurve.Evaluate(clipTime) * curCharacter.AllBlendshapeMultiplier;

                            // Names containing "eye" but not "blink" start from 0; later steps
                            // such as stop motion or the mood layer can still give them a value.
                            if (blendshapeName.IndexOf("eye", StringComparison.OrdinalIgnoreCase) != -1 && blendshapeName.IndexOf("blink", StringComparison.OrdinalIgnoreCase) == -1)
                            {
                                value = 0;
                            }

                            //Stop Motion
                            if (curCharacter.StopMotionFaceAnimation)
                            {
                                // Replaces the curve value with the selected stop-motion face's
                                // value.
                                value = CalculateStopMotionValue(faceData, clipTime, blendshapeName);
                            }

                            //Calculate Exag Weight
                            if (curCharacter.ExaggerationProfiles is not null)
                            {
                                value = CalculateExagWeight(value, faceLayeringAmount, blendshapeName, clipTime, faceData);
                            }

                            //Check for Emote
                            if (currentEmote?.Mask != null)
                            {
                                // The first mask entry whose key matches the name, ignoring case,
                                // scales the value.
                                var temp =
                                    currentEmote.Mask.GetIndex()
                                                .Where(x => x.Key.Equals(blendshapeName, StringComparison.OrdinalIgnoreCase));
                                if (temp.Any())
                                {
                                    value *= temp.First().Value;
                                }
                            }

                            //Layer in mood animation curves.
                            //Check for active layer
                            if (layerAnimCurves != null && faceLayeringAmount > 0)
                            {

                                // The mood curve is evaluated at clipTime modulo curve.length and
                                // scaled by the snippet's blend amount.
                                var curve = layerAnimCurves.blendshapeCurves[blendshapeName];

                                if (curve != null)
                                {
                                    var moodLayeringValue = curve.Evaluate(clipTime % curve.length) * faceLayeringAmount;
                                    value += moodLayeringValue;
                                }
                                else
                                {
                                    Debug.Log(blendshapeName + " Not found in anim curve ");
                                }
                            }

                            //Remap for eye Wide for blink or blinks;
                            var blinkCurve = faceData.runtimeFaceAnimationData.Where(x => x.propertyName.IndexOf("blink", StringComparison.OrdinalIgnoreCase) != -1);
                            // When the clip has a blink curve, eye-wide and eye-squint shapes drop
                            // to 0 while blink is above the character's blinkSquintWideThreshold,
                            // and any emote zeroes the blink shapes.
                            if (blinkCurve.Any())
                            {
                                float blinkValue = 0.0f;
                                blinkValue = blinkCurve.First().animationCurve.Evaluate(clipTime);

                                if (blendshapeName.IndexOf("eyewide", StringComparison.OrdinalIgnoreCase) != -1 ||
                                    blendshapeName.IndexOf("eyesquint", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    if (blinkValue > curCharacter.blinkSquintWideThreshold)
                                    {
                                        value = 0f;
                                    }
                                }
                                if (currentEmote != null && blendshapeName.IndexOf("blink", StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    value = 0;
                                }
                            }

                            //Snappy Animation Code value
                            if (curCharacter.SnappyFaceAnimation && curCharacter.snappyProfile is not null)
                            {
                                // More than one second past this clip's stop time, the snappy
                                // state is reset so the next clip starts fresh.
                                if (curTime > trackData[clipIndex].stopTime + 1f)
                                {
                                    blendOutFace = null;
                                    lastSnapTime = 0f;
                                }

                                value = CalculateSnappyValue(value, clipTime, faceData, blendshapeName);
                            }
                        }

                        // Clamped to the 0 to 100 blendshape range before going into the job.
                        if (value > 100) value = 100;

                        if (value < 0) { value = 0; }

                        SetAnimationJob(value, runtimeData, faceData.suppressHeadRotations, scaleBy, ref index, ref job);
                    }
                }
                else
                {
                    updateBlendShapeFromGraph = true;
                }
            }
            else
            {
                updateBlendShapeFromGraph = true;
            }

            if (updateBlendShapeFromGraph)
            {
                // Mesh-order pass: value starts at 0 and the mood-layer curve adds to it; slot j
                // is the mesh's j-th blendshape, bounded by the job's array length. When it
                // follows the per-curve pass, it replaces the slots the two share.
                int? skinnedMeshBlendShapeCount = curCharacter.Renderer.GetComponent<SkinnedMeshRenderer>()?.sharedMesh?.blendShapeCount;

                if (skinnedMeshBlendShapeCount.HasValue)
                {
                    for (int j = 0; j < skinnedMeshBlendShapeCount && j < job.blendShapeWeights.Length; j++)
                    {
                        var value = 0f;
                        // Strips the "blendShape." prefix so the name matches the mood-curve keys.
                        var blendshapeName = curCharacter.Renderer.GetComponent<SkinnedMeshRenderer>()?.sharedMesh
                                                        ?.GetBlendShapeName(j)
                                                        .Replace("blendShape.", String.Empty);

                        if (currentEmote?.Mask != null)
                        {
                            var result = currentEmote.Mask.GetIndex()
                                                     .Where(x => x.Key.Equals(blendshapeName, StringComparison.OrdinalIgnoreCase));
                            if (result.Any())
                            {
                                value *= result.First().Value;
                            }
                        }

                        //Layer in mood animation curves.
                        //Check for active layer
                        if (layerAnimCurves != null && faceLayeringAmount > 0 &&
                            layerAnimCurves.blendshapeCurves.ContainsKey(blendshapeName))
                        {
                            var curve = layerAnimCurves.blendshapeCurves[blendshapeName];
                            if (curve != null)
                            {
                                var moodLayeringValue = curve.Evaluate(clipTime % curve.length) * faceLayeringAmount;
                                value += moodLayeringValue;
                            }
                            else
                            {
                                Debug.Log(blendshapeName + " Not found in anim curve ");
                            }
                        }

                        if (value > 100)
                        {
                            value = 100;
                        }

                        if (value < 0)
                        {
                            value = 0;
                        }

                        job.blendShapeWeights[j] = value * scaleBy;
                    }
                }
            }

            // Scales rotations toward identity: scaleBy 1 keeps them, 0.5 goes halfway, 0 gives
            // identity.
            job.headRotation = Quaternion.Slerp(Quaternion.identity, job.headRotation, scaleBy);
            job.neckRotation = Quaternion.Slerp(Quaternion.identity, job.neckRotation, scaleBy);
            job.twistRotation = Quaternion.Slerp(Quaternion.identity, job.twistRotation, scaleBy);

            scriptPlayable.SetJobData(job);
        }

        /// <summary>
        /// With an override, returns a new list holding only the FaceData items on each call;
        /// otherwise returns the character's own face list. Indices into this list are also face
        /// mixer and audio mixer indices.
        /// </summary>
        public override List<FlowTrackData> GetTrackData()
        {
            if (trackDataOverride is not null)
                return trackDataOverride?.Where(item => item.obj is FaceData).ToList();
            else
            {
                return curCharacter.faceTrackData;
            }
        }

        /// <summary>
        /// Sizes the face mixer in Initialize. Without an override it concatenates the face, emote
        /// and expression lists, so the mixer has more inputs than there are face clips.
        /// </summary>
        public List<FlowTrackData> GetAllTrackData()
        {
            if (trackDataOverride is not null)
                return trackDataOverride;
            
            List<FlowTrackData> newTrackData = new List<FlowTrackData>();
            
            foreach (var item in curCharacter.faceTrackData)
            {
                newTrackData.Add(item);
            }
            
            foreach (var item in curCharacter.emoteTrackData)
            {
                newTrackData.Add(item);
            }
            
            foreach (var item in curCharacter.expressionTrackData)
            {
                newTrackData.Add(item);
            }

            return newTrackData;
        }

        /// <summary>
        /// Emote items, from the override when set; Initialize and PrepareFrame both index
        /// faceEmoteIndices by this list.
        /// </summary>
        public List<FlowTrackData> GetEmoteTrackData()
        {
            if (trackDataOverride is not null)
                return trackDataOverride?.Where(item => item.obj is EmoteData).ToList();
            else
            {
                return curCharacter.emoteTrackData;
            }
        }

        /// <summary>
        /// Expression items, read by CalculateMoodLayerAmount to find the active expression.
        /// </summary>
        public List<FlowTrackData> GetExpressionTrackData()
        {
            if (trackDataOverride is not null)
                return trackDataOverride?.Where(item => item.obj is ExpressionData).ToList();
            else
            {
                return curCharacter.expressionTrackData;
            }
        }

        /// <summary>
        /// Sets the face mixer weight of clipIndex to blendInTime as given.
        /// </summary>
        public override void BlendIn(int clipIndex, float trackObjLen, float blendInTime = 0.0f)
        {
            animMixerPlayable.SetInputWeight(clipIndex, blendInTime);
        }

        public override void BlendOut(int clipIndex, float trackObjLen, float blendOutTime = 0.0f)
        {
            animMixerPlayable.SetInputWeight(clipIndex, blendOutTime);
        }

        /// <summary>
        /// Face and audio mixers share clip indices, so both inputs are muted together.
        /// </summary>
        public override void DeactivateClip(int clipIndex)
        {
            animMixerPlayable.SetInputWeight(clipIndex, 0);
            audioMixerPlayable.SetInputWeight(clipIndex, 0);
        }

        /// <summary>
        /// Mutes every voice input, records clipIndex as active, then unmutes it and seeks its
        /// audio to clipTime so the voice lines up with the face. -1 leaves everything silent.
        /// Previews return before any of this, so activeClipIndex is not changed.
        /// </summary>
        private void PlayAudio(int clipIndex, float clipTime)
        {
            if (previewing) return;
            
            for (var i = 0; i < audioMixerPlayable.GetInputCount(); i++)
            {
                audioMixerPlayable.SetInputWeight(i, 0);
            }

            activeClipIndex = clipIndex;
            if (clipIndex == -1) return;

            audioMixerPlayable.SetInputWeight(clipIndex, 1);
            // An unconnected input casts to a null playable, which is checked before seeking.
            AudioClipPlayable = (AudioClipPlayable) audioMixerPlayable.GetInput(clipIndex);
            if (!AudioClipPlayable.IsNull())
            {
                AudioClipPlayable.SetTime(clipTime);
            }
        }

        /// <summary>
        /// Turns the clip fully on and starts its audio, then applies the FaceData's expression
        /// index and volume to the character, its voice source and the track's audio slider without
        /// firing the slider's change event.
        /// </summary>
        public override void ActivateClip(int clipIndex, float trackObjLen, float clipTime)
        {
            animMixerPlayable.SetInputWeight(clipIndex, 1);
            PlayAudio(clipIndex, clipTime);

            FaceData faceData = GetTrackData()[clipIndex].obj as FaceData;
            if (!faceData) Debug.Log("faceData was null");
            if (!curCharacter) Debug.Log("curCharacter was null");
            curCharacter.SetExpression(faceData.expressionIndex);
            voAudioSource.volume = faceData.audioVolume;
            curCharacter.faceTrack.audioSlider?.SetValueWithoutNotify(faceData.audioVolume);
        }

        /// <summary>
        /// Writes directly to the renderer, outside the graph. Picks the first mesh blendshape, in
        /// mesh order, whose name occurs inside blendshapeName or inside "blendShape." +
        /// blendshapeName, ignoring case. Example: "jawOpen" matches a mesh shape named
        /// "blendShape.jawOpen" through the prefixed form. Logs a warning when nothing matches.
        /// </summary>
        public void SetBlendshapeWeight(SkinnedMeshRenderer skinnedMeshRenderer, string blendshapeName, float weight)
        {
            if (skinnedMeshRenderer == null)
            {
                Debug.Log("Skinned Mesh Renderer is null");
            }

            if (String.IsNullOrEmpty(blendshapeName))
            {
                Debug.Log("Blenshape Name is null");
            }

            Mesh mesh = skinnedMeshRenderer.sharedMesh;

            int blendShapeIndex = -1;

            for (int i = 0; i < mesh.blendShapeCount; i++)
            {

                string blendshapeName2 = "blendShape." + blendshapeName;

                if (blendshapeName.IndexOf(mesh.GetBlendShapeName(i), StringComparison.OrdinalIgnoreCase) != -1 || blendshapeName2.IndexOf(mesh.GetBlendShapeName(i), StringComparison.OrdinalIgnoreCase) != -1)
                {
                    blendShapeIndex = i;
                    break;
                }
            }

            if (blendShapeIndex != -1)
            {
                skinnedMeshRenderer.SetBlendShapeWeight(blendShapeIndex, weight);
                Debug.Log(string.Format("Blendshape '{0}' weight set to {1}.", blendshapeName, weight));
            }
            else
            {
                Debug.LogWarning($"Blendshape '{blendshapeName}' not found.");
            }
        }
        /// <summary>
        /// Snaps mouth shapes to prepared snappy face curves. Eye and brow shapes pass through, and
        /// within 0.1 s of the last snap the value is returned unchanged. While blendOutFace has
        /// blendOut set, the value blends from that face's curve back to the input; otherwise the
        /// first profile face whose thresholds all pass is snapped to.
        /// </summary>
        private float CalculateSnappyValue(float value, float clipTime, FaceData faceData, string blendshapeName)
        {
            //Don't change eye data
            if (blendshapeName.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0 || blendshapeName.IndexOf("brow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return value;
            }

            // A clip time below the last snap means playback went back or a new clip began, so the
            // state resets.
            if (clipTime < lastSnapTime)
            {
                blendOutFace = null;
                lastSnapTime = 0f;
            }

            if (clipTime - lastSnapTime < 0.1f)
            {
                return value;
            }

            var modifiedValue = value;
            // Curves are loaded on first use when the profile has faces; their keys are the
            // character name plus the face file name.
            if (AnimationFileUtility.loadedSnappyFaces.Count <= 0 && curCharacter.snappyProfile.faces.Count > 0)
            {
                AnimationFileUtility.MakeSnappyAnimationCurvesFromTxt(curCharacter);
            }

            //Blend out of face, it will exit at the end if we aren't blending out of a face.
            string blendTempkey = "";
            SnappyFace found = null;
            if (blendOutFace != null)
            {
                if (blendOutFace.blendOut)
                {
                    string key = curCharacter.CharacterName + blendOutFace.faceFile.name;
                    Debug.Log("Blending out of face " + blendOutFace.faceFile.name);

                    if (!AnimationFileUtility.loadedSnappyFaces.ContainsKey(key))
                    {
                        AnimationFileUtility.MakeSnappyAnimationCurvesFromTxt(curCharacter);
                        Debug.Log("Reloaded Snappy Face Dictionary");
                    }

                    var curve = AnimationFileUtility.loadedSnappyFaces[key].blendshapeCurves[blendshapeName];
                    var blendedValue = 0f;
                    // Example: lerpTime 0.5 and clipTime 0.25 give a factor of 0.5, halfway
                    // between the snappy curve and the incoming value.
                    float lerpValue = Mathf.Clamp01(clipTime / blendOutFace.lerpTime);
                    float from = curve.Evaluate(clipTime % curve.length);
                    float to = modifiedValue;

                    blendedValue = Mathf.Lerp(from, to, lerpValue);

                    // blendOutFace is cleared once lerpTime has passed since the last snap; the
                    // blended value is returned either way.
                    if (clipTime > lastSnapTime + blendOutFace.lerpTime)
                    {
                        blendOutFace = null;
                        return blendedValue;
                    }
                    else
                    {
                        return blendedValue;
                    }
                }
            }

            //Check for new face
            foreach (var snappyFace in curCharacter.snappyProfile.faces)
            {
                var shouldUse = true;
                // A face qualifies only if each threshold's target curve exists and is above its
                // threshold at clipTime; a missing curve, or a value at or below the threshold,
                // rejects it. A face with no thresholds qualifies.
                foreach (var threshold in snappyFace.thresholds)
                {
                    var target = faceData.runtimeFaceAnimationData.FirstOrDefault(x => x.propertyName.IndexOf(threshold.targetBlendshapeName, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (target.animationCurve != null)
                    {
                        if (!(target.animationCurve.Evaluate(clipTime) <= threshold.threshold))
                            continue;
                        else
                        {
                            shouldUse = false;
                            break;
                        }
                    }
                    else
                    {
                        shouldUse = false;
                        break;
                    }
                }

                // The first qualifying face in profile order is used and becomes blendOutFace,
                // with lastSnapTime set to this clip time.
                if (shouldUse)
                {
                    Debug.Log("Valid Snappy face found " + snappyFace.faceFile.name);
                    blendTempkey = curCharacter.CharacterName + snappyFace.faceFile.name;
                    found = snappyFace;
                    blendOutFace = snappyFace;
                    lastSnapTime = clipTime;
                    break;
                }
            }

            string key2 = blendTempkey;

            if (!key2.Equals(string.Empty) && found != null)
            {
                //Emergency Load Animations
                if (!AnimationFileUtility.loadedSnappyFaces.ContainsKey(key2))
                {
                    AnimationFileUtility.MakeSnappyAnimationCurvesFromTxt(curCharacter);
                    Debug.Log("Reloaded Snappy Face Dictionary");
                }

                if (AnimationFileUtility.loadedSnappyFaces.ContainsKey(key2))
                {
                    // Mathf.Lerp clamps its factor to 0 to 1, so the value reaches the snappy
                    // curve once clipTime reaches lerpTime.
                    var curve = AnimationFileUtility.loadedSnappyFaces[key2].blendshapeCurves[blendshapeName];
                    //Lerp To Snappy

                    // Store the original value to interpolate from
                    float from = modifiedValue;

                    // Get the target value from the snappy face's curve at the current time
                    float to = curve.Evaluate(clipTime % curve.length);

                    // Interpolate from the original value to the target value based on a given time
                    modifiedValue = Mathf.Lerp(from, to, clipTime / found.lerpTime);

                    //Threshold between blendshape
                    foreach (BlendshapeThreshold blendshapeThreshold in found.thresholds)
                    {
                        // Caps the result at the threshold's max when the name equals its target
                        // exactly, with case counting.
                        if (blendshapeName == blendshapeThreshold.targetBlendshapeName)
                        {
                            if (modifiedValue > blendshapeThreshold.max)
                            {
                                modifiedValue = blendshapeThreshold.max;
                            }
                        }
                    }
                }
                else
                {
                    Debug.Log("Something went wrong, snappy face " + key2 + " Could not be loaded!");
                }
            }

            return modifiedValue;
        }
        /// <summary>
        /// Replaces a blendshape value with one from a stop-motion face. Each profile face whose
        /// target curve is at or above its threshold selects its face file; the last such face in
        /// profile order wins, and when none does the closedMouthFace is used. A missing key logs a
        /// warning and gives 0.
        /// </summary>
        private float CalculateStopMotionValue(FaceData faceData, float clipTime, string blendshapeName)
        {
            var value = 0f;
            string key = "";
            //Check for other blendshape threshold
            foreach (var stopMotionFace in curCharacter.stopMotionProfile.faces)
            {
                var jawCurve = faceData.runtimeFaceAnimationData.Where(x => x.propertyName.IndexOf(stopMotionFace.targetBlendshapeName, StringComparison.OrdinalIgnoreCase) != -1);
                float jawVal = 0;
                if (jawCurve.Any())
                {
                    jawVal = jawCurve.First().animationCurve.Evaluate(clipTime);
                }

                if (jawVal >= stopMotionFace.threshold)
                {

                    key = curCharacter.CharacterName + stopMotionFace.faceFile.name;
                }
            }

            //Use closedface as default
            if (key.Equals(string.Empty))
            {
                key = curCharacter.CharacterName + "closedMouthFace";
            }

            // Stop-motion curves are loaded when the closed-mouth key is absent.
            if (!AnimationFileUtility.loadedStopMotionFaces.ContainsKey(curCharacter.CharacterName + "closedMouthFace"))
            {
                AnimationFileUtility.MakeStopMotionAnimationCurvesFromTxt(curCharacter);
            }
        
            if (AnimationFileUtility.loadedStopMotionFaces.ContainsKey(key))
            {
                var curve = AnimationFileUtility.loadedStopMotionFaces[key].blendshapeCurves[blendshapeName];
                value = curve.Evaluate(clipTime % curve.length);
            }
            else
            {
                Debug.LogWarning("loadedStopMotionFaces does not contain key : " + key);
            }
            //Remap for eye Wide for blink or blinks;
            var blinkCurve = faceData.runtimeFaceAnimationData.Where(x => x.propertyName.IndexOf("blink", StringComparison.OrdinalIgnoreCase) != -1);
            var blinkValue = 0f;
            if (blinkCurve.Any())
            {
                blinkValue = blinkCurve.First().animationCurve.Evaluate(clipTime);
            }

            int blinkIndex = blendshapeName.IndexOf("blink", StringComparison.OrdinalIgnoreCase);
            int eyeWideIndex = blendshapeName.IndexOf("eyewide", StringComparison.OrdinalIgnoreCase);
            int squintIndex= blendshapeName.IndexOf("eyesquint", StringComparison.OrdinalIgnoreCase);

            // Blink snaps shut or open: under 50 gives 0, over 50 gives 100, and exactly 50 keeps
            // the face value. Example: blink 70 sets a blink shape to 100.
            if (blinkIndex != -1)
            {
                if (blinkValue < 50f)
                {
                    value = 0f;
                }
                else if (blinkValue > 50f)
                {
                    value = 100f;
                }
            }
            // Eye-wide and eye-squint shapes are zeroed when blink is above 95.
            if (eyeWideIndex != -1 || squintIndex != -1)
            {
                if (blinkValue > 95f)
                {
                    value = 0f;
                }
            }
            return value;
        }
        /// <summary>
        /// Returns the mood-layer strength, 0 to 1, at the given time and sets layerAnimCurves as a
        /// side effect. It takes the first expression clip containing the time and, within it, the
        /// first layer snippet containing the time whose mood face is loaded. layerAnimCurves stays
        /// set after the snippet ends; callers apply it only when the amount is above 0.
        /// </summary>
        private float CalculateMoodLayerAmount(float clipTime)
        {
            var value = 0f;

            var expressionTrackData = GetExpressionTrackData();
            
            ExpressionData expData = null;
            if (expressionTrackData is not null && expressionTrackData.Count > 0)
            {
                foreach (var item in expressionTrackData)
                {
                    if (clipTime >= item.startTime && clipTime <= item.stopTime)
                    {
                        expData = (item.obj) as ExpressionData;
                        break;
                    }
                }
            }

            if (expData != null && expData.layerSnippets != null)
            {
                var x = expData.layerSnippets;
                foreach (var item in x)
                {
                    var curSnippet = item;
                    var layerStart = curSnippet.startTime;
                    var layerEnd = layerStart + curSnippet.length;
                    if (clipTime >= layerStart && clipTime <= layerEnd)
                    {
                        string key = curCharacter.CharacterName + curSnippet.moodName + curSnippet.faceName;

                        if (AnimationFileUtility.loadedMoodFaces
                                                .ContainsKey(key))
                        {
                            layerAnimCurves = AnimationFileUtility.loadedMoodFaces[key];

                            var lstart = curSnippet.startTime;
                            var lEnd = lstart + curSnippet.length;

                            // Ramp length is 0.1 s unless the snippet sets blendSpeed. Example:
                            // start 2, length 3 and blendSpeed 0.5 give 0.5 at 2.25, 1 at 3 and
                            // 0.5 at 4.75.
                            var tempLayerSpeed = 0.1f;
                            if(curSnippet.blendSpeed != null)
                            {
                                tempLayerSpeed = (float)curSnippet.blendSpeed;
                            }

                            //Blending in/out
                            if (clipTime < lstart)
                            {
                                value = 0f;
                                break;
                            }

                            if (clipTime < lstart + tempLayerSpeed)
                            {
                                value = (clipTime - lstart) / tempLayerSpeed;
                                break;
                            }

                            if (clipTime > lEnd)
                            {
                                value = 0f;
                                break;
                            }

                            if (clipTime > lEnd - tempLayerSpeed)
                            {
                                value = (lEnd - clipTime) / tempLayerSpeed;
                                break;
                            }

                            value = 1f;
                            break;
                        }
                        else
                        {
                            // A missing mood face is logged and the next snippet is tried.
                            Debug.Log(string.Format("Face {0} not found in loaded mood faces", key));
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Applies each exaggeration profile in order to value. A profile with no entry for the
        /// blendshape is skipped. Without a target blendshape the value is multiplied by the entry;
        /// with one, a logistic weight of the target curve decides how much of the entry is added.
        /// </summary>
        private float CalculateExagWeight(float value, float layeringAmount, string blendshapeName, float clipTime,
                                          FaceData faceData)
        {
            float modifiedValue = value;
            foreach (var item in curCharacter.ExaggerationProfiles)
            {
                // exaggerationDic and curExagWeight are overwritten for each profile.
                exaggerationDic = item.GetIndex();
                if (exaggerationDic.ContainsKey(blendshapeName) && exaggerationDic is not null && exaggerationDic.Count > 0)
                {
                    curExagWeight = exaggerationDic[blendshapeName].value;
                }
                else
                {
                    curExagWeight = 0;
                    continue;
                }

                if (!string.IsNullOrEmpty(item.TargetBlendshape))
                {
                    // w = 1 - 1/(1 + e^(CutOffWeight - target)/SigmoidBlendSpeed) is near 1 when
                    // the target is well below the cut-off and near 0 when well above, and (1 - w)
                    // × entry is added. Example: a target equal to the cut-off with speed 1 gives
                    // w = 0.5, adding half the entry.
                    float targetValue = faceData.runtimeFaceAnimationData
                                                .Find(x => x.propertyName.Contains(item.TargetBlendshape)).animationCurve
                                                .Evaluate(clipTime);
                    //Logistic blend
                    float exaggerationWeight = -1 / (1 + Mathf.Exp( -targetValue + item.CutOffWeight ) / item.SigmoidBlendSpeed) + 1;
                    layeringAmount = layeringAmount * exaggerationWeight;
                    modifiedValue += (1 - exaggerationWeight) * curExagWeight;
                }
                else
                {
                    modifiedValue *= curExagWeight;
                }
            }

            return modifiedValue;
        }

        /// <summary>
        /// Routes one evaluated value into the job. Face curves on a SkinnedMeshRenderer fill the
        /// next packed weight slot, scaled by scaleBy, and advance blendCount. Head, neck and twist
        /// curves set one raw quaternion component by property name. With suppressHeadRotations,
        /// that rotation is reset to identity and nothing else is written.
        /// </summary>
        private void SetAnimationJob(float value, RuntimeFaceData runtimeData, bool suppressHeadRotations, float scaleBy,
                                     ref int blendCount, ref FacePropertyStreamHandleJob animationJob)
        {
            switch (runtimeData.transformType)
            {
                case FaceTransformType.Face:

                    if (runtimeData.type == typeof(SkinnedMeshRenderer))
                    {
                        // Nothing is written and blendCount is not advanced when the job has no
                        // weight slots.
                        if (animationJob.blendShapeWeights.Length > 0)
                            animationJob.blendShapeWeights[blendCount++] = value * scaleBy;
                    }

                    break;
                case FaceTransformType.Head:

                    if (suppressHeadRotations)
                    {
                        animationJob.headRotation = Quaternion.identity;
                        return;
                    }

                    // Property names other than the four localRotation components are ignored.
                    switch (runtimeData.propertyName)
                    {
                        case "localRotation.x":
                            animationJob.headRotation.x = value;
                            break;
                        case "localRotation.y":
                            animationJob.headRotation.y = value;
                            break;
                        case "localRotation.z":
                            animationJob.headRotation.z = value;
                            break;
                        case "localRotation.w":
                            animationJob.headRotation.w = value;
                            break;
                    }

                    break;
                case FaceTransformType.Neck:

                    if (suppressHeadRotations)
                    {
                        animationJob.neckRotation = Quaternion.identity;
                        return;
                    }

                    switch (runtimeData.propertyName)
                    {
                        case "localRotation.x":
                            animationJob.neckRotation.x = value;
                            break;
                        case "localRotation.y":
                            animationJob.neckRotation.y = value;
                            break;
                        case "localRotation.z":
                            animationJob.neckRotation.z = value;
                            break;
                        case "localRotation.w":
                            animationJob.neckRotation.w = value;
                            break;
                    }
                    
                    break;
                case FaceTransformType.Twist:

                    if (suppressHeadRotations)
                    {
                        animationJob.twistRotation = Quaternion.identity;
                        return;
                    }

                    switch (runtimeData.propertyName)
                    {
                        case "localRotation.x":
                            animationJob.twistRotation.x = value;
                            break;
                        case "localRotation.y":
                            animationJob.twistRotation.y = value;
                            break;
                        case "localRotation.z":
                            animationJob.twistRotation.z = value;
                            break;
                        case "localRotation.w":
                            animationJob.twistRotation.w = value;
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Disposes the idle-face buffers this instance allocated; the per-clip buffers belong to
        /// the FaceData objects.
        /// </summary>
        public override void OnPlayableDestroy(Playable playable)
        {
            base.OnPlayableDestroy(playable);

            blendShapeHandles.Dispose();
            blendShapeWeights.Dispose();
        }
    }
}
