/*
 * Extension helpers on Transform, Quaternion and GameObject for building animation paths,
 * comparing rotations, finding components by interface and removing children.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class AquiferExtensionMethods{
	#region Transform Extensions
	/// <summary>
	/// Walks up from target and prepends each parent's name until the parent is root, so
	/// root/Arm/Hand yields "Arm/Hand"; target must lie under root.
	/// </summary>
	public static string GetAnimationPath(this Transform root, Transform target)
	{
		if (target == null)
			return "";

		if (root == target)
			return "";

		string path = target.name;
		while (target.parent != root)
		{
			target = target.transform.parent;
			path = target.name + "/" + path;
		}

		return path;
	}
	#endregion

	public static bool Approximately(this Quaternion q1, Quaternion q2, float range)
    {
        // The dot product of unit quaternions is 1 for identical rotations, so a range of 0.01
        // accepts dots above 0.99.
        return Quaternion.Dot(q1, q2) > 1f - range;
    }

	public static T GetInterface<T>(this GameObject inObj) where T : class
    {
        if (!typeof(T).IsInterface)
        {
            Debug.LogError(typeof(T).ToString() + ": is not an actual interface!");
            return null;
        }

        return inObj.GetComponents<Component>().OfType<T>().FirstOrDefault();
    }

    public static IEnumerable<T> GetInterfaces<T>(this GameObject inObj) where T : class
    {
        if (!typeof(T).IsInterface)
        {
            Debug.LogError(typeof(T).ToString() + ": is not an actual interface!");
            return Enumerable.Empty<T>();
        }

        return inObj.GetComponents<Component>().OfType<T>();
    }

	#region Transform Extensions
	public static Transform Clear(this Transform transform)
	{
		// Object.Destroy is deferred to the end of the frame, so the children stay in the
		// hierarchy until then.
		foreach (Transform child in transform)
		{
			Object.Destroy(child.gameObject);
		}

		return transform;
	}
	#endregion
}
