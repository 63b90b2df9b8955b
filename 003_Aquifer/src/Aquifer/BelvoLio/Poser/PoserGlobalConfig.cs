/*
 * Project-wide poser defaults reached through PoserManager.Config: the avatar mask for each
 * subpose part, the blackboard widget prefabs, and the fallback character config, smart animation
 * and part ids for new biped characters. The two lookups scan their lists in order and return the
 * first match, or null when nothing matches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    public class PoserGlobalConfig : ScriptableObject
    {
        /// <summary>
        /// One mask per part id; if two entries share a part, GetDefaultMaskForSubpose only ever
        /// finds the first.
        /// </summary>
        [System.Serializable]
        public class SubposeMask
        {
            [EnumeratedString(Category = "SubposeParts")]
            public int Part;
            public AvatarMask Mask;
        }

        [Space]
        [Header("Poser default settings")]
        [Tooltip("The masks to use when blending subposes into a final character pose")]
        public SubposeMask[] DefaultSubposeMasks;

        /// <summary>
        /// Entries are matched by the Kind of a BlackboardWidget component on the prefab root;
        /// prefabs without that component are skipped.
        /// </summary>
        [Tooltip("Which blackboard widget prefabs to show for each type")]
        public List<GameObject> DefaultBlackboardWidgets;
        
        [Space]
        [Header("Biped character default settings")]

        [Tooltip("Which character config should be used when a new one is not created for the character being brought into the tool")]
        public PoserCharacterConfig BipedDefaultCharacterConfig;
        [Tooltip("A default smart animation to use if no track data is present in the timeline")]
        public SmartAnimation DefaultSmartAnimation;
        [EnumeratedString(Category = "SubposeParts")]
        [Tooltip("Which subpose parts should a new bipedal character have associated with them")]
        public int[] BipedDefaultSubposeParts;
        [EnumeratedString(Category = "SubposeParts")]
        [Tooltip("Which subpose part is associated with the humanoid left arm limb")]
        public int BipedLeftArm;
        [EnumeratedString(Category = "SubposeParts")]
        [Tooltip("Which subpose part is associated with the humanoid right arm limb")]
        public int BipedRightArm;

        public AvatarMask GetDefaultMaskForSubpose(int part)
        {
            foreach (var mask in DefaultSubposeMasks)
            {
                if (mask.Part == part)
                {
                    return mask.Mask;
                }
            }
            return null;
        }
        
        /// <summary>
        /// GetComponent runs on each prefab until one matches, so list order decides which prefab
        /// wins when two share a kind.
        /// </summary>
        public GameObject GetDefaultBlackboardWidget(PoserBlackboard.ValueKind kind)
        {
            foreach (var widget in DefaultBlackboardWidgets)
            {
                var blackboardWidget = widget.GetComponent<BlackboardWidget>();
                if (blackboardWidget != null && blackboardWidget.Kind == kind)
                {
                    return widget;
                }
            }
            return null;
        }
    }
}
