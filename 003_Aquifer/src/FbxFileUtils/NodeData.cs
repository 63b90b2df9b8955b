using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace FbxFileUtils
{
    /// <summary>
    /// All state is static and is written from the background thread in ReadTextFile. Readers
    /// should wait for AnimationLoaded before using any field.
    /// </summary>
    public class NodeData
    {
        //stores all points loaded from the csv for each morph target
        public static Dictionary<string, List<float>> KeyTimeValues;

        //stores the timestamp for each value in keyTimeValues
        public static Dictionary<string, List<long>> KeyTimes;

        //list of all morph targets from csv
        public static List<string> BlendShapeList;

        //the first value at a valid keytime from all loaded morph targets
        public static long KeyStart;

        //the last valid keytime from all loaded morph targets
        public static long KeyEnd;

        //stores all points loaded from the csv for the head, neck, and twist joints
        public static Dictionary<string, Dictionary<string, List<object>>> ModelRots;

        /// <summary>
        /// This is set only after every field above has been assigned.
        /// </summary>
        public static bool AnimationLoaded = false;

        /// <summary>
        /// It is set when the path is null or empty, or when reading or parsing the file throws.
        /// </summary>
        public static bool AnimationFailed = false;

        public static void ReadAnimCurves(string path)
        {
            AnimationLoaded = false;
            AnimationFailed = false;
            // Both flags are cleared before the thread starts, so a waiter never sees the result
            // of the previous run.
            new Thread(() =>
            {
                try
                {
                    ReadTextFile(path);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    AnimationFailed = true;
                }
            }).Start();
        }

        /// <summary>
        /// Read Document
        /// </summary>
        private static void ReadTextFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                AnimationFailed = true;
                return;
            }
            // A missing file throws here; the thread in ReadAnimCurves then sets AnimationFailed.
            StreamReader readStream = new StreamReader(path);

            string line;

            Dictionary<string, List<float>> valuesDict = new Dictionary<string, List<float>>();
            Dictionary<string, List<long>> timeStampsDict = new Dictionary<string, List<long>>();
            List<string> keysList = new List<string>();
            List<long> timeStampsList = new List<long>();

            #region Create rot values

            // For each joint, the X, Y, Z and k lists grow together, so they always have equal
            // length. k holds the key time of each sample.
            Dictionary<string, Dictionary<string, List<object>>> ModelRotsOut = new Dictionary<string, Dictionary<string, List<object>>>()
                {
                    {
                        "head", new Dictionary<string, List<object>>()
                        {
                            {"X", new List<object>()},
                            {"Y", new List<object>()},
                            {"Z", new List<object>()},
                            {"k", new List<object>()}
                        }
                    },
                    {
                        "neck", new Dictionary<string, List<object>>()
                        {
                            {"X", new List<object>()},
                            {"Y", new List<object>()},
                            {"Z", new List<object>()},
                            {"k", new List<object>()}
                        }
                    },
                    {
                        "twist", new Dictionary<string, List<object>>()
                        {
                            {"X", new List<object>()},
                            {"Y", new List<object>()},
                            {"Z", new List<object>()},
                            {"k", new List<object>()}
                        }
                    }
                };

            #endregion

            Dictionary<string, Dictionary<string, List<object>>> modelRotsDict = ModelRotsOut;

            while ((line = readStream.ReadLine()) != null)
            {
                if (line != string.Empty)
                {
                    string[] lineSplit = line.Split(',');

                    // Rotation rows are: localRotation, joint, x, y, z, weight, seconds. All other
                    // rows are: name, value, seconds.
                    bool isLocalRotation = (!string.IsNullOrEmpty(lineSplit[0]) && lineSplit[0] == "localRotation");

                    if (isLocalRotation)
                    {
                        // Rows for joints other than head, neck and twist are dropped.
                        if (modelRotsDict.ContainsKey(lineSplit[1]))
                        {
                            // Seconds are multiplied by 46186158000 and floored, so 0.5 gives
                            // 23093079000. decimal.Parse and float.Parse use the invariant culture.
                            string key = lineSplit[1];

                            //convert seconds to keytime units
                            long timeStamp = Convert.ToInt64(Math.Floor(decimal.Parse(lineSplit[6], CultureInfo.InvariantCulture) * 46186158000));

                            //collect all valid keys in an array for comparison to the morph target animations
                            timeStampsList.Add(timeStamp);

                            //get percent
                            float percent = (float.Parse(lineSplit[5], CultureInfo.InvariantCulture) * 100);

                            //calculate euler value of joints, with 
                            //negated y and z rotations
                            float x = float.Parse(lineSplit[2], CultureInfo.InvariantCulture) * percent;
                            // Each component is multiplied by weight × 100, so x 0.2 with weight
                            // 0.5 gives 0.2 × 50 = 10. Y and Z are also negated.
                            float y = -1 * float.Parse(lineSplit[3], CultureInfo.InvariantCulture) * percent;
                            float z = -1 * float.Parse(lineSplit[4], CultureInfo.InvariantCulture) * percent;

                            // Rotation samples are kept even when a time repeats, unlike morph
                            // target keys.
                            modelRotsDict[key]["X"].Add(x);
                            modelRotsDict[key]["Y"].Add(y);
                            modelRotsDict[key]["Z"].Add(z);
                            modelRotsDict[key]["k"].Add(timeStamp);
                        }
                    }
                    else
                    {
                        //key name
                        string key = lineSplit[0];
                        //get curve value
                        float value = float.Parse(lineSplit[1], CultureInfo.InvariantCulture) * 100;
                        //convert seconds to keytime units
                        long timeStamp = Convert.ToInt64(Math.Floor(decimal.Parse(lineSplit[2], CultureInfo.InvariantCulture) * 46186158000));

                        //collect all valid keys in an array for comparison to the morph target animations
                        timeStampsList.Add(timeStamp);

                        //add keytimestamps to timestamp dict, and values to floatdicts
                        //also create new array for this key name
                        if (keysList.Contains(key))
                        {
                            // When a time repeats for the same key, the first value is kept and
                            // later ones are dropped, so times and values stay index-aligned.
                            if (!timeStampsDict[key].Contains(timeStamp))
                            {

                                timeStampsDict[key].Add(timeStamp);
                                valuesDict[key].Add(value);
                            }
                        }
                        else
                        {
                            //populate key - array pairings in the dictionary
                            keysList.Add(key);
                            // A new key starts a pair of lists that each hold its first sample.
                            List<long> timeStamps = new List<long> { timeStamp };
                            timeStampsDict.Add(key, timeStamps);
                            List<float> curveValues = new List<float> { value };
                            valuesDict.Add(key, curveValues);
                        }
                    }
                }
            }

            BlendShapeList = keysList;

            // Distinct keeps first-seen order, so KeyStart and KeyEnd are the first and last times
            // in file order, not the minimum and maximum unless the rows are sorted. With no data
            // rows the list is empty, and this indexing throws before AnimationLoaded is set.
            timeStampsList = timeStampsList.Distinct().ToList();
            KeyStart = timeStampsList[0];
            KeyEnd = timeStampsList[timeStampsList.Count - 1];

            KeyTimes = timeStampsDict;
            KeyTimeValues = valuesDict;
            ModelRots = modelRotsDict;

            // This is set last, so waiters see every field already assigned.
            AnimationLoaded = true;
        }

        public static void Reset()
        {
            // The flags, KeyStart and KeyEnd are not cleared here.
            BlendShapeList = null;
            ModelRots = null;
            KeyTimes = null;
            KeyTimeValues = null;
            ModelRots = null;
        }
    }
}
