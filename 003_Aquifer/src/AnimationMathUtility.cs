using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Utility class used to perform math calculations on animation clips. Mainly used to compare two animation clips and to measure the total length of a chain of joints.
/// </summary>
public static class AnimationMathUtility
{
    /// <summary>
    /// Can be used to filter the data to perform math calculations on. 
    /// </summary>
    public enum TransformDataFilter
    {
        /// <summary>
        /// Values are bit flags, so members can be combined with | and tested with HasFlag;
        /// AllDimensionless is 1|2|4 and AllXYZ is 8|16|32.
        /// </summary>
        None = 0,
        Displacement = 1,
        Angle = 2,
        Volume = 4,

        PositionXYZ = 8,
        RotationXYZ = 16,
        ScaleXYZ = 32,

        AllDimensionless = 7,
        AllXYZ = 56
    }

    /// <summary>
    /// Returns the Mean Squared Error between the passed lists. Useful for comparing two animation clips for similarity
    /// </summary>
    public static float MeanSquaredError(List<float> a, List<float> b)
    {
        // A length mismatch is reported as infinity rather than thrown, so callers comparing
        // errors treat it as the worst possible match.
        if (a.Count != b.Count)
        {
            Debug.LogError("MeanSquaredError: list a is not the same size as list b");
            return float.PositiveInfinity;
        }

        float sse = 0;

        for (int i = 0; i < a.Count; i++)
        {
            float difference = a[i] - b[i];
            sse += difference * difference;
        }

        // Two empty lists divide 0 by 0 and return NaN, not zero.
        float mse = sse / a.Count;

        return mse;
    }

    /// <summary>
    /// Returns the Mean Squared Error between the passed lists of transforms
    /// </summary>
    /// <param name="a">The first transform list to compare</param>
    /// <param name="b">The second transform list to compare</param>
    /// <param name="dataFilter">If you only want to compare certain aspects of the passed transforms, add them with the filter. If equal to zero, no data is compared</param>
    public static float MeanSquaredError(List<Transform> a, List<Transform> b, TransformDataFilter dataFilter = TransformDataFilter.AllDimensionless)
    {
        if (a.Count != b.Count)
        {
            Debug.LogError("MeanSquaredError: list a is not the same size as list b");
            return float.PositiveInfinity;
        }

        List<float> aDataPoint = new List<float>();
        List<float> bDataPoint = new List<float>();

        // Values for each transform are appended in the same flag order to both lists, so index i
        // in a and b always refers to the same quantity.
        for (int i = 0; i < a.Count; i++)
        {
            if (dataFilter.HasFlag(TransformDataFilter.Displacement))
            {
                aDataPoint.Add(a[i].localPosition.magnitude);
                bDataPoint.Add(b[i].localPosition.magnitude);
            }

            if (dataFilter.HasFlag(TransformDataFilter.Angle))
            {
                // Angle from identity in degrees, so a 90 degree turn contributes 90 while
                // Displacement contributes metres; mixed filters weight these units unequally.
                aDataPoint.Add(Quaternion.Angle(a[i].localRotation, Quaternion.identity));
                bDataPoint.Add(Quaternion.Angle(b[i].localRotation, Quaternion.identity));
            }

            if (dataFilter.HasFlag(TransformDataFilter.Volume))
            {
                aDataPoint.Add(a[i].localScale.magnitude);
                bDataPoint.Add(b[i].localScale.magnitude);
            }

            if (dataFilter.HasFlag(TransformDataFilter.PositionXYZ))
            {
                aDataPoint.Add(a[i].localPosition.x);
                aDataPoint.Add(a[i].localPosition.y);
                aDataPoint.Add(a[i].localPosition.z);

                bDataPoint.Add(b[i].localPosition.x);
                bDataPoint.Add(b[i].localPosition.y);
                bDataPoint.Add(b[i].localPosition.z);
            }

            if (dataFilter.HasFlag(TransformDataFilter.RotationXYZ))
            {
                // Only x, y and z of the quaternion are compared; w is left out, and q and -q give
                // different values for the same rotation.
                aDataPoint.Add(a[i].localRotation.x);
                aDataPoint.Add(a[i].localRotation.y);
                aDataPoint.Add(a[i].localRotation.z);

                bDataPoint.Add(b[i].localRotation.x);
                bDataPoint.Add(b[i].localRotation.y);
                bDataPoint.Add(b[i].localRotation.z);
            }

            if (dataFilter.HasFlag(TransformDataFilter.ScaleXYZ))
            {
                aDataPoint.Add(a[i].localScale.x);
                aDataPoint.Add(a[i].localScale.y);
                aDataPoint.Add(a[i].localScale.z);

                bDataPoint.Add(b[i].localScale.x);
                bDataPoint.Add(b[i].localScale.y);
                bDataPoint.Add(b[i].localScale.z);
            }
        }

        // A filter of None adds nothing, so the inner call divides by zero and returns NaN.
        return AnimationMathUtility.MeanSquaredError(aDataPoint, bDataPoint);
    }

    /// <summary>
    /// Returns the total chain length between the from and to transforms. They must relate as parent/child.
    /// </summary>
    /// <param name="from">The root joint, usually the top of a spine or tail</param>
    /// <param name="to">The most distal joint of the chain (or any joint from a to z)</param>
    public static float JointChainLength(Transform from, Transform to)
    {
        if (from == null)
            throw new System.ArgumentNullException("AnimationMathUtility.JointChainLength: \"from\" cannot be null");

        if (to == null)
            throw new System.ArgumentNullException("AnimationMathUtility.JointChainLength: \"to\" cannot be null");

        float chainLength = 0;
        Transform current = to;
        // Walks upward from "to" toward "from", summing world-space distances between each joint
        // and its parent; equal arguments return 0.
        while (current != from)
        {
            // Reaching the scene root without meeting "from" returns -1 as a sentinel, since a
            // real length is never negative.
            if (current == null || current.parent == null)
            {
                Debug.LogWarning("AnimationMathUtility.JointChainLength: \"to\" is not a descendent of \"from\"");
                return -1;
            }

            if (current == from)
                return chainLength;

            // Example: joints at heights 0, 1 and 3 give 1 + 2 = 3.
            chainLength += Vector3.Distance(current.position, current.parent.position);
            current = current.parent; 
        }

        return chainLength;
    }
}
