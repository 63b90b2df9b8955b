using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Core.Animation
{
	/// <summary>
	/// Aims the neck, and optionally the eyes, at a named look target each frame after animation,
	/// blending over a set duration when the target changes.
	/// </summary>
	public class AquiferRealtimeEyeController : MonoBehaviour
	{
		[SerializeField]
		Transform CameraTarget, NeckAimReference, EyeAimReference; // Camera should be default look target
		[SerializeField]
		Transform Neck, LeftEye, RightEye; // Neck + Eye bones to manipulate
		[SerializeField]
		Animator animator; // controls the animation, updates each frame to ensure proper eye look at
		AnimatorStateInfo curAnimStateInfo; // current animation state info
		
		public bool enableNeckLock = true;
		public bool enableEyeLock;

		// Eye lock transition
		float duration = 1.0f; // The duration of a transition
		float timeElapsed; // Time between transitions

		[SerializeField]
		protected Dictionary<string, Transform> targetTransforms;

		Transform curTarget; // Current LookAt target
		Transform prevTarget; // Previous LookAt target
		Vector3 curTargetPos = Vector3.zero;
		
		Quaternion rEyeRot, lEyeRot;

		private void Awake()
		{
			// Any optional targets should be registered after Awake called for subsequent components
			if (!CameraTarget)
			{
				// Falls back to Camera.main, which needs a camera tagged MainCamera in the scene
				// when this component wakes.
				CameraTarget = Camera.main.transform;
			}
			
			if (targetTransforms == null)
			{
				targetTransforms = new Dictionary<string, Transform>();
			}
			// Add throws if "camera" is already present in a serialized dictionary.
			targetTransforms.Add("camera", CameraTarget);
			
			curTarget = CameraTarget;
			prevTarget = null;
		}

		protected void LateUpdate()
		{
			// Runs in LateUpdate so the bone rotations written below override the pose the
			// Animator applied this frame.
			curAnimStateInfo = animator.GetCurrentAnimatorStateInfo(0);
			TickEyeLock();
		}

		void TickEyeLock()
		{
			if (enableNeckLock)
			{
				// Lerp between previous transform -> new transform on neck block rotation
				if (prevTarget != null)
				{
					timeElapsed += Time.deltaTime;
					// Blend fraction. For example, duration 0.5 and 0.25 s elapsed gives t = 0.5,
					// the midpoint between the old and new target positions.
					float t = Mathf.Clamp01(timeElapsed / duration);
					curTargetPos = Vector3.Lerp(prevTarget.position, curTarget.position, t);
					// Once the blend completes, prevTarget is cleared so later frames track
					// curTarget directly.
					if (t >= 1)
					{
						timeElapsed = 0;
						prevTarget = null;
					}
				}
				else
				{
					curTargetPos = curTarget.position;
				}

				// Rotate the reference of the neck towards the camera, then rotate the neck to the reference's rotation
				Quaternion bRot = Quaternion.LookRotation(curTargetPos - NeckAimReference.position);
				// Removes the character root's rotation from the reference's rotation and applies
				// the look rotation on top, so the neck keeps the reference's offset from the
				// root.
				Neck.rotation = bRot * Quaternion.Inverse(transform.rotation) * NeckAimReference.rotation;
			}
			if (enableEyeLock)
			{
				// Eyes are driven only while the camera is the target. For other targets they keep
				// the animated pose.
				if (curTarget == CameraTarget)
				{
					// Rotate the eye towards the current look target
				
					rEyeRot = Quaternion.LookRotation(curTargetPos - LeftEye.position);
					// Quaternion.Slerp clamps t to 1, so at frame rates below 100 fps this sets
					// the eye straight onto the target.
					LeftEye.rotation = Quaternion.Slerp(LeftEye.rotation, rEyeRot, 100 * Time.deltaTime);
		            
					lEyeRot = Quaternion.LookRotation(curTargetPos - RightEye.position);
					RightEye.rotation = Quaternion.Slerp(RightEye.rotation, lEyeRot, 100 * Time.deltaTime);
				}
			}
		}

		/// Externally set the target of the neck and eye lock
		/// Updates the previous and current targets with interpolation for smoothDuration (seconds). 
		public void SetTargetToCamera(float smoothDuration = 1)
		{
			SetTarget("camera", smoothDuration);
		}
		
		/// Externally set the target of the neck and eye lock
		/// Updates the previous and current targets with interpolation for smoothDuration (seconds). 
		protected void SetTarget(string targetName, float smoothDuration = 1)
		{
			// Unknown names are ignored and leave the current target and any running blend
			// untouched.
			if (targetTransforms.ContainsKey(targetName))
			{
				Transform newT = targetTransforms[targetName];
				duration = smoothDuration;
				// The blend starts from the old target's current position, not from wherever an
				// unfinished earlier blend had reached.
				prevTarget = curTarget;
				curTarget = newT;
				timeElapsed = 0;
			}
		}
		
		/// Snaps the LookAt target to the camera
		public void SnapTargetToCamera()
		{
			SnapToTarget("camera");
		}

		/// Snaps to a particular LookAt target
		protected void SnapToTarget(string targetName)
		{
			if (targetTransforms.ContainsKey(targetName))
			{
				Transform newT = targetTransforms[targetName];
				// prevTarget is left as it is, so a blend still in progress continues, now heading
				// toward the new target.
				curTarget = newT;
			}
		}

		public void ToggleEyeLock(int enabled)
		{
			// Zero or negative disables the eye lock. Any positive value enables it.
			if (enabled <= 0)
			{
				enableEyeLock = false;
			}
			else if (enabled > 0)
			{
				enableEyeLock = true;
			}
		}
		
		public void ToggleEyeLock(bool enabled)
		{
			enableEyeLock = enabled;
		}
	}
}
