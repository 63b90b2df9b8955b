/*
 * Static helpers that find the face mesh, its blend-shape name prefix and named joints in an
 * imported model, build animation paths, and rearrange rotations for different rig up-axes. Joint
 * searches match a case-insensitive substring and return the first hit in hierarchy order.
 */
using System;
using UnityEngine;
using System.Linq;

public class ModelUtils
{

    public const string MeshBlendShapePrefix = "blendShape.";


	/// <summary>
	/// With at most one SkinnedMeshRenderer, this returns the first one found, or null if there is
	/// none. With several, renderers without blend shapes are ignored. If more than one remains,
	/// the first whose first blend-shape name contains any BlendShapeUtils.Locations entry is
	/// chosen.
	/// </summary>
	public static SkinnedMeshRenderer GetBlendShapeRenderer(GameObject gameObject)
	{
		var renderers = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
		if (renderers.Length > 1)
		{
			var smr = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>().ToList()
				.Where(item => item.sharedMesh.blendShapeCount > 0).ToList();
			if (smr.Count > 1)
			{
				foreach (var sknr in smr)
				{
					for (int i = 0; i < BlendShapeUtils.Locations.Length; i++)
					{
						if (sknr.sharedMesh.GetBlendShapeName(0).Contains(BlendShapeUtils.Locations[i]))
						{
							return sknr;
						}
					}
				}
			}

			// If several renderers exist but none has blend shapes, the first renderer is returned, as
			// with a single renderer.
			return smr.Count > 0 ? smr[0] : renderers[0];

		}
			
		return gameObject.GetComponentInChildren<SkinnedMeshRenderer>();

	}

	/// <summary>
	/// Returns everything up to and including the last dot of the first blend-shape name. For
	/// example, "blendShape1.jawOpen" gives "blendShape1.", "a.b.jawOpen" gives "a.b.", and
	/// "jawOpen" gives "".
	/// </summary>
	public static string GetBlendShapePrefix(SkinnedMeshRenderer renderer)
	{
		//determine the blendshape prefix (aka "blendShapes.")
		if (renderer.sharedMesh.blendShapeCount == 0)
		{
			return "";
		}

		string firstBlendShapeName = renderer.sharedMesh.GetBlendShapeName(0);
		string blendShapePrefix = "";

		if (firstBlendShapeName.Contains('.'))
		{
			string[] parts = firstBlendShapeName.Split('.');

			for (int i = 0; i < parts.Length - 1; i++)
			{
				blendShapePrefix += (parts[i] + ".");
			}
		}

        return blendShapePrefix;
	}

    /// <summary>
    /// Searches three places in turn: the root bone's subtree, the subtree of the renderer's
    /// parent, then the renderer's own subtree. Each search includes its starting transform, and a
    /// search for "neck" also matches a joint named "Neck_Twist".
    /// </summary>
    public static Transform GetJointTransform(SkinnedMeshRenderer renderer, string jointName, bool canReturnNull = false)
	{
		if (renderer.rootBone)
		{
			var joints = renderer.rootBone.GetComponentsInChildren<Transform>();
			foreach (var joint in joints)
			{
				if (joint.name.IndexOf(jointName, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return joint;
				}
			}
		}

		if (renderer.transform.parent)
		{
			var joints = renderer.transform.parent.GetComponentsInChildren<Transform>();
			Debug.Log("Joints Lenght: " + joints.Length);
			foreach (var joint in joints)
			{
				if (joint.name.IndexOf(jointName, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					Debug.Log("Found Joint: " + joint.name);
					return joint;
				}
			}
		}

		var joints2 = renderer.transform.GetComponentsInChildren<Transform>();
        Debug.Log("Joints Lenght: " + joints2.Length);
        foreach (var joint in joints2)
        {
			if (joint.name.IndexOf(jointName, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				Debug.Log("Found Joint: " + joint.name);
				return joint;
			}
		}

		Debug.Log("Couldn't Find Joint - " + jointName);
		// On a miss the renderer's transform is returned unless canReturnNull is set, so callers
		// that leave it false always get a transform.
		if (canReturnNull == false)
		{
			return renderer.transform;
		}

		 return null;


	}

    //will find joints from a known parent node
    // instead of just checking the children of the skinnedrenderer
    public static Transform GetJointTransform(Transform parent, string jointName, bool canReturnNull = false)
    {
        // A null parent gives null even when canReturnNull is false, so a twist search under a
        // missing neck returns null instead of throwing.
        if (parent == null)
            return null;

        var joints = parent.GetComponentsInChildren<Transform>();
        Debug.Log("Joints Lenght: " + joints.Length);
        foreach (var joint in joints)
        {
            if (joint.name.IndexOf(jointName, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Debug.Log("Found Joint: " + joint.name);
                return joint;
            }
        }

        Debug.Log("Couldn't Find Joint - " + jointName);
        if (canReturnNull == false)
        {
            return parent;
        }

        return null;
    }

    /// <summary>
    /// Unlike ModelLoader.GetFacePath, these path helpers start the path at the first Animator in
    /// the model, not at an Animation component.
    /// </summary>
    public static string GetFacePath(GameObject model, SkinnedMeshRenderer faceSkinnedMeshRenderer)
	{
		return AquiferExtensionMethods.GetAnimationPath(model.GetComponentInChildren<Animator>().transform,
			faceSkinnedMeshRenderer.transform);
	}

	public static string GetJointPath(Transform joint, GameObject model)
	{
		return AquiferExtensionMethods.GetAnimationPath(model.GetComponentInChildren<Animator>().transform, joint);
	}


	/// <summary>
	/// Rebuilds the rotation by swapping and negating components for the given orientation. For
	/// example, ZUp swaps y and z and negates w, and XDown negates only w. YUp, and any value
	/// without a case, returns the input unchanged.
	/// </summary>
	public static Quaternion ReorientQuaternion(Quaternion old, UPVector rigOrientation)
	{
        Quaternion newQuat = old;

		switch(rigOrientation)
		{
			case UPVector.YUp:
				newQuat = old;
				break;

			case UPVector.XUp:
				newQuat = new Quaternion(old.y, -old.z, old.x, -old.w);
				break;

			case UPVector.ZUp:
				newQuat = new Quaternion(old.x, old.z, old.y, -old.w);
				break;

			case UPVector.XDown:
				newQuat = new Quaternion(old.x, old.y, old.z, -old.w);
				break;
		}

		return newQuat;
	}
}
