/*
 * Drives a character's face rig from shared tracking data while the preview is on: each frame it
 * copies the blend-shape dictionary onto the target mesh and turns the head, neck and twist bones
 * from the shared face pose. The head rotation is measured against the AR camera through a hidden
 * three-transform chain built in Awake. SetTargetCharacter must run before the preview is shown,
 * since Update uses the cached renderer. Changing the target or toggling the preview first returns
 * the rig to rest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.AnimationCapture
{
    public class FaceRigController : Singleton<FaceRigController>
    {

        protected readonly Quaternion startPos = Quaternion.Euler(0,0,0);
        /// <summary>
        /// Fraction of the head rotation the neck follows, e.g. a 50° head yaw gives roughly 20° at
        /// the neck.
        /// </summary>
        private const float neckFollowAmount = 0.4f;

        private Transform localizedHeadParent;
        private Transform localizedHeadRot;

        [SerializeField] private Transform ARCamera;
        
        private bool enableRotation = true;

        private Character curCharacterTarget;
        private SkinnedMeshRenderer targetSkinnedMeshRenderer;
        private string targetPrefix;
        private Transform targetHeadTransform;
        private Transform targetNeckTransform;
        private Transform targetTwistTransform;

        [SerializeField] private BlendShapeDictionaryVariable currentBlendShapes;
        [SerializeField] private PoseVariable curFacePose;
        [SerializeField] private BoolVariable useMirroring;
        
        /// <summary>
        /// Gates all per-frame rig updates in Update.
        /// </summary>
        private bool showPreview = false;

        public override void Awake()
        {
            base.Awake();
            SetUpRigController();
        }

        void Update () { 
            if (showPreview) {
                SetBlendShapes();
                SetRotation();
            }
        }
        
        private void OnDisable()
        {
            // Disabling stops the preview and leaves the character at its rest pose.
            ShowPreview(false);
        }
        
        /// <summary>
        /// Builds the chain parent → offset → rot, hidden and not saved with the scene. The offset
        /// is never moved, so rot's local rotation is relative to the parent's facing.
        /// </summary>
        private void SetUpRigController()
        {
            // LocalizedHead
            var head = new GameObject("loc_head_parent"){ hideFlags = HideFlags.HideAndDontSave };

            localizedHeadParent = head.transform;
            localizedHeadParent.SetParent(this.transform);

            var headOffset = new GameObject("loc_head_offset"){ hideFlags = HideFlags.HideAndDontSave };
            headOffset.transform.SetParent(localizedHeadParent);
            
            var headRot = new GameObject("loc_head_rot"){ hideFlags = HideFlags.HideAndDontSave };
            localizedHeadRot = headRot.transform;
            localizedHeadRot.SetParent(headOffset.transform);
        }

        public Quaternion GetLocalHeadRotation(Pose pose)
        {
            // The parent sits at the face and faces the camera. Setting rot's world rotation to
            // the face's and reading it back locally gives the face rotation relative to the
            // camera direction.
            localizedHeadParent.position = pose.position;
            localizedHeadParent.LookAt(ARCamera.position);
            localizedHeadRot.rotation = pose.rotation;
            var rawLocalRotation = localizedHeadRot.localRotation;
            // A missing mirroring asset is treated as mirroring on.
            if (useMirroring != null && !useMirroring.RuntimeValue)
                return rawLocalRotation;
            
            // Unless the mirroring setting is off, the rotation is mirrored for the character by
            // negating the y and z parts, so turning or tilting the head one way turns the puppet
            // the opposite way, as in a mirror view.
            return new Quaternion(
                rawLocalRotation.x, 
                -rawLocalRotation.y, 
                -rawLocalRotation.z, 
                rawLocalRotation.w);
        }

        public Quaternion GetLocalNeckRotation(Quaternion headRot)
        {
            // Interpolates from the identity rest rotation toward the head by neckFollowAmount.
            return Quaternion.Slerp(startPos, headRot, neckFollowAmount);
        }

        public Quaternion GetLocalTwistRotation(Quaternion headRot)
        {
            // Keeps only the yaw: a head at Euler (10, 30, 5) gives a twist of (0, 30, 0).
            return Quaternion.Euler(0, headRot.eulerAngles.y, 0);
        }

        public void SetTargetCharacter(Character character)
        {
            // The previous character is reset first so it isn't left frozen in its last tracked
            // pose.
            if (curCharacterTarget != null)
            {
                ResetRotation();
                ResetBlendShapes();
            }
            
            curCharacterTarget = character;

            targetSkinnedMeshRenderer = curCharacterTarget.Renderer;
            targetPrefix = ModelUtils.GetBlendShapePrefix(targetSkinnedMeshRenderer);
            targetHeadTransform = curCharacterTarget.Head;
            targetNeckTransform = curCharacterTarget.Neck;
            targetTwistTransform = curCharacterTarget.Twist;

            // Uses the first exaggeration profile when one exists and isn't null; otherwise it
            // clears the profile.
            currentBlendShapes.RunTimeExaggerationProfile = curCharacterTarget.ExaggerationProfiles.Count > 0 && 
                                                            curCharacterTarget.ExaggerationProfiles[0] != null
                ? curCharacterTarget.ExaggerationProfiles[0] : null;
        }

        public void ShowPreview(bool value)
        {
            showPreview = value;
            // Resetting on both on and off means a preview always starts and ends from rest.
            ResetRotation();
            ResetBlendShapes();
        }

        private void SetBlendShapes()
        {
            if (currentBlendShapes.Value != null)
            {
                foreach (KeyValuePair<string, float> kvp in currentBlendShapes.Value)
                {
                    // Tracked names get the character's prefix. GetBlendShapeIndex returns -1 for
                    // a name the mesh lacks, which is skipped. Weights scale from 0–1 to Unity's
                    // 0–100 range, so 0.5 becomes 50.
                    var blendShapeIdx = targetSkinnedMeshRenderer.sharedMesh.GetBlendShapeIndex(targetPrefix + kvp.Key);
                    if (blendShapeIdx >= 0)
                    {
                        targetSkinnedMeshRenderer.SetBlendShapeWeight(blendShapeIdx, kvp.Value * 100);
                    }
                }
            }	
        }
        
        private void SetRotation()
        {
            if (enableRotation)
            {
                var headRot = GetLocalHeadRotation(curFacePose.RuntimeValue);
                
                // Unity's object bool check skips bones the character doesn't assign or that have
                // been destroyed.
                if (targetHeadTransform) targetHeadTransform.localRotation = headRot;
                if (targetNeckTransform) targetNeckTransform.localRotation = GetLocalNeckRotation(headRot);
                if (targetTwistTransform) targetTwistTransform.localRotation = GetLocalTwistRotation(headRot);
            }
        }
        
        private void ResetBlendShapes()
        {
            if (targetSkinnedMeshRenderer != null)
            {
                // Zeroes every blend shape on the mesh, not only the tracked ones.
                for (int i = 0; i < targetSkinnedMeshRenderer.sharedMesh.blendShapeCount; i++)
                {
                    targetSkinnedMeshRenderer.SetBlendShapeWeight(i, 0);
                }
            }
            else
            {
                Debug.Log("Target Mesh renderer not found");
            }
        }

        private void ResetRotation()
        {
            // With an identity head, the neck Slerp and the twist yaw both come out as identity as
            // well.
            var headRot = Quaternion.identity;
            if (targetHeadTransform) targetHeadTransform.localRotation = headRot;
            if (targetNeckTransform) targetNeckTransform.localRotation = GetLocalNeckRotation(headRot);
            if (targetTwistTransform) targetTwistTransform.localRotation = GetLocalTwistRotation(headRot);
        }
    }
}
