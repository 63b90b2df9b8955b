/*
 * Data-free marker attribute, allowed on fields only and at most once per field.
 */
using UnityEngine;
using static Character;
using System;

namespace Aquifer.BelvoLio.Util
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class MuscleNameAttribute : PropertyAttribute
    {
        public MuscleNameAttribute()
        {
        }
    }
}
