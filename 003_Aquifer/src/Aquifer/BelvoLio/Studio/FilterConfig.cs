/*
 * Creatable asset listing body animation filter tags as integers, marked with the AnimationTags
 * category.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio.Studio
{
    [CreateAssetMenu(fileName = "FilterConfig", menuName = "Data/FilterConfig", order = 10001)]
    public class FilterConfig : ScriptableObject
    {
        [EnumeratedString(Category = "AnimationTags")]
        public List<int> BodyAnimationFilterTags;
    }
}
