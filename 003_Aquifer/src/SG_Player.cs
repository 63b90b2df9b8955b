using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Globalization;
using ZenveTor;
using static ZenveTor.SG;

/// <summary>
/// Maps the speech engine's animation nodes onto the avatar under mAvatarRoot and either applies
/// them each frame for preview or writes blendshape weights to a text file frame by frame.
/// </summary>
public class SG_Player : MonoBehaviour
{
	public GameObject mAvatarRoot;

	// Avatar
	private IntPtr mAnimNodesPtr = IntPtr.Zero;
	/// <summary>
	/// All bone dictionaries are keyed by the Transform name, so two matched bones with the same
	/// name collide and the second is dropped by the catch in StoreBone.
	/// </summary>
	private Dictionary<string, Transform> mBones = new Dictionary<string, Transform>();
	private Dictionary<string, Vector3> mInitBonesPosition = new Dictionary<string, Vector3>();
	private Dictionary<string, Quaternion> mInitBonesRotation = new Dictionary<string, Quaternion>();
	private Dictionary<string, Vector3> mInitBonesScale = new Dictionary<string, Vector3>();
	private Dictionary<SGBlendshape, UnityBlendshape> mBlendshapes = new Dictionary<SGBlendshape, UnityBlendshape>();
	private Bounds mAvatarBoundingBox;

	// Core output
	private uint mNumAnimNodes = 0;

	/// <summary>
	/// Holds the channel names of the last blendshape node mapped; the missing-blendshape logs and
	/// the recorded names index into this array.
	/// </summary>
	private IntPtr[] mChannelNames;

	// Timing
	private Stopwatch mStopwatch;

	// For demo / testing only
	// Laughter avatar often has inverted axes
	public Vector3 rotationFactor = new Vector3(1.0f, -1.0f, -1.0f);
	public Vector3 translationFactor = new Vector3(-1.0f, 1.0f, 1.0f);

	// for debugging out of range blendshapes
	public List<UnityBlendshape> savedBlendshapes = new List<UnityBlendshape>();
	public List<Transform> savedBones = new List<Transform>();
	/// <summary>
	/// Limits the missing-blendshape log to the first pass through the channels, so the log is not
	/// flooded every frame.
	/// </summary>
	private bool once = true;

	// Start is called before the first frame update
	void Start()
    {
        mStopwatch = new Stopwatch();
        mStopwatch.Start();
    }
	/// For mobile Unity, when app loses focus pauseStatus is true, when app regains focus pauseStatus is false.
	void OnApplicationPause(bool pauseStatus)
	{
		// Pause can arrive before Start has created the stopwatch.
		if (mStopwatch != null)
		{
			if (pauseStatus)
			{
				mStopwatch.Stop();
			}
			else
			{
				mStopwatch.Start();
			}
		}
	}

	private void UpdateAnimation()
	{
		IntPtr ptr = mAnimNodesPtr;
		// Nodes sit back to back in unmanaged memory, so the pointer is advanced by one struct
		// size per node.
		for (int i = 0; i < mNumAnimNodes; i++)
		{
			SG_AnimationNode animNode = (SG_AnimationNode)Marshal.PtrToStructure(ptr, typeof(SG_AnimationNode));
			// Nodes with no channels carry no values to read and are skipped.
			if (animNode.num_channels > 0)
			{
				if (animNode.type == SG_AnimationNodeType.SG_JOINT)
				{
					this.UpdateBone(animNode);
				}
				else if (animNode.type == SG_AnimationNodeType.SG_BLENDSHAPE)
				{
					this.UpdateBlendshape(animNode);
				}
			}

			// Update IntPtr
			ptr += Marshal.SizeOf(typeof(SG_AnimationNode));
		}
	}

