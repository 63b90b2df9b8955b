/*
 * Drives two camera-dependent effects for a timeline player: the URP depth-of-field override on
 * this object's Volume, and procedural neck and eye aiming for each character.
 * AquiferTimelineController events deliver camera clip data (per-character eye-lock targets, a DOF
 * flag and a focus character index), which is cached in CharacterEyeLock, Dof and focusCharacter.
 * UI handlers write the same settings back into the selected camera clip. Each LateUpdate runs
 * while playing, when the camera has moved, or on the first frame after a reset; it refreshes the
 * focus distance, then aims necks and eyes. Per-character history arrays let rotations blend from
 * the previous frame, and isFirstPlayFrame is set on enable, load and play start so the next
 * update snaps instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aquifer;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using DepthOfField = UnityEngine.Rendering.Universal.DepthOfField;
using Naiwen.TAA;

namespace Aquifer.Flow
{
    /// <summary>
    /// Expects a Volume on the same GameObject whose profile holds both a DepthOfField and a
    /// TemporalAntiAliasing override; Start throws if either is missing.
    /// </summary>
    public class PostProcessingController : Singleton<PostProcessingController>
    {
        /*
         *  Eye Locking Data.
         *  
         */
        //Lists each eye lock which is available, and its associated index.
        public static readonly List<EyeLockLocation> IndexedAvailableEyeLocks = new List<EyeLockLocation>
        {
            EyeLockLocation.None,
            EyeLockLocation.TowardsCamera,
            EyeLockLocation.NarrowLeftCamera,
            EyeLockLocation.NarrowRightCamera,
            EyeLockLocation.NarrowStageLeft,             //Creates a vector pointing towards the stage's normal, towards the viewer's left.
            EyeLockLocation.NarrowStageRight,            //Creates a vector pointing towards the stage's normal, towards the viewer's right.

            //Add your own in between here!
            //Make sure to implement them down in this script as well.
        };

        //Determines if this is the first frame for the change in eyelok values. this is important so the eyes start moving to the new
        //target towards their eye move time, not instantly.
        private bool isFirstPlayFrame = true;

        //Character Eye Lock Variables
        private List<CharacterEyeLockData> CharacterEyeLock = new List<CharacterEyeLockData>();

        /// <summary>
        /// Its position and forward set the focus distances, the camera-relative eye targets and
        /// the balloon visibility test.
        /// </summary>
        public Camera mainCamera;
        /// <summary>
        /// Filled once in Start; every DOF method edits depthOfField, so it must exist before any
        /// event handler calls them.
        /// </summary>
        private Volume volume;
        private VolumeProfile profile;
        private DepthOfField depthOfField;
        private TemporalAntiAliasing temporalAA;

        /// <summary>
        /// Per-character history, each array sized to Characters.Count and indexed by a character's
        /// position in that list. UpdateEyesAndNeck reallocates an array whenever the count
        /// differs, which discards its stored values.
        /// </summary>
        private Quaternion[] LastNeckRotations;
        private Vector3[] LastTargetPositions;
        private int[] LastEyeLockLocation;
        private float[] LastZHeadRotations;
        /// <summary>
        /// Whether the lock was on last frame, and whether a neck/eye blend is still running; a
        /// running blend keeps target moves from restarting it.
        /// </summary>
        private bool[] LastLockStatuses;
        private bool[] LastBlendingStatuses;
        /// <summary>
        /// Time.time when the current blend began and its length in seconds; blend progress is
        /// measured from these.
        /// </summary>
        private float[] eyeLockBlendStarts;
        private float[] eyeLockBlendDurations;

        /// <summary>
        /// Mirrors the DOF state of the current camera clip; LateUpdate and delayUpdateCamera
        /// recompute focus only while it is true.
        /// </summary>
        public bool Dof;

        [Header("UI References")]
        public Toggle DofToggle;
        public Dropdown FocusDropdown;

        /// <summary>
        /// Static, so any code can raise it when a camera clip is selected; the subscriber pushes
        /// that clip's settings into this controller and its UI.
        /// </summary>
        public static UnityAction<CameraData> OnCameraTrackSelected;

        /// <summary>
        /// Character whose head sets the focus distance when there is more than one character; null
        /// selects automatic focus.
        /// </summary>
        private Character focusCharacter;
        private void Start()
        {
            isFirstPlayFrame = true;

            volume = GetComponent<Volume>();
            profile = volume.profile;

            // TryGet fails when the profile has no DepthOfField override; throwing here surfaces a
            // misconfigured Volume instead of a null access later.
            if (!profile.TryGet(out depthOfField))
            {
                throw new NullReferenceException(nameof(depthOfField));
            }

            if (profile.TryGet(out temporalAA)) {
                // TAA is switched on only in Render mode; in other modes the override keeps
                // whatever active state the profile gives it.
                if (AppMgr.CurrentAppMode == AppMgr.AppMode.Render) {
                    temporalAA.active = true;
                }
            } else {
                throw new NullReferenceException(nameof(temporalAA));
            }
        }

        private void OnEnable()
        {
            // Each subscription is removed again in OnDisable and OnDestroy; removing a handler
            // that is not attached is a no-op for C# delegates.
            AquiferTimelineController.OnCameraChange += CameraEffectsUpdate;
            AquiferTimelineController.OnTimelineLoaded += TimelineLoaded;
            AquiferTimelineController.OnCameraUpdate += GraphUpdate;
            AquiferTimelineController.OnPlayStateChange += PlayStateChanged;

            OnCameraTrackSelected += EffectsUIUpdate;

            // The dropdown's value is used directly as an index into Characters.
            FocusDropdown.onValueChanged.AddListener(SetFocusCharacter);

            // Forces the next LateUpdate to run and snap rotations, because the stored history may
            // be stale after the component was off.
            isFirstPlayFrame = true;
        }

        private void OnDisable()
        {
            AquiferTimelineController.OnCameraChange -= CameraEffectsUpdate;
            AquiferTimelineController.OnTimelineLoaded -= TimelineLoaded;
            AquiferTimelineController.OnCameraUpdate -= GraphUpdate;
            AquiferTimelineController.OnPlayStateChange -= PlayStateChanged;

            OnCameraTrackSelected -= EffectsUIUpdate;

            FocusDropdown.onValueChanged.RemoveListener(SetFocusCharacter);

            isFirstPlayFrame = true;
        }

        private void OnDestroy()
        {
            AquiferTimelineController.OnCameraChange -= CameraEffectsUpdate;
            AquiferTimelineController.OnTimelineLoaded -= TimelineLoaded;
            AquiferTimelineController.OnCameraUpdate -= GraphUpdate;
            AquiferTimelineController.OnPlayStateChange -= PlayStateChanged;

            OnCameraTrackSelected -= EffectsUIUpdate;
        }

        private void TimelineLoaded()
        {
            // A newly loaded timeline may hold different characters, so the next update snaps
            // instead of blending from old rotations.
            isFirstPlayFrame = true;
        }

        /// <summary>
        /// LateUpdate runs after Unity applies animation for the frame, so the neck and eye
        /// rotations written here override the animated bones.
        /// </summary>
        private void LateUpdate()
        {
            if (AquiferTimelineController.Instance.Characters.Count < 0)
            {
                return;
            }

            // While paused with a still camera all work is skipped; the first-frame flag still
            // lets one update through after load, enable or play start.
            if (!AquiferTimelineController.Instance.IsPlaying && !mainCamera.transform.hasChanged && !isFirstPlayFrame)
            {
                return;
            }

            if (Dof)
            {
                updateFocusDistance();
            }

            UpdateEyesAndNeck();
        }

        /// <summary>
        /// For each eye-lock entry, finds the character by name and picks a target point and a
        /// blend length from the body-track clips around the playhead. It then slerps the neck from
        /// its last rotation and steps the eyes toward the target, clamped to the character's eye
        /// limits. Results go into the Last* arrays for the next frame.
        /// </summary>
        private void UpdateEyesAndNeck()
        {
            if (CharacterEyeLock == null)
            {
                return;
            }

            bool didRefresh = false;
            // didRefresh marks a snap frame, where blend is forced to 1 so the neck jumps straight
            // to its target. The flag is cleared here, so only this call snaps.
            if(isFirstPlayFrame)
            {
                isFirstPlayFrame = false;
                didRefresh = true;
            }            
            else
            {
                didRefresh = false;
            }


            foreach (CharacterEyeLockData eyeLockData in CharacterEyeLock)
            {
                //Find the character, if not found, skip.
                Character curCharacter = null;
                // Lookup is by CharacterName equality; an entry whose name matches no character is
                // logged and skipped on every frame.
                foreach(Character auditionerCharacter in AquiferTimelineController.Instance.Characters) {
                    if(auditionerCharacter.CharacterName.Equals(eyeLockData.characterName)) {
                        curCharacter = auditionerCharacter;
                        break;
                    }
                }
                if(curCharacter == null) {
                    Debug.Log("Aquifer Timeline Controller does not contain a character called " + eyeLockData.characterName);
                    continue;
                }

                // Arrays are rebuilt when the character count changes, so after adding or removing
                // a character the history starts from default values.
                if (LastNeckRotations == null || LastNeckRotations.Length != AquiferTimelineController.Instance.Characters.Count) {
                    LastNeckRotations = new Quaternion[AquiferTimelineController.Instance.Characters.Count];
                }

                if (LastZHeadRotations == null || LastZHeadRotations.Length != AquiferTimelineController.Instance.Characters.Count) {
                    LastZHeadRotations = new float[AquiferTimelineController.Instance.Characters.Count];
                }

                if (LastNeckRotations == null || LastNeckRotations.Length != AquiferTimelineController.Instance.Characters.Count) {
                    LastNeckRotations = new Quaternion[AquiferTimelineController.Instance.Characters.Count];
                }

                if (LastTargetPositions == null || LastTargetPositions.Length != AquiferTimelineController.Instance.Characters.Count) {
                    LastTargetPositions = new Vector3[AquiferTimelineController.Instance.Characters.Count];
                }

                if (LastLockStatuses == null || LastLockStatuses.Length != AquiferTimelineController.Instance.Characters.Count) {
                    LastLockStatuses = new bool[AquiferTimelineController.Instance.Characters.Count];
                }

                if (LastBlendingStatuses == null || LastBlendingStatuses.Length != AquiferTimelineController.Instance.Characters.Count) {
                    LastBlendingStatuses = new bool[AquiferTimelineController.Instance.Characters.Count];
                    for (int i = 0; i < AquiferTimelineController.Instance.Characters.Count; i++) {
                        LastBlendingStatuses[i] = false;
                    }
                }

                if (eyeLockBlendStarts == null || eyeLockBlendStarts.Length != AquiferTimelineController.Instance.Characters.Count) {
                    eyeLockBlendStarts = new float[AquiferTimelineController.Instance.Characters.Count];
                    for (int i = 0; i < AquiferTimelineController.Instance.Characters.Count; i++) {
                        eyeLockBlendStarts[i] = 0f;
                    }
                }

                if (eyeLockBlendDurations == null || eyeLockBlendDurations.Length != AquiferTimelineController.Instance.Characters.Count) {
                    eyeLockBlendDurations = new float[AquiferTimelineController.Instance.Characters.Count];
                    for (int i = 0; i < AquiferTimelineController.Instance.Characters.Count; i++) {
                        eyeLockBlendDurations[i] = 0f;
                    }
                }

                if (LastEyeLockLocation == null || LastEyeLockLocation.Length != AquiferTimelineController.Instance.Characters.Count) {
                    LastEyeLockLocation = new int[AquiferTimelineController.Instance.Characters.Count];
                }

                bool shouldEyelock = true;

                TrackObject activeClip = null;
                TrackObject nextClip = null;
                TrackObject prevClip = null;

                // Each lookup is wrapped so an empty result leaves the clip null; LINQ First and
                // Last throw InvalidOperationException on an empty sequence.
                try {
                    activeClip = curCharacter.bodyTrack.GetTrackObjectAtPlayHead();
                } catch (Exception) { }

                try {
                    // nextClip is the first body clip between the playhead and the timeline end;
                    // prevClip is the last one between zero and the playhead.
                    nextClip = curCharacter.bodyTrack.GetTrackObjectsAtTimeInterval(AquiferTimelineController.Instance.GetTime(), AquiferTimelineController.Instance.TimelineLength).First();
                } catch (Exception) { }

                try {
                    prevClip = curCharacter.bodyTrack.GetTrackObjectsAtTimeInterval(0, AquiferTimelineController.Instance.GetTime()).Last();
                } catch (Exception) { }

                // Between two clips the blend lasts the gap between them: a previous clip stopping
                // at 3.0 and a next one starting at 3.4 give 0.4 s. With no previous clip it is
                // the time left until the next clip starts. A neighbour marked supressesEyeLock
                // turns the lock off.
                float blendTime = curCharacter.EyeNeckLockBlendDuration;
                if (prevClip != null && nextClip != null) {
                    blendTime = nextClip.Data.startTime - prevClip.Data.stopTime;
                    AnimationData nextAnimData = nextClip.GetDataObj() as AnimationData;
                    if (nextAnimData != null && nextAnimData.supressesEyeLock) {
                        shouldEyelock = false;
                    }

                    AnimationData lastAnimData = prevClip.GetDataObj() as AnimationData;
                    if (lastAnimData != null && lastAnimData.supressesEyeLock) {
                        shouldEyelock = false;
                    }
                } else if (prevClip == null && nextClip != null) {
                    blendTime = nextClip.Data.startTime - AquiferTimelineController.Instance.GetTime();
                    AnimationData nextAnimData = nextClip.GetDataObj() as AnimationData;
                    if (nextAnimData != null && nextAnimData.supressesEyeLock) {
                        shouldEyelock = false;
                    }
                } else if (activeClip != null) {
                    AnimationData activeAnimData = activeClip.GetDataObj() as AnimationData;
                    if (activeAnimData != null && activeAnimData.supressesEyeLock) {
                        shouldEyelock = false;
                    }
                } else if (prevClip != null && nextClip == null) {
                    AnimationData prevAnimData = prevClip.GetDataObj() as AnimationData;
                    if (prevAnimData != null && prevAnimData.supressesEyeLock) {
                        shouldEyelock = false;
                    }
                }

                // The 0.25 s floor keeps short or negative gaps from producing an instant jump;
                // for example, a 0.1 s gap becomes 0.25 s.
                blendTime = Mathf.Max(blendTime, 0.25f);

                // chrIndex ties this character to its slot in every history array.
                int chrIndex = AquiferTimelineController.Instance.Characters.IndexOf(curCharacter);

                // Eye bones are found by these exact child names under the head; if either is
                // missing, the eye step is skipped and the aim point falls back.
                Transform lEye = curCharacter.Head.Find("mixamorig:LeftEye");
                Transform rEye = curCharacter.Head.Find("mixamorig:RightEye");
                Transform neck = curCharacter.Neck;
                Transform head = curCharacter.Head;

                // Aim point priority: the explicit reference transform, then the midpoint between
                // the eyes, then the head position.
                Vector3 aimRefPoint = head.position;
                if (curCharacter.EyeLockReferencePoint != null) {
                    aimRefPoint = curCharacter.EyeLockReferencePoint.position;
                } else if (lEye != null && rEye != null) {
                    aimRefPoint = (lEye.position + rEye.position) * 0.5f;
                }

                // A non-identity offset from this transform replaces the head-based correction
                // applied further down.
                Quaternion offset = Quaternion.identity;
                if(curCharacter.EyeLockNeckRotationOffset != null) {
                    offset = curCharacter.EyeLockNeckRotationOffset.localRotation;
                }

                Vector3 target = GetEyeLockTargetPosition(aimRefPoint, curCharacter);
                Quaternion rotation = Quaternion.LookRotation(target - aimRefPoint);

                bool lockToggled = false;
                bool targetChanged = false;

                // Vector3.zero is the no-target value throughout: both suppression and
                // EyeLockLocation.None produce it, and the branch below then keeps the neck's
                // current rotation. A real target placed exactly at the world origin is handled
                // the same way.
                if (!shouldEyelock) {
                    target = Vector3.zero;
                    rotation = Quaternion.LookRotation(target - aimRefPoint);
                }

                if (shouldEyelock != LastLockStatuses[chrIndex])
                {
                    lockToggled = true;
                }

                const float TARGET_MOVE_DISTANCE = 0.01f;
                // A move of more than 0.01 units counts as a new target only when no blend is
                // running, so a target that drifts every frame does not keep restarting the blend.
                // Such restarts use the character's EyeNeckLockBlendDuration rather than the clip
                // gap.
                if(Vector3.Distance(target, LastTargetPositions[chrIndex]) > TARGET_MOVE_DISTANCE && (!LastBlendingStatuses[chrIndex]))
                {
                    targetChanged = true;
                    blendTime = curCharacter.EyeNeckLockBlendDuration;       //We want to start targetchange blends from the start (eyemovetime), not instantly.
                }

                // A toggle or a new target starts a blend by recording its start time and length.
                if(lockToggled || targetChanged)
                {
                    eyeLockBlendDurations[chrIndex] = blendTime;
                    eyeLockBlendStarts[chrIndex] = Time.time;

                    Debug.Log("Starting eye neck blend; Time : " + Time.time.ToString());
                    LastBlendingStatuses[chrIndex] = true;
                }

                // With no target, the neck blends from its stored rotation back toward the pose
                // the animation gave it this frame.
                if (target == Vector3.zero) {
                    rotation = neck.rotation;
                } else if (offset != Quaternion.identity) {
                    rotation *= offset;
                } else {
                    // Without an offset transform, the look rotation is corrected by the head's
                    // local rotation with x and y negated and z and w kept.
                    Quaternion headAimOffset = Quaternion.identity;
                    if (head != null) {
                        headAimOffset = new Quaternion(-head.localRotation.x, -head.localRotation.y, head.localRotation.z, head.localRotation.w);
                    } 

                    rotation *= headAimOffset;
                }

                // blend is the elapsed fraction: with a duration of 0.5 s and 0.2 s elapsed it is
                // 0.4. Once the duration has passed it stays 1 and the blending flag clears, so a
                // target move can start a new blend.
                float blend = 1;
                var elapsedBlendTime = Time.time - eyeLockBlendStarts[chrIndex];
                if (elapsedBlendTime <= eyeLockBlendDurations[chrIndex]) {
                    blend = elapsedBlendTime / eyeLockBlendDurations[chrIndex];
                } else {
                    LastBlendingStatuses[chrIndex] = false;
                }

                if(didRefresh)
                {
                    blend = 1;
                }
                
                if (neck != null) {
                    if(didRefresh) {
                        neck.rotation = rotation;
                    } else {
                        // The slerp starts from last frame's result rather than the animated pose,
                        // so each frame takes a growing share of the remaining turn; at a blend of
                        // 1 the neck lands exactly on the target.
                        neck.rotation = Quaternion.Slerp(LastNeckRotations[chrIndex], rotation, blend); 
                    }
                }

                // Eyes are driven here only when the character has no look track.
                if (curCharacter.useLookTrack == false) {
                    if (lEye != null && rEye != null) {

                        // Both eyes take the same direction, measured from the aim point rather
                        // than from each eye's own position.
                        Quaternion lEyeRotation = Quaternion.LookRotation(target - aimRefPoint);
                        Quaternion rEyeRotation = Quaternion.LookRotation(target - aimRefPoint);

                        if (blend >= 1) {
                            lEye.rotation = lEyeRotation;
                            rEye.rotation = rEyeRotation;
                        } else {
                            //Eyes are limited per frame to a share of their move time, this should prevent twitching.
                            float leftEyeRotDist = Quaternion.Angle(lEye.rotation, lEyeRotation);
                            // The left eye's remaining angle times deltaTime / EyeMoveTime gives a
                            // step in degrees, and each eye turns by at most that step. For
                            // example, 20 degrees remaining, 0.02 s frames and an EyeMoveTime of
                            // 0.2 give a 2-degree step. An eye whose remaining angle is smaller
                            // than the step, or zero, moves all the way.
                            float maxDistanceFrame = leftEyeRotDist * Time.deltaTime / curCharacter.EyeLockBounds.EyeMoveTime;
                            
                            float leftSlerpAmount = 1;
                            if (leftEyeRotDist >= maxDistanceFrame) {
                                leftSlerpAmount = (leftEyeRotDist == 0) ? 1 : (maxDistanceFrame / leftEyeRotDist);
                            }

                            float rightEyeRotDist = Quaternion.Angle(rEye.rotation, rEyeRotation);

                            
                            float rightSlerpAmount = 1;
                            if (rightEyeRotDist >= maxDistanceFrame) {
                                rightSlerpAmount = (rightEyeRotDist == 0) ? 1 : (maxDistanceFrame / rightEyeRotDist);
                            }

                            Quaternion lEyeStepRotation = Quaternion.Slerp(lEye.rotation, lEyeRotation, leftSlerpAmount);
                            // The step is scaled again by blend, so early in a blend the eyes
                            // cover less than the full step.
                            lEye.rotation = Quaternion.Slerp(lEye.rotation, lEyeStepRotation, blend);

                            Quaternion rEyeStepRotation = Quaternion.Slerp(rEye.rotation, rEyeRotation, rightSlerpAmount);
                            rEye.rotation = Quaternion.Slerp(rEye.rotation, rEyeStepRotation, blend);

                            //Tilt Correction
                            float zRotationForHead = 0;
                            // Head roll is mapped to -180..180, so an euler z of 350 becomes -10.
                            // Its change since the last stored value, times the X and Z
                            // compensation factors, turns the eyes: the X turn has opposite signs
                            // for the two eyes and the Z turn the same sign.
                            if (head != null) {
                                zRotationForHead = (head.rotation.eulerAngles.z > 180) ? head.rotation.eulerAngles.z - 360 : head.rotation.eulerAngles.z;
                            }
                            lEye.Rotate(Vector3.right, (zRotationForHead - LastZHeadRotations[chrIndex]) * curCharacter.EyeLockBounds.EyeRotationXComp);
                            rEye.Rotate(Vector3.right, (LastZHeadRotations[chrIndex] - zRotationForHead) * curCharacter.EyeLockBounds.EyeRotationXComp);
                            lEye.Rotate(Vector3.forward, (zRotationForHead - LastZHeadRotations[chrIndex]) * curCharacter.EyeLockBounds.EyeRotationZComp);
                            rEye.Rotate(Vector3.forward, (zRotationForHead - LastZHeadRotations[chrIndex]) * curCharacter.EyeLockBounds.EyeRotationZComp);
                            // Stored only on frames that take this partial-blend branch, so the
                            // roll change is measured from the last such frame.
                            LastZHeadRotations[chrIndex] = zRotationForHead;
                        }

                        // Limits are passed mirrored for the right eye, with out before in, so
                        // each eye's inward limit lands on its own side. With LockEyesTogether,
                        // the right eye copies the left's clamped local rotation before its own
                        // clamp.
                        lEye.localRotation = ClampRotation(lEye.localRotation, curCharacter.EyeLockBounds.EyeInLimit, curCharacter.EyeLockBounds.EyeOutLimit, curCharacter.EyeLockBounds.EyeUpLimit, curCharacter.EyeLockBounds.EyeDownLimit);
                        if (curCharacter.EyeLockBounds.LockEyesTogether) {
                            rEye.localRotation = lEye.localRotation;
                        }
                        rEye.localRotation = ClampRotation(rEye.localRotation, curCharacter.EyeLockBounds.EyeOutLimit, curCharacter.EyeLockBounds.EyeInLimit, curCharacter.EyeLockBounds.EyeUpLimit, curCharacter.EyeLockBounds.EyeDownLimit);
                    }

                    // Listed eye blend shapes are set to zero on every frame this code runs,
                    // replacing any weights the animation gave them.
                    if (curCharacter.CanSuppressEyeBlendshapes) {
                        SkinnedMeshRenderer skinnedMeshRenderer = curCharacter.Renderer;
                        List<int> eyeIndices = curCharacter.EyeBlendIndices;
                        if (skinnedMeshRenderer != null) {
                            for (int i = 0; i < eyeIndices.Count; i++) {
                                skinnedMeshRenderer.SetBlendShapeWeight(eyeIndices[i], 0);
                            }
                        }
                    }
                }
                // History for the next frame; when unlocked, the stored target is Vector3.zero, so
                // relocking also registers as a target change if no blend is running.
                LastNeckRotations[chrIndex] = neck.rotation;
                LastEyeLockLocation[chrIndex] = (int)eyeLockData.target;
                LastTargetPositions[chrIndex] = target;
                LastLockStatuses[chrIndex] = shouldEyelock;
            }

            isFirstPlayFrame = false;
        }

        /// <summary>
        /// Sets the focus character at once and writes the index into the first selected clip's
        /// CameraData. Focus is recomputed now only when that clip is the one under the playhead on
        /// the first selected track. With nothing selected both are null, compare equal, and focus
        /// is recomputed as well.
        /// </summary>
        public void SetFocusCharacter(int characterIndex)
        {
            focusCharacter = AquiferTimelineController.Instance.Characters[characterIndex];

            TrackObject selectedClip = null;
            if(TimelineTrack.selectedTrackObjects.Count!= 0)
            {
                selectedClip = TimelineTrack.selectedTrackObjects[0];
            }

            TimelineTrack selectedCameraTrack = null;
            if(TimelineTrack.selectedTracks.Count!= 0)
            {
                selectedCameraTrack = TimelineTrack.selectedTracks[0];
            }

            TrackObject headClip = selectedCameraTrack != null ? selectedCameraTrack.GetTrackObjectAtPlayHead() : null;

            if (selectedClip != null)
            {
                CameraData cameraData = selectedClip.GetDataObj() as CameraData;
                cameraData.characterFocusIndex = characterIndex;
            }
            
            if (selectedClip == headClip)
            {
                updateFocusDistance();
            }
        }

        private void FocusCharacterCheck(int characterFocusIndex)
        {
            // -1 means no focus character, which switches updateFocusDistance to automatic
            // framing. SetValueWithoutNotify keeps the dropdown from calling SetFocusCharacter
            // back through its listener.
            if (characterFocusIndex != -1)
            {
                focusCharacter = AquiferTimelineController.Instance.Characters[characterFocusIndex];
                FocusDropdown.SetValueWithoutNotify(characterFocusIndex);
            }
            else 
            {
                focusCharacter = null;
            }
        }

        /// <summary>
        /// Runs when a camera clip is selected: updates the cached eye locks, the DOF flag and the
        /// focus, but leaves the Volume's DOF active state alone.
        /// </summary>
        private void EffectsUIUpdate(CameraData cameraData)
        {
            EyeLockLocationSet(cameraData.CharacterEyeLock);
            DOFToggleSet(cameraData.DepthOfField);
            FocusCharacterCheck(cameraData.characterFocusIndex);
        }

        private void GraphUpdate(CameraData cameraData)
        {
            // The focus refresh is deferred one frame, as in CameraEffectsUpdate.
            StartCoroutine(delayUpdateCamera());
        }

        //CameraEffectsUpdate is called when the camera track updates
        private void CameraEffectsUpdate(CameraData cameraData) {
            // Unlike EffectsUIUpdate, this also turns the Volume's DOF on or off. A null clip
            // skips every setting, but focus is still refreshed a frame later.
            if (cameraData != null)
            {
                DepthOfFieldEnable(cameraData.DepthOfField);
                FocusCharacterCheck(cameraData.characterFocusIndex);
                EyeLockLocationSet(cameraData.CharacterEyeLock);
                DOFToggleSet(cameraData.DepthOfField);
            }
            StartCoroutine(delayUpdateCamera());
        }

        private void PlayStateChanged()
        {
            // Only a switch into playing triggers a snap; pausing keeps the blend state.
            if(AquiferTimelineController.Instance.IsPlaying) {
                isFirstPlayFrame = true;
            }
        }

        IEnumerator delayUpdateCamera()
        {
            // yield return null resumes on the next frame, so focus is measured from the camera's
            // position one frame after the change, and Dof is read at that time.
            yield return null;
            if (Dof)
            {
                updateFocusDistance();
            }
        }

        /// <summary>
        /// Replaces this character's entry in the selected clip's eye-lock list and writes the data
        /// back with SetDataObj. Eyes refresh at once only when that clip is under the playhead, or
        /// when nothing is selected.
        /// </summary>
        public void SetEyeLock(Character character, EyeLockLocation newEyeLockLocation)
        {
            TimelineTrack selectedCameraTrack = null;
            if(TimelineTrack.selectedTracks.Count!= 0)
            {
                selectedCameraTrack = TimelineTrack.selectedTracks[0];
            }
            TrackObject headClip = selectedCameraTrack != null ? selectedCameraTrack.GetTrackObjectAtPlayHead() : null;
           
            TrackObject selectedClip = null;
            if(TimelineTrack.selectedTrackObjects.Count!= 0)
            {
                selectedClip = TimelineTrack.selectedTrackObjects[0];
            }

            if (selectedClip != null) {
                CameraData cameraData = selectedClip.GetDataObj() as CameraData;
                var newEyeLockData = cameraData.CharacterEyeLock;

                foreach(var eyeLock in newEyeLockData) {
                    if(eyeLock.characterName.Equals(character.CharacterName)) {
                        // The break right after Remove is required, because continuing a foreach
                        // over a List after removing from it throws InvalidOperationException.
                        // Only the first matching entry is removed.
                        newEyeLockData.Remove(eyeLock);
                        break;
                    }
                }

                CharacterEyeLockData eyeLockData = new CharacterEyeLockData();
                eyeLockData.characterName = character.CharacterName;
                eyeLockData.target = newEyeLockLocation;
                newEyeLockData.Add(eyeLockData);
                cameraData.CharacterEyeLock = newEyeLockData;
                selectedClip.SetDataObj(cameraData, false);
            }

            // The refresh uses whatever CharacterEyeLock holds; it reflects this edit only if it
            // is the same List object handed over through EyeLockLocationSet.
            if (selectedClip == headClip) {
                UpdateEyesAndNeck();
            }
        }

        public void EyeLockLocationSet(List<CharacterEyeLockData> eyeLockData)
        {
            // Stores the list reference itself, not a copy, so later changes to that list are seen
            // by the next eye update.
            CharacterEyeLock = eyeLockData;
        }

        public void ToggleDOF(bool isOn)
        {
            // Sets Dof and the selected clip's flag. The Volume and focus change only for the clip
            // under the playhead, or when nothing is selected.
            Dof = isOn;
            TrackObject selectedClip = null;
            if(TimelineTrack.selectedTrackObjects.Count!= 0)
            {
                selectedClip = TimelineTrack.selectedTrackObjects[0];
            }

            TimelineTrack selectedCameraTrack = null;
            if(TimelineTrack.selectedTracks.Count!= 0)
            {
                selectedCameraTrack = TimelineTrack.selectedTracks[0];
            }
            TrackObject headClip = selectedCameraTrack != null ? selectedCameraTrack.GetTrackObjectAtPlayHead() : null;

            if (selectedClip != null) {
                CameraData cameraData = selectedClip.GetDataObj() as CameraData;
                cameraData.DepthOfField = isOn;
            }
            
            if (selectedClip == headClip)
            {
                DepthOfFieldEnable(Dof);
                updateFocusDistance();
            }
        }

        private void DOFToggleSet(bool isOn)
        {
            // Acts only on a real change; SetIsOnWithoutNotify updates the toggle without raising
            // its onValueChanged event.
            if (isOn != Dof)
            {
                Dof = isOn;
                DofToggle.SetIsOnWithoutNotify(isOn);
            }
        }

        public void ResetUI()
        {
            // Returns to defaults: DOF off in the flag, the toggle and the Volume, and a None eye
            // lock for every current character, which leaves the necks on their animated pose.
            DOFToggleSet(false);
            List<CharacterEyeLockData> eyeLockDatas = new List<CharacterEyeLockData>();
            foreach(Character c in AquiferTimelineController.Instance.Characters) {
                // A struct local declared without new, so both fields must be assigned before it
                // is added.
                CharacterEyeLockData eyeLockData;
                eyeLockData.characterName = c.CharacterName;
                eyeLockData.target = EyeLockLocation.None;
                eyeLockDatas.Add(eyeLockData);
            }
            EyeLockLocationSet(eyeLockDatas);
            DepthOfFieldEnable(false);
        }

        #region EyeLockCode
        /// <summary>
        /// The stage centre is the mean of the selected character locations. The stage axes are the
        /// sums of their forward and right vectors, normalized to unit length.
        /// </summary>
        void EstimateStageDirectionFromCharacters(out Vector3 position, out Vector3 forward, out Vector3 right)
        {
            position = Vector3.zero;
            forward = Vector3.zero;
            right = Vector3.zero;

            foreach (CharacterLocation locations in AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations)
            {
                position += locations.location.position;
                forward += locations.location.rotation * Vector3.forward;
                right += locations.location.rotation * Vector3.right;

            }
            position = position / AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations.Count;
            forward.Normalize();
            right.Normalize();
        }

        /// <summary>
        /// Resolves this character's eye-lock setting to a world point, using None when the
        /// character has no entry; Vector3.zero means no target.
        /// </summary>
        Vector3 GetEyeLockTargetPosition(Vector3 aimRefPosition, Character curCharacter )
        {
            CharacterEyeLockData curLockData;
            curLockData.characterName = curCharacter.CharacterName;
            curLockData.target = EyeLockLocation.None;
            foreach(var charData in CharacterEyeLock) {
                if(charData.characterName.Equals(curCharacter.CharacterName)) {
                    curLockData.target = charData.target;
                    break;
                }
            }
            switch (curLockData.target)
            {
                case EyeLockLocation.None:
                    return Vector3.zero;

                case EyeLockLocation.TowardsCamera:                              //Returns a vector pointing towards the camera from the head
                    // A point 50000 units behind the camera along its view axis; from the head,
                    // this direction is close to the reverse of the camera's view direction.
                    return mainCamera.transform.position - mainCamera.transform.forward * 50000f;

                case EyeLockLocation.NarrowLeftCamera:                           //Returns a vector pointing towards the camera from the head, but ten degrees left along the up axis.
                    // The vector from the aim point to that far point is turned 10 degrees about
                    // world up (negative yaw here, positive for NarrowRightCamera) and added back
                    // to the aim point.
                    Vector3 curEyeRefPointToCamera = mainCamera.transform.position - mainCamera.transform.forward * 50000f - aimRefPosition;
                    return aimRefPosition + (Quaternion.Euler(0 , -10 , 0) * curEyeRefPointToCamera);

                case EyeLockLocation.NarrowRightCamera:                          //Returns a vector pointing towards the camera from the head, but ten degrees right along the up axis.
                    Vector3 vectorToCamera = mainCamera.transform.position - mainCamera.transform.forward * 50000f - aimRefPosition;
                    return aimRefPosition + ( Quaternion.Euler(0 , 10 , 0) * vectorToCamera);

                case EyeLockLocation.NarrowStageLeft:                           //Vector towards the stage left of the "center stage" point.
                    Transform stageDirectionOverride = AssetLoader.Instance.LoadedFlowData.StageDirectionOverride;
                    Vector3 stagePosition = Vector3.zero;
                    Vector3 stageForward = Vector3.zero;
                    Vector3 stageRight = Vector3.zero;

                    if (stageDirectionOverride == null)
                    {
                        EstimateStageDirectionFromCharacters(out stagePosition, out stageForward, out stageRight);
                    }
                    else
                    {
                        stagePosition = stageDirectionOverride.position;
                        stageForward = stageDirectionOverride.forward;
                        stageRight = stageDirectionOverride.right;
                    }

                    // Stage left is forward minus right, halfway between the stage's forward and
                    // its left. For example, forward (0,0,1) and right (1,0,0) give the stage
                    // position plus (-50000, 0, 50000). Stage right below uses forward plus right.
                    return (stagePosition + ((stageForward - stageRight) * 50000f));
                case EyeLockLocation.NarrowStageRight:                          //Vector towards the stage right of the "enter stage" point
                    Transform stageDirectionOverride2 = AssetLoader.Instance.LoadedFlowData.StageDirectionOverride;
                    Vector3 stagePosition2 = Vector3.zero;
                    Vector3 stageForward2 = Vector3.zero;
                    Vector3 stageRight2 = Vector3.zero;

                    if (stageDirectionOverride2 == null)
                    {
                        EstimateStageDirectionFromCharacters(out stagePosition2, out stageForward2, out stageRight2);
                    }
                    else
                    {
                        stagePosition2 = stageDirectionOverride2.position;
                        stageForward2 = stageDirectionOverride2.forward;
                        stageRight2 = stageDirectionOverride2.right;
                    }

                    return (stagePosition2 + ((stageForward2 + stageRight2) * 50000f));

                case EyeLockLocation.FarLeftCamera:
                case EyeLockLocation.StageCenter:                              //The position that users actually pay the most attention to.

                case EyeLockLocation.FarStageLeft:

                case EyeLockLocation.Character1Head:
                case EyeLockLocation.Character1LeftHand:
                case EyeLockLocation.Character1RightHand:
                case EyeLockLocation.Character2Head:
                case EyeLockLocation.Character2LeftHand:
                case EyeLockLocation.Character2RightHand:
                case EyeLockLocation.Character3Head:
                case EyeLockLocation.Character3LeftHand:
                case EyeLockLocation.Character3RightHand:
                case EyeLockLocation.Character4Head:
                case EyeLockLocation.Character4LeftHand:
                case EyeLockLocation.Character4RightHand:
                default:
                    // Each listed case falls through to default. Any value from 23 to 54 inclusive
                    // is looked up as an EyeLockMarker in the scene, and a missing marker yields
                    // no target; any other value logs a warning and yields no target.
                    if((int)curLockData.target >= 23 && (int)curLockData.target <= 54) {   //Marker in scene provided by the flow controller.
                        EyeLockMarker eyeLockMarker = EyeLockMarker.GetMarker(curLockData.target);
                        if (eyeLockMarker == null)
                        {
                            curLockData.target = EyeLockLocation.None;
                            return Vector3.zero;
                        }
                        return (eyeLockMarker.transform.position);
                    } else {
                        Debug.LogWarningFormat("Eye lock case for {0} not implemented, returning Vector3.zero", curLockData.target);
                        return Vector3.zero;
                    }
            }
        }

        /// <summary>
        /// Clamps pitch and yaw separately. Dividing by w rewrites q with w equal to 1, so for a
        /// single-axis turn each component is tan(angle / 2); 114.59156 (360/π) turns 2·atan back
        /// into degrees and 0.008726646 (π/360) reverses it. Example: x = tan 15° ≈ 0.268 gives
        /// 30°; with down = 20 it clamps to 20 and x becomes tan 10° ≈ 0.176.
        /// </summary>
        Quaternion ClampRotation(Quaternion q, float left,float right,float up,float down,float tiltLeft = -1, float tiltRight = -1)
        {

            q.x /= q.w;
            q.y /= q.w;
            q.z /= q.w;
            q.w = 1.0f;


            float xAngle = 114.59156f * Mathf.Atan(q.x);
            // Pitch is held to -up..down and yaw to -left..right. Roll is clamped only when both
            // tilt limits are 0 or more, which the -1 defaults skip.
            xAngle = Mathf.Clamp(xAngle, -up, down);
            q.x = Mathf.Tan(0.008726646f * xAngle);
            float yAngle = 114.59156f * Mathf.Atan(q.y);
            yAngle = Mathf.Clamp(yAngle, -left, right);
            q.y = Mathf.Tan(0.008726646f * yAngle);
            if(tiltLeft >= 0 && tiltRight >= 0) {
                float zAngle = 114.59156f * Mathf.Atan(q.z);
                zAngle = Mathf.Clamp(zAngle, -tiltLeft, tiltRight);
                q.z = Mathf.Tan(0.008726646f * zAngle);
            }
            return q.normalized;
        }
        #endregion

        #region DOF
        private void DepthOfFieldEnable(bool isOn)
        {
            // Only the override's active flag changes here; the focus values are kept for when it
            // is switched back on.
            depthOfField.active = isOn;
        }

        //Updates the focal length as well as the depth of field based on the distance from the camera to the character in terms of the persepctive scale, it should take into account whichever part of the character is closer to the screen. 
        private void updateFocusDistance()
        {
            float distance = 0f;
            float aperture = 6f;

            if (focusCharacter == null || AquiferTimelineController.Instance.Characters.Count==1) {
                calculateDistanceAndAperture(depthOfField.focalLength.value, ref distance, ref aperture);
            } else if( AquiferTimelineController.Instance.Characters.Count > 1 && focusCharacter != null) {
                distance = Vector3.Distance(mainCamera.transform.position, focusCharacter.Head.position);
            }

            depthOfField.focusDistance.Override(distance);
            depthOfField.focusDistance.value = distance;
            
            // The aperture parameter clamps to its max, so the bound is raised first when the
            // computed value is larger.
            if (depthOfField.aperture.max < aperture)
            {
                depthOfField.aperture.max = aperture;
            }
            depthOfField.aperture.Override(aperture);
            depthOfField.aperture.value = aperture;
        }

        /// <summary>
        /// Sample points for each character are the eight corners of the body renderer's world
        /// bounds, else the head position, else the root position. The nearest and farthest of all
        /// points, across all characters, set the focus range.
        /// </summary>
        private void calculateDistanceAndAperture(float lensFocalLength, ref float distance, ref float aperture) {
            if(AquiferTimelineController.Instance.Characters.Count < 1) { return; }

            float closestCharacterDistance = float.MaxValue;
            float furthestCharacterDistance = float.MinValue;

            for (int i = 0; i < AquiferTimelineController.Instance.Characters.Count; i++) {
                Character curChar = AquiferTimelineController.Instance.Characters[i];

                Transform headTransform = curChar.Head;
                SkinnedMeshRenderer bodySkinnedMeshRenderer = curChar.Renderer;

                List<Vector3> dofPositions = new List<Vector3>();

                if (bodySkinnedMeshRenderer != null) {
                    dofPositions.Add(bodySkinnedMeshRenderer.bounds.center + new Vector3(-bodySkinnedMeshRenderer.bounds.extents.x, -bodySkinnedMeshRenderer.bounds.extents.y, -bodySkinnedMeshRenderer.bounds.extents.z));
                    dofPositions.Add(bodySkinnedMeshRenderer.bounds.center + new Vector3(-bodySkinnedMeshRenderer.bounds.extents.x, -bodySkinnedMeshRenderer.bounds.extents.y,  bodySkinnedMeshRenderer.bounds.extents.z));
                    dofPositions.Add(bodySkinnedMeshRenderer.bounds.center + new Vector3(-bodySkinnedMeshRenderer.bounds.extents.x,  bodySkinnedMeshRenderer.bounds.extents.y, -bodySkinnedMeshRenderer.bounds.extents.z));
                    dofPositions.Add(bodySkinnedMeshRenderer.bounds.center + new Vector3(-bodySkinnedMeshRenderer.bounds.extents.x,  bodySkinnedMeshRenderer.bounds.extents.y, bodySkinnedMeshRenderer.bounds.extents.z));
                    dofPositions.Add(bodySkinnedMeshRenderer.bounds.center + new Vector3(bodySkinnedMeshRenderer.bounds.extents.x, -bodySkinnedMeshRenderer.bounds.extents.y, -bodySkinnedMeshRenderer.bounds.extents.z));
                    dofPositions.Add(bodySkinnedMeshRenderer.bounds.center + new Vector3(bodySkinnedMeshRenderer.bounds.extents.x, -bodySkinnedMeshRenderer.bounds.extents.y,  bodySkinnedMeshRenderer.bounds.extents.z));
                    dofPositions.Add(bodySkinnedMeshRenderer.bounds.center + new Vector3(bodySkinnedMeshRenderer.bounds.extents.x,  bodySkinnedMeshRenderer.bounds.extents.y, -bodySkinnedMeshRenderer.bounds.extents.z));
                    dofPositions.Add(bodySkinnedMeshRenderer.bounds.center + new Vector3(bodySkinnedMeshRenderer.bounds.extents.x,  bodySkinnedMeshRenderer.bounds.extents.y, bodySkinnedMeshRenderer.bounds.extents.z));
                } else if (headTransform != null) {
                    dofPositions.Add(headTransform.position);
                } else {
                    dofPositions.Add(curChar.transform.position);
                }

                float cumulativeBoundsDistance = 0;
                foreach( Vector3 curVector in dofPositions) {
                    float curBoundsDistance = Vector3.Distance(mainCamera.transform.position, curVector);
                    cumulativeBoundsDistance += curBoundsDistance;
                    if(curBoundsDistance < closestCharacterDistance) {
                        closestCharacterDistance = curBoundsDistance;
                    }
                    if(curBoundsDistance > furthestCharacterDistance) {
                        furthestCharacterDistance = curBoundsDistance;
                    }
                }
                cumulativeBoundsDistance /= dofPositions.Count;
                distance += cumulativeBoundsDistance;
            }

            //See if there is a balloon in the scene to focus on.
            if (BalloonTextLoader.Instance)
            {
                Vector3 worldBalloonPosition = BalloonTextLoader.Instance.GetTextPosition();
                Vector3 screenPosition = mainCamera.WorldToScreenPoint(worldBalloonPosition);
                // A balloon counts only if it lies in front of the camera and its screen y is
                // within 50 pixels beyond the top or bottom edge; its horizontal position is not
                // tested.
                if ((Vector3.Dot(worldBalloonPosition - mainCamera.transform.position, mainCamera.transform.forward) > 0) && (screenPosition.y > -50) && (screenPosition.y < (mainCamera.pixelHeight + 50)))
                {
                    float curBoundsDistance = Vector3.Distance(mainCamera.transform.position, worldBalloonPosition);
                    distance += curBoundsDistance;
                    if (curBoundsDistance < closestCharacterDistance)
                    {
                        closestCharacterDistance = curBoundsDistance;
                    }
                    if (curBoundsDistance > furthestCharacterDistance)
                    {
                        furthestCharacterDistance = curBoundsDistance;
                    }
                }
            }
            

            // Focus sits a third of the way from the nearest point to the farthest: a nearest of 2
            // and a farthest of 5 give about 3.0.
            distance = (0.667f * closestCharacterDistance) + (0.333f * furthestCharacterDistance);

            float circleOfConfusion = 0.09261f;
            if (AssetLoader.Instance.LoadedKitRuntimeData != null) {
                circleOfConfusion = AssetLoader.Instance.LoadedKitRuntimeData.dofCircleOfConfusion;
            }

            // apertureOne grows with the gap between the focus and the nearest point, and
            // apertureTwo with the gap to the farthest. The smaller is kept, then floored at 4.
            // With nearest 2, farthest 5, focus 3.0, focal length 50 and the default 0.09261, the
            // terms are about 4.50 and 3.60, so the aperture becomes 4.
            float apertureOne = (1000 * distance - 1000 * closestCharacterDistance) * lensFocalLength * lensFocalLength / (1000 * distance) / (1000 * closestCharacterDistance) / circleOfConfusion;
            float apertureTwo = (1000 * furthestCharacterDistance - 1000 * distance) * lensFocalLength * lensFocalLength / (1000 * furthestCharacterDistance) / (1000 * distance) / circleOfConfusion;


            aperture = Mathf.Min(apertureOne, apertureTwo);
            aperture = Mathf.Max(4f, aperture);

        }

        #endregion
    }

}
