/*
 * Forwards category lookups to the enumerated string asset of the currently loaded studio kit;
 * Categories lists the category names used as keys.
 */
using UnityEngine;

namespace Aquifer.BelvoLio.Studio
{
    public class EnumeratedStringManager : Singleton<EnumeratedStringManager>
    {
        public static class Categories
        {
            public const string AnimationTags = "AnimationTags";
            public const string CameraTags = "CameraTags";
            public const string AnimationCategories = "AnimationCategories";
            public const string SubposeParts = "SubposeParts";
            public const string IKSolveGroup = "IKSolveGroup";
        }

        /// <summary>
        /// Re-read on each call, so switching kits switches the data. With no kit loaded it is null
        /// and the forwarded calls throw.
        /// </summary>
        private EnumeratedStringDB enumStringDB => AddressablesLoader.currentStudioKit == null ? null : AddressablesLoader.currentStudioKit.enumeratedStringDB;

        public string GetNameForTagIndex(string category, int tagIndex)
        {
            return enumStringDB.GetNameForTagIndex(category, tagIndex);
        }
        public int GetOptionCountForCategory(string category)
        {
            return enumStringDB.GetOptionCountForCategory(category);
        }


    }
}