	/**
    Perform the required one-time initialisation for SG Player component.
    */
	private void initPlayer()
	{
		// On failure the error is logged but mapping still runs and the player is still marked
		// initialised, so a failed fetch is not retried.
		SG_COM.SG_COM_Error error = SG_COM.SG_COM_GetAnimationNodes(SG_Singleton<SGComState>.Instance.mPlayerHandle, out mAnimNodesPtr, out mNumAnimNodes);
		if (error != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
		{
			UnityEngine.Debug.Log("[SGCOM] : Failed to get the animation nodes with code: " + error.ToString());
			SG_Singleton<SGComState>.Instance.LogException(error);
		}

		ProcessAnimationNodes();
		SG_Singleton<SGComState>.Instance.mPlayerInitialised = true;
	}

	/**
    Process the generated animation nodes.
    */
	private void ProcessAnimationNodes()
	{
		// Includes the root itself and inactive children are excluded, so only active transforms
		// can be matched.
		Transform[] transforms = mAvatarRoot.GetComponentsInChildren<Transform>();

		IntPtr ptr = mAnimNodesPtr;

		// Clearing first lets this run again without Add throwing on keys already present.
		mBlendshapes.Clear();
		mBones.Clear();
		mInitBonesPosition.Clear();
		mInitBonesRotation.Clear();
		mInitBonesScale.Clear();

		for (int i = 0; i < mNumAnimNodes; i++)
		{
			SG_AnimationNode animNode = (SG_AnimationNode)Marshal.PtrToStructure(ptr, typeof(SG_AnimationNode));

			if (animNode.type == SG_AnimationNodeType.SG_JOINT)
			{
				StoreBone(animNode, transforms);
			}
			else if (animNode.type == SG_AnimationNodeType.SG_BLENDSHAPE)
			{
				MapBlendshape(animNode, transforms);
			}

			// Update IntPtr
			ptr = IntPtr.Add(ptr, Marshal.SizeOf<SG_AnimationNode>(animNode));
		}
	}

	/**
     Find the bone and cache it internally.
     Every bone retrieved will be constrained to this script.
     */
	private void StoreBone(SG_AnimationNode animNode, Transform[] transforms)
	{
		string boneString = Marshal.PtrToStringAnsi(animNode.name);
		// A name like "parent|child" is resolved one level at a time: each segment must sit under
		// the previously matched one. A single segment needs an exact name match.
		string[] boneStrings = boneString.Split('|');

		int index = -1;
		string parentName = string.Empty;
		foreach (string s in boneStrings)
		{
			index = Array.FindIndex(transforms,
				x => x.parent != null && boneStrings.Length > 1 && x.parent.name.CompareTo(parentName) == 0 && x.name.Contains(s) ||
				parentName == string.Empty && x.name.CompareTo(s) == 0);
			// Any unresolved segment abandons the whole bone, so a partial path never binds to the
			// wrong transform.
			if (index == -1)
			{
				break;
			}
			parentName = s;
		}

		if (index != -1)
		{
			try
			{
				Transform transform = transforms[index];
				// Add throws on a duplicate name; the catch keeps the first mapping and logs.
				mBones.Add(transform.name, transform);
				mInitBonesPosition.Add(transform.name, transform.localPosition);
				mInitBonesRotation.Add(transform.name, transform.localRotation);
				mInitBonesScale.Add(transform.name, transform.localScale);
				savedBones.Add(transform);
			}
			catch (Exception e)
			{
				UnityEngine.Debug.Log(e.ToString());
			}
		}
	}

	/**
     Try to search for the blendshape map from a SkinnedMeshRenderer.
     If found, cache all the required mappings internally.
     */
	private void MapBlendshape(SG_AnimationNode animNode, Transform[] transforms)
	{
		// Determine if blendshapes have the dot to split the locator.
		bool hasBaseName = true;
		// If any mesh has a first blendshape name without a dot, all meshes are treated as
		// unprefixed, so names are compared whole instead of as "locator.shape".
		for (int i = 0; i < transforms.Length; i++)
		{
			SkinnedMeshRenderer smr = transforms[i].GetComponent<SkinnedMeshRenderer>();
			if (smr != null && smr.sharedMesh.blendShapeCount > 0 &&
				smr.sharedMesh.GetBlendShapeName(0).Split('.').Length == 1)
			{
				hasBaseName = false;
				break;
			}
		}

		// This assumes that a blendshape name contains the locator name too
		string locatorName = Marshal.PtrToStringAnsi(animNode.name);

		// Overwritten per blendshape node, so with several nodes only the last node's names
		// remain.
		mChannelNames = new IntPtr[animNode.num_channels];
		Marshal.Copy(animNode.channel_names, mChannelNames, 0, mChannelNames.Length);

		// Try to find a target skinned mesh renderer.
		for (int i = 0; i < transforms.Length; i++)
		{
			bool foundTargetRenderer = false;

			SkinnedMeshRenderer smr = transforms[i].GetComponent<SkinnedMeshRenderer>();
			if (smr != null && smr.sharedMesh.blendShapeCount > 0)
			{
				// Get the locator name
				string[] parts = smr.sharedMesh.GetBlendShapeName(0).Split('.');

				// With prefixes, only a mesh whose prefix equals the node name is used; without
				// prefixes the first mesh with blendshapes is taken.
				if (hasBaseName == false || locatorName.CompareTo(parts[0]) == 0)
				{
					for (int k = 0; k < smr.sharedMesh.blendShapeCount; k++)
					{
						parts = smr.sharedMesh.GetBlendShapeName(k).Split('.');

						for (uint j = 0; j < animNode.num_channels; j++)
						{
							string channelName = Marshal.PtrToStringAnsi(mChannelNames[j]);

							string neededBlendshapeName = channelName;
							if (hasBaseName)
							{
								// With prefixes, a blendshape name with no dot would throw here,
								// since parts has one element.
								neededBlendshapeName = parts[1];
							}
							else
							{
								neededBlendshapeName = parts[0];
							}

							if (channelName.CompareTo(neededBlendshapeName) == 0)
							{
								SGBlendshape nb = new SGBlendshape();
								nb.index = j; // Index of the blendshape in SG_AnimationNode
								nb.nodeName = locatorName; // Locator Name from SG_AnimationNode

								UnityBlendshape ub = new UnityBlendshape();
								ub.index = k; // Index of the blendshape in this SkinnedMeshRenderer
								ub.mesh = smr;
								ub.init_weight = 0f;

								mBlendshapes.Add(nb, ub);
								foundTargetRenderer = true;
								break;
							}
						}
					}
				}
			}

			// This assumes that all blendshapes used in the SG_Avatar have a single mesh
			if (foundTargetRenderer)
			{
				break;
			}
		}
	}

	private void UpdateBone(SG_AnimationNode animNode)
	{
		String nodeName = Marshal.PtrToStringAnsi(animNode.name);
		Transform xform;
		if (mBones.TryGetValue(nodeName, out xform))
		{
			// Update bone transform
			float[] values = new float[animNode.num_channels];
			Marshal.Copy(animNode.channel_values, values, 0, (int)animNode.num_channels);
			// Offsets are added to the rest pose, each axis multiplied by translationFactor to
			// allow for mirrored axes.
			xform.localPosition = mInitBonesPosition[nodeName] + new Vector3(values[0] * translationFactor.x, values[1] * translationFactor.y, values[2] * translationFactor.z);
			Quaternion initRot = mInitBonesRotation[nodeName];
			Quaternion updatedRot = Quaternion.Euler(values[3] * rotationFactor.x,
				values[4] * rotationFactor.y,
				values[5] * rotationFactor.z);
			// Rotation is applied after the rest rotation in local space, not replacing it.
			xform.localRotation = initRot * updatedRot;
			// Scale multiplies the rest scale, so values of 1,1,1 leave the bone unchanged.
			xform.localScale = Vector3.Scale(mInitBonesScale[nodeName], new Vector3(values[6], values[7], values[8]));
		}
	}

	/**
	Animate the blendshape if it's already mapped to any skinned mesh renderer.
	The equation to update the weight is:
	w(final) = w(initial) + w(sgnode)
	*/
	private void UpdateBlendshape(SG_AnimationNode animNode)
	{
		SGBlendshape nb = new SGBlendshape();
		nb.nodeName = Marshal.PtrToStringAnsi(animNode.name); // Name of SG_AnimationNode

		float[] values = new float[animNode.num_channels];
		Marshal.Copy(animNode.channel_values, values, 0, (int)animNode.num_channels);
		for (uint i = 0; i < animNode.num_channels; i++)
		{
			nb.index = i; // Index of the channel value

			try
			{
				// Unmapped channels throw KeyNotFoundException and are only logged, so an
				// incomplete mapping still animates the rest.
				UnityBlendshape ub = mBlendshapes[nb];

				// Engine values are 0 to 1 while Unity weights are 0 to 100; e.g. 0.35 becomes 35.
				float weight = ub.init_weight + (values[i] * 100.0f);

				ub.mesh.SetBlendShapeWeight(ub.index,
					   weight); ;

			}
			catch (Exception e)
			{
				if (once == true)
				{
					string blendshapeName = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(animNode.channel_names, (int)nb.index * IntPtr.Size));
					UnityEngine.Debug.Log("Missing blendshape. Node name: " + nb.nodeName + ", Channel name: " + blendshapeName + ", Index: " + nb.index);
				}
			}
		}
		once = false;
	}

