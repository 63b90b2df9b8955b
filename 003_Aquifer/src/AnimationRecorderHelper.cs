/*
 * Builds a slash-separated path of transform names from just below the root down to the target, or
 * an empty string when the target is the root.
 */
using UnityEngine;



public static class AnimationRecorderHelper
{
    public static string GetTransformPathName(Transform rootTransform, Transform targetTransform)
    {
        var path = targetTransform.name;
        var parent = targetTransform;
        if (parent == rootTransform)
            return "";
        // For root R with child A holding target B, this yields "A/B".
        while (parent.parent != rootTransform)
        {
            path = parent.parent.name + "/" + path;
            parent = parent.parent;
        }
        return path;
    }
}
