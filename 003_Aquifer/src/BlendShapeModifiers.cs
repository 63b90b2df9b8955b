/*
 * Rescales, thins and mirrors blend-shape animation data. The ExaggerateBlendShapeDictionary
 * overloads look up each shape named by emphasis entries or an exaggeration profile, then pass
 * values above a threshold through ExaggerateBlendShape, which multiplies and clamps them.
 * Smoothing and thinning drop keyframes from a list in place: they first collect indices, then
 * remove them starting from the end. The mirror helpers swap side names and reflect rotations.
 * Plain dictionary values are treated as 0–1 weights, while keyframe values are treated as 0–100.
 */
using System.Collections.Generic;
using UnityEngine;

public class BlendShapeModifiers : MonoBehaviour
{
    /// <summary>
    /// Mutates curDic in place and returns the same dictionary, skipping entries whose multiplier
    /// is 1. With lowThreshold 0.2 and shapeVal 1.5, 0.6 becomes 0.9, 0.8 becomes 1 after the 0–1
    /// clamp, and 0.1 is left alone.
    /// </summary>
    public static Dictionary<string, float> ExaggerateBlendShapeDictionary(Dictionary<string, float> curDic, List<emphasisEntry> entries)
    {
        foreach(emphasisEntry ee in entries)
        {
            if(ee.shapeVal != 1)
            {
                if(!curDic.ContainsKey(ee.shapeName))
                {
                    Debug.Log("Shape Not Found");
                    continue;
                }

                curDic.TryGetValue(ee.shapeName, out float curVal);

                if(curVal > ee.lowThreshold)
                {
                    float newVal = ExaggerateBlendShape(curVal, ee.shapeVal);
                    curDic[ee.shapeName] = newVal;
                }
            }
        }
        return curDic;
    }
    public static Dictionary<string, List<Keyframe>> ExaggerateBlendShapeDictionary(Dictionary<string, List<Keyframe>> curDic, List<emphasisEntry> entries, bool multiplyThreshold = false)
    {
        foreach(emphasisEntry ee in entries)
        {
            if(ee.shapeVal != 1)
            {
                string shapeLocName = ee.shapeName;
                // The "blendShape."-prefixed key wins when both forms exist; otherwise the bare
                // name must be present or the entry is skipped.
                if(curDic.ContainsKey("blendShape." + ee.shapeName))
                {
                    shapeLocName = "blendShape." + ee.shapeName;
                }
                else if(!curDic.ContainsKey(shapeLocName))
                {
                    Debug.Log("Shape Not Found");
                    continue;
                }

                for(int i = 0; i < curDic[shapeLocName].Count; i++)
                {
                    float curVal = curDic[shapeLocName][i].value;
                    float threshold = ee.lowThreshold;
                    if(multiplyThreshold)
                    {
                        // lowThreshold is given on the 0–1 scale, so this flag lifts it to the
                        // 0–100 scale of keyframe values; the value clamp below is 0–100 either
                        // way.
                        threshold *= 100f;
                    }
                    if(curVal > threshold)
                    {
                        float newVal = ExaggerateBlendShape(curVal, ee.shapeVal, true);
                        // The replacement Keyframe carries over only the time and value of the
                        // original.
                        curDic[shapeLocName][i] = new Keyframe(curDic[shapeLocName][i].time, newVal);
                    }
                }
            }  
        }
        return curDic;  
    }

    public static Dictionary<string, List<Keyframe>> ExaggerateBlendShapeDictionary(Dictionary<string, List<Keyframe>> curDic, ExaggerationProfile exaggeration)
    {
        var profileDictionary = exaggeration.GetIndex();
        foreach(var animEntry in profileDictionary)
        {
            if(animEntry.Value.value != 1)
            {
                string shapeLocName = animEntry.Key;
                if(curDic.ContainsKey("blendShape." + shapeLocName))
                {
                    shapeLocName = "blendShape." + shapeLocName;
                }
                else if(!curDic.ContainsKey(shapeLocName))
                {
                    Debug.Log("Shape Not Found");
                    continue;
                }

                for(int i = 0; i < curDic[shapeLocName].Count; i++)
                {
                    float curVal = curDic[shapeLocName][i].value;
                    // Profile thresholds are always scaled to 0–100 here, whereas in the emphasis
                    // overload that scaling is optional.
                    float threshold = animEntry.Value.lowThreshold * 100f;
                    if(curVal > threshold)
                    {
                        float newVal = ExaggerateBlendShape(curVal, animEntry.Value.value, true);
                        curDic[shapeLocName][i] = new Keyframe(curDic[shapeLocName][i].time, newVal);
                    }
                }
            }  
        }
        return curDic;  
    }