	StreamWriter streamWriter;

	public void StartRecording(string filepath)
	{
		// Any earlier writer is replaced without being closed.
		this.streamWriter = new StreamWriter(filepath);
	}

	public void StopRecording()
	{
		if(this.streamWriter != null)
		{
			this.streamWriter.Flush();
			this.streamWriter.Close();
		}
	}

	/**
	Public one-time initialisation for file processing functionality.
	*/
	public void initForFileProcessing()
	{
		// Does nothing until the engine has a player handle; once initialised, repeat calls are
		// no-ops.
		if (!SG_Singleton<SGComState>.Instance.mPlayerInitialised)
		{
			if (SG_Singleton<SGComState>.Instance.mPlayerHandle == IntPtr.Zero)
			{
				return;
			}

			initPlayer();

			return;
		}
	}

	/// <summary>
	/// Samples one fixed step per call and writes every mapped blendshape. Returns true only once
	/// past the playable end, and false both while more frames remain and on error.
	/// </summary>
	public bool ProcessBlendshapes()
	{
		double playableStart = 0.0f;
		double playableEnd = 0.0f;
		SG_COM.SG_COM_Error errorCode = SG_COM.SG_COM_GetPlayableRange(SG_Singleton<SGComState>.Instance.mPlayerHandle, out playableStart, out playableEnd);
		if (errorCode != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
		{
			UnityEngine.Debug.Log("[SGCOM] : SG - Error getting playable range: " + errorCode);
			SG_Singleton<SGComState>.Instance.LogException(errorCode);
			return false;
		}

		//execute frame
		double outputTime;
		errorCode = SG_COM.SG_COM_UpdateAnimation(
				  SG_Singleton<SGComState>.Instance.mPlayerHandle,
				  this.curTime,
				  out outputTime);
		// Advances by one 60 fps frame in milliseconds, about 16.667; after 60 calls curTime is
		// about 1000.
		curTime += 16.6666667;

		if (errorCode != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
		{
			UnityEngine.Debug.Log("[SGCOM] : SG - Error AdvanceOutput: " + errorCode);
			SG_Singleton<SGComState>.Instance.LogException(errorCode);
			return false;
		}
		// If outside the playable range, do not update the animation
		if (curTime >= playableEnd)
		{
			return true;
		}

		IntPtr ptr = mAnimNodesPtr;
		for (int i = 0; i < mNumAnimNodes; ++i)
		{
			SG_AnimationNode animNode = (SG_AnimationNode)Marshal.PtrToStructure(ptr, typeof(SG_AnimationNode));
			if (animNode.num_channels > 0)
			{
				if (animNode.type == SG_AnimationNodeType.SG_BLENDSHAPE)
				{
					SGBlendshape nb = new SGBlendshape();
					nb.nodeName = Marshal.PtrToStringAnsi(animNode.name); // Name of SG_AnimationNode

					float[] values = new float[animNode.num_channels];
					Marshal.Copy(animNode.channel_values, values, 0, (int)animNode.num_channels);
					for (uint i2 = 0; i2 < animNode.num_channels; i2++)
					{
						nb.index = (uint)i2; // Index of the channel value

						try
						{
							UnityBlendshape ub = mBlendshapes[nb];

							float weight = ub.init_weight + (values[i2] * 100.0f);

							string blendshapeName = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(animNode.channel_names, (int)nb.index * IntPtr.Size));

							// Any channel whose name contains "eye" is written as zero.
							if (blendshapeName.Contains("eye"))
							{
								// outputTime is in milliseconds and is written in seconds; e.g.
								// 1500 becomes 1.5.
								this.writeBlendshapeData(blendshapeName, 0.0f, (float)(outputTime / 1000.0));
							}
							else
							{
								// Writes 0 to 1 again: the weight was scaled to 0 to 100 above and
								// back down here.
								this.writeBlendshapeData(blendshapeName, weight / 100.0f, (float)(outputTime / 1000.0));
							}
						}
						catch (Exception e)
						{
							if (once == true)
							{
								string blendshapeName = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(animNode.channel_names, (int)nb.index * IntPtr.Size));
								UnityEngine.Debug.Log("Missing blendshape. Node name: " + nb.nodeName + ", Channel name: " + blendshapeName + ", Index: " + nb.index);
							}
						}
					}
					once = false;
				}
			}

			// Update IntPtr
			ptr += Marshal.SizeOf(typeof(SG_AnimationNode));
		}


		return false;
	}

