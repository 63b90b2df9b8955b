// Stand-in for VoxelBusters.Utility (Cross Platform Native Plugins' helpers; the plugin can't be had here): the types
// the repo's demo classes name.
using System;
using UnityEngine;

namespace VoxelBusters.Utility
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumMaskFieldAttribute : PropertyAttribute
    {
        public EnumMaskFieldAttribute(Type enumType)
        {
            this.enumType = enumType;
        }

        public Type enumType { get; }
    }

    public class GUIScrollView : MonoBehaviour
    {
    }
}