    /// <summary>
    /// Multiplies and clamps, to 0–100 when multiplyThreshold is set and to 0–1 otherwise. For
    /// example, 60 × 2 gives 100 with the flag and 0.6 × 2 gives 1 without it; a negative
    /// multiplier yields 0.
    /// </summary>
    public static float ExaggerateBlendShape(float blendShapeValue, float multiplier, bool multiplyThreshold = false)
    {
        if(multiplyThreshold)
            return Mathf.Clamp((blendShapeValue * multiplier), 0, 100f);
        else
            return Mathf.Clamp((blendShapeValue * multiplier), 0, 1);
    }

    public static float ExaggerateBlendShape(float blendShapeValue, string blendShapeLocation, ExaggerationProfile profile)
    {
        ExaggerationEntry foundEntry;
        // The given profile takes precedence over ProcessingSettings.DefaultExaggerationIndex; a
        // shape found in neither returns the value unchanged.
        if(profile != null && profile.GetIndex().ContainsKey(blendShapeLocation))
        {
            foundEntry = profile.GetIndex()[blendShapeLocation];
        }
        else if(ProcessingSettings.DefaultExaggerationIndex.ContainsKey(blendShapeLocation))
        {
            foundEntry = ProcessingSettings.DefaultExaggerationIndex[blendShapeLocation];
        }
        else
            return blendShapeValue;

        if(blendShapeValue > foundEntry.lowThreshold)
        {
            // Works on the 0–1 scale, so with an entry value of 1.5 and a threshold of 0.2, 0.3
            // becomes 0.45.
            return ExaggerateBlendShape(blendShapeValue, foundEntry.value, false);
        }

        return blendShapeValue;
    }

    /// <summary>
    /// Keeps the first key, then keeps each later key only if it lies within maxDiff of the last
    /// kept key, which drops isolated jumps. With maxDiff 10, the values 0, 5, 30, 8 keep 0, 5 and
    /// 8: 30 is 25 away from 5, and 8 is compared with 5, not with 30. The list is modified in
    /// place and returned.
    /// </summary>
    public static List<Keyframe> SmoothBlendShapeKeyframes(List<Keyframe> entry, float maxDiff)
    {
        List<int> removeIndeces = new List<int>();
        int lastAddedKeyIndex = 0;
        for(int i = 1; i < entry.Count; i++)
        {
            if(TrySmoothBlendShape(entry[i], entry[lastAddedKeyIndex], maxDiff))
            {
                lastAddedKeyIndex = i;
                continue;
            }
            else{
                removeIndeces.Add(i);
            }
        }

        Debug.LogFormat("{0}: Num of Total Keyframes: {1}, Num of Removed Keyframes: {2}", entry, entry.Count, removeIndeces.Count);

        //go through backwards to remove at the right spots
        int countCheckAmount = entry.Count - removeIndeces.Count;
        for(int i = (removeIndeces.Count - 1); i >= 0; i--)
        {
            entry.RemoveAt(removeIndeces[i]);
        }

        Debug.LogFormat("{0}: Num of Keyframes after removal: {1}, Predicted Number: {2}", entry, entry.Count, countCheckAmount);
        return entry;
    }

    public static bool TrySmoothBlendShape(Keyframe newK, Keyframe lastVal, float maxDiff)
    {
        float lastKValue = lastVal.value;
        // The comparison is strict, so a change exactly equal to maxDiff counts as a jump.
        if(Mathf.Abs(lastVal.value - newK.value) < maxDiff)
        {
            return true;
        }
        return false;
    }
    public static bool TrySmoothBlendShape(float newValue, float lastValue, float maxDiff)
    {
        if(Mathf.Abs(lastValue - newValue) < maxDiff)
        {
            return true;
        }
        return false;
    }

