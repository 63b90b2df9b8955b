/*
 * Asset holding a list of AnimationData; ValidAnimationsForCharacter joins the lists of every
 * asset in a character's SharedAnimations.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Flow
{
	[CreateAssetMenu(fileName = "SharedAnimationData", menuName = "Data/SharedAnimationData")]
	public class SharedAnimationData : ScriptableObject
	{
        public List<AnimationData> Animations;

        public static List<AnimationData> ValidAnimationsForCharacter(Character character)
        {
            // A new list is built on each call, in SharedAnimations order; duplicates are kept,
            // and a null Animations list makes AddRange throw.
            var animationsForCharacter = new List<AnimationData>();
            foreach (SharedAnimationData sharedAnimationData in character.SharedAnimations)
            {
                animationsForCharacter.AddRange(sharedAnimationData.Animations);
            }
            return animationsForCharacter;
        }
    }
}