	private double curTime = 0.0;

	/**
     Public function to execute the player each frame for preview.
     This executes the necessary SG_COM calls per-frame.
     */
	public void ProcessForPreview()
	{
		// If the avatar component hasn't been initialised yet 
		// (perform initialisation if conditions are met)
		if (!SG_Singleton<SGComState>.Instance.mPlayerInitialised)
		{
			if (SG_Singleton<SGComState>.Instance.mPlayerHandle == IntPtr.Zero)
			{
				return;
			}

			// If the script has now the right handle, we can initialise this version
			// of the SG avatar component.
			initPlayer();

			// We are just getting the player initialised, ignore the preview update this frame
			mStopwatch.Reset();
			mStopwatch.Start();

			return;
		}

		try
		{
			double playableStart = 0.0f;
			double playableEnd = 0.0f;
			SG_COM.SG_COM_Error errorCode = SG_COM.SG_COM_GetPlayableRange(SG_Singleton<SGComState>.Instance.mPlayerHandle, out playableStart, out playableEnd);
			if (errorCode != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
			{
				UnityEngine.Debug.Log("[SGCOM] : SG - Error getting playable range: " + errorCode);
				SG_Singleton<SGComState>.Instance.LogException(errorCode);
				return;
			}

			// Advance output
			double outputTime;
			// Always asks for the end of the playable range, so the preview shows the newest
			// available frame rather than a clock-paced time.
			errorCode = SG_COM.SG_COM_UpdateAnimation(
				SG_Singleton<SGComState>.Instance.mPlayerHandle,
				playableEnd,
				out outputTime);
			if (errorCode != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
			{
				UnityEngine.Debug.Log("[SGCOM] : SG - Error AdvanceOutput: " + errorCode);
				SG_Singleton<SGComState>.Instance.LogException(errorCode);
				return;
			}

			UpdateAnimation();
		}
		catch (Exception e)
		{
			UnityEngine.Debug.Log("Player failed to update: " + e);
		}
	}

	/**
     * <summary>
     * Write blendshape data with exact float representation and culture as invariant.
     * </summary>
     */
	public void writeBlendshapeData(string key, float value, float time)
	{
		// Lines are "name,weight,seconds" with invariant culture so decimals always use a dot
		// regardless of device locale.
		this.streamWriter.Write(key + "," + value.ToString(CultureInfo.InvariantCulture) +
			"," + time.ToString(CultureInfo.InvariantCulture) + "\n");
	}
}