    /// <param name="minDiff">This value should always be less than bucketSize and recommended to be somewhat high for bigger "dips".</param>
    /// <param name="bucketSize">This value should be below 100f while being small enough to remove small valued "dips".</param>
    public static List<Keyframe> ThinBlendShapeKeyframes(List<Keyframe> entry, float minDiff, float bucketSize)
    {
        if (entry.Count < 2)
        {
            return entry;
        }

        List<int> removeIndeces = new List<int>();
        float startingValue = entry[1].value;
        int lastAddedKeyIndex = 1;
        // currentBucket drains by each step's size and refills by minDiff, capped at bucketSize.
        // Runs of small steps therefore build up credit, while a large step or accumulated drift
        // empties it.
        float currentBucket = minDiff;

        // Unity's Mathf.Sign returns 1 for zero, so flat steps count as rising.
        float currentTrend = Mathf.Sign(entry[1].value-entry[0].value);

        // Keys 0 and 1 are never removed, since every removal range starts after
        // lastAddedKeyIndex. Example with minDiff 10, bucketSize 50 and values 0, 5, 10, 15, 40,
        // 20: the steps of 5 raise the bucket to 15 and then 20, the jump of 25 to 40 empties it
        // and drops only the 10, and the reversal to 20 is kept, leaving 0, 5, 15, 40, 20.
        for(int i = 2; i < entry.Count; i++)
        {
            float newDiff = Mathf.Abs(entry[i].value-entry[i-1].value);
            float newTrend = Mathf.Sign(entry[i].value-entry[i-1].value);
            if(newTrend != currentTrend && newDiff > minDiff)
            {
                //Save anywhere that the trend has changed after the min diff. This will save the "peaks" that will capture the sharp change in the blendshape increase.
                for(int j = lastAddedKeyIndex + 1; j < i-1; j++)
                {
                    removeIndeces.Add(j);
                }
                lastAddedKeyIndex = i;
                currentBucket = minDiff;
                currentTrend = newTrend;
                continue;
            }
            else
            {
                currentBucket -= newDiff;
                // Once the bucket runs out, key i becomes the new anchor along with i-1, and the
                // keys between them and the previous anchor are removed.
                if(currentBucket <= 0)
                {
                    //Remove
                    for(int j = lastAddedKeyIndex + 1; j < i-1; j++)
                    {
                        removeIndeces.Add(j);
                    }
                    lastAddedKeyIndex = i;
                    currentBucket = minDiff;
                    currentTrend = newTrend;
                    continue;
                }
                else
                {
                    currentBucket += minDiff;
                    if(currentBucket > bucketSize)
                    {
                        currentBucket = bucketSize;
                    }
                }
            }
        }

        //remove the keys left after the last added key, keeping the final key
        for(int j = lastAddedKeyIndex + 1; j < entry.Count - 1; j++)
        {
            removeIndeces.Add(j);
        }

        //go through backwards to remove at the right spots
        for(int i = (removeIndeces.Count - 1); i >= 0; i--)
        {
            // Each range starts past the previous anchor, so removeIndeces is ascending with no
            // repeats, which the backward removal relies on.
            entry.RemoveAt(removeIndeces[i]);
        }
        return entry;
    }

    /// <summary>
    /// Sorts the list by time, then keeps the keys at even positions 0, 2, 4 … by compacting them
    /// to the front and cutting off the rest, so five keys become three. The KeyValuePair is a
    /// struct, but its Value list is shared, so the caller's list changes.
    /// </summary>
    public static KeyValuePair<string, List<Keyframe>> TrimKeyframes(KeyValuePair<string, List<Keyframe>> entry)
    {
        entry.Value.Sort((Keyframe k1, Keyframe k2) => k1.time.CompareTo(k2.time));
        int currentCount = 0;
        int origCount = 0;
        while (origCount < entry.Value.Count)
        {
            entry.Value[currentCount] = entry.Value[origCount];
            origCount += 2;
            currentCount++;
        }
        entry.Value.RemoveRange(currentCount, entry.Value.Count - currentCount);
        return entry;
    }

    public static string MirrorKey(string keyName)
    {
        // Only the first matching rule applies, in the order _R, _L, Right, Left, and it replaces
        // every occurrence of that token. "Brow_R" becomes "Brow_L", and a name containing both _R
        // and _L has only its _R tokens changed.
        if(keyName.Contains("_R"))
        {
            keyName = keyName.Replace("_R", "_L");
        }
        else if(keyName.Contains("_L"))
        {
            keyName = keyName.Replace("_L", "_R");
        }
        else if(keyName.Contains("Right"))
        {
            keyName = keyName.Replace("Right", "Left");
        }
        else if(keyName.Contains("Left"))
        {
            keyName = keyName.Replace("Left", "Right");
        }
        return keyName;
    }

    public static Quaternion MirrorQuaternion(Quaternion entry)
    {
        // Negating y and z while keeping x and w reflects the rotation across the plane normal to
        // the X axis.
        return new Quaternion(entry.x, entry.y * -1, entry.z * -1, entry.w);
    }
}
