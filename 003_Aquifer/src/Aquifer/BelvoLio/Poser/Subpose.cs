/*
 * Asset tying a body part index to an animation clip and IK target; Equals compares only
 * SubposeHash, so two separate assets with equal hashes count as equal.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Aquifer.BelvoLio.Poser
{
    public class Subpose : ScriptableObject, IEquatable<Subpose>
    {
        public string DisplayName;

        [EnumeratedString(Category = "SubposeParts")]
        public int Part;
        public AnimationClip Clip;
        public IKTarget IK;
        public AssetHash SubposeHash;
        public string[] QuickCreateTags;
        public bool ShouldDipIfSame = true;

        public bool Equals(Subpose other) {
            return SubposeHash.Equals(other.SubposeHash);
        }
    }
}
