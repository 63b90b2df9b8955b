/*
 * Holds developer toggles for IK, timeline live link and kit filtering in a ScriptableObject, plus
 * a static query API that other code calls to read them. In the shown code the queries return
 * fixed answers: every kit passes the filter, there are no filters, IK debug is off with index 0,
 * and iteration counts pass through unchanged. Overshoot, counterrotation and IK end rotation all
 * stay enabled. The static fields data, isDirty and lastLiveLinkObject hold the class's shared
 * state.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Aquifer.Flow;


namespace Aquifer.BelvoLio
{
    public class DevToolkitSerialData : ScriptableObject
    {
        public bool LiveLinkTimelineAssets = false;
        public bool DisableOvershoot = false;
        public bool DisableCounterrotation = false;
        public bool ShowIKDebug = false;
        public List<string> FilterToKits = new List<string>();
        public int IKDebugIndex = -1;
        public bool DisableIKEndRotation = false;
        public int DebugIKSolverIterations = -1;
    }

    public static class DevToolkitRuntime
    {
        public static readonly string PrefsKey = "DevToolkitData";
        static DevToolkitSerialData data = null;
        static bool isDirty = false;

        static void EnsureDataPopulated()
        {
        }

        static UnityEngine.Object lastLiveLinkObject = null;
        /// <summary>
        /// Reads data, so data must be set before this runs; timeline selection is checked only
        /// while LiveLinkTimelineAssets is on.
        /// </summary>
        static void Update()
        {
            if (data.LiveLinkTimelineAssets)
            {
                CheckTimelineSelection();
            }
        }

        static void CheckTimelineSelection()
        {
        }

        /// <summary>
        /// Rebuilds IK solvers on every Character that FindObjectsOfType returns. By default that
        /// skips inactive objects, so toggle changes reach only active characters.
        /// </summary>
        public static void OnValueUpdated()
        {
            foreach (var character in UnityEngine.Object.FindObjectsOfType<Character>())
            {
                character.CreateIKSovlers();
            }
        }

        public static void MarkDirty()
        {
            isDirty = true;
        }

        public static bool isKitValidForFilters(string kitString)
        {
            return true;
        }

        public static List<string> GetFilterList()
        {
            return new List<string>();
        }

        public static bool HasFilters()
        {
            return false;
        }

        public static bool ShowIKDebug()
        {
            return false;
        }

        public static int GetIKDebugIndex()
        {
            return 0;
        }

        /// <summary>
        /// Returns defaultIterations unchanged, so callers keep their own solver iteration count.
        /// </summary>
        public static int GetIKDebugIterations(int defaultIterations)
        {
            return defaultIterations;
        }

        public static bool IsOvershootDisabled()
        {
            return false;
        }

        public static bool IsCounterrotationDisabled()
        {
            return false;
        }

        public static bool IsIkEndRotationDisabled()
        {
            return false;
        }

        public static void ClearTimeline()
        {
        }

        public static void CreateSmartAnimCSV()
        {
        }

        public static void CreateTagCsv(Character character, CharacterData characterData, AnimationData genPose)
        {
        }
        public static void UpdateTagsFromCsv(string csvFilePath, Character character, CharacterData characterData, AnimationData genPose)
        {
        }
    }
}
