/*
 * Holds one multiplier per facial blendshape, each between 0 and 1 in the inspector, and hands
 * them out by name through GetIndex. A value of 1 leaves any weight it multiplies unchanged, 0.5
 * halves it (80 becomes 40), and 0 removes it. Because every field defaults to 1, a new mask
 * changes nothing until some fields are lowered, and lowering a few fields mutes only those
 * shapes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Flow
{
    /// <summary>
    /// When provided to an EmoteData, the AssetLoader will always multiply the mask's value to that blendshape
    /// </summary>
    [CreateAssetMenu(fileName = "EmoteMask", menuName = "Data/Emote/EmoteMask")]
    public class EmoteMask : ScriptableObject
    {
        /// <summary>
        /// Range only limits the inspector slider. Code can still assign values outside 0 to 1,
        /// which would scale a weight up or flip its sign.
        /// </summary>
        [Header("Blendshapes")]
        [Range(0f, 1f)]
        public float BrowDownLeft = 1f;

        [Range(0f, 1f)]
        public float BrowDownRight = 1f;

        [Range(0f, 1f)]
        public float BrowInnerUp = 1f;  

        [Range(0f, 1f)]
        public float BrowOuterUpLeft = 1f;

        [Range(0f, 1f)]
        public float BrowOuterUpRight = 1f;

        /// <summary>
        /// CheekPuff has no side, unlike the squint pair that follows it, so it scales both cheeks
        /// together.
        /// </summary>
        [Range(0f, 1f)]
        public float CheekPuff = 1f;

        [Range(0f, 1f)]
        public float CheekSquintLeft = 1f;

        [Range(0f, 1f)]
        public float CheekSquintRight = 1f;

        /// <summary>
        /// The blink and gaze fields scale eyelid and eye-direction weights. Setting a blink field
        /// to 0 keeps the mask from passing any blink weight through on that side.
        /// </summary>
        [Range(0f, 1f)]
        public float EyeBlinkLeft = 1f;

        [Range(0f, 1f)]
        public float EyeBlinkRight = 1f;

        [Range(0f, 1f)]
        public float EyeLookDownLeft = 1f;

        [Range(0f, 1f)]
        public float EyeLookDownRight = 1f;

        [Range(0f, 1f)]
        public float EyeLookInLeft = 1f;

        [Range(0f, 1f)]
        public float EyeLookInRight = 1f;

        [Range(0f, 1f)]
        public float EyeLookOutLeft = 1f;
         
        [Range(0f, 1f)]
        public float EyeLookOutRight = 1f;

        [Range(0f, 1f)]
        public float EyeLookUpLeft = 1f;

        [Range(0f, 1f)]
        public float EyeLookUpRight = 1f;

        [Range(0f, 1f)]
        public float EyeSquintLeft = 1f;

        [Range(0f, 1f)]
        public float EyeSquintRight = 1f;
        
        [Range(0f, 1f)]
        public float EyeWideLeft = 1f;

        [Range(0f, 1f)]
        public float EyeWideRight = 1f;

        /// <summary>
        /// JawOpen and the mouth fields can be lowered together to quiet an emote's mouth shapes
        /// while its brows and eyes still play at full weight.
        /// </summary>
        [Range(0f, 1f)]
        public float JawForward = 1f;

        [Range(0f, 1f)]
        public float JawLeft = 1f;

        [Range(0f, 1f)]
        public float JawOpen = 1f;

        [Range(0f, 1f)]
        public float JawRight = 1f;

        /// <summary>
        /// The mouth fields are listed alphabetically here and in GetIndex; keeping the two lists
        /// in step makes a missing entry easy to spot.
        /// </summary>
        [Range(0f, 1f)]
        public float MouthClose = 1f;

        [Range(0f, 1f)]
        public float MouthDimpleLeft = 1f;

        [Range(0f, 1f)]
        public float MouthDimpleRight = 1f;

        [Range(0f, 1f)]
        public float MouthFrownLeft = 1f;

        [Range(0f, 1f)]
        public float MouthFrownRight = 1f;

        [Range(0f, 1f)]
        public float MouthFunnel = 1f;

        [Range(0f, 1f)]
        public float MouthLeft = 1f;

        [Range(0f, 1f)]
        public float MouthLowerDownLeft = 1f;

        [Range(0f, 1f)]
        public float MouthLowerDownRight = 1f;

        [Range(0f, 1f)]
        public float MouthPressLeft = 1f;

        [Range(0f, 1f)]
        public float MouthPressRight = 1f;

        [Range(0f, 1f)]
        public float MouthPucker = 1f;

        [Range(0f, 1f)]
        public float MouthRight = 1f;

        [Range(0f, 1f)]
        public float MouthRollLower = 1f;

        [Range(0f, 1f)]
        public float MouthRollUpper = 1f;

        [Range(0f, 1f)]
        public float MouthShrugLower = 1f;

        [Range(0f, 1f)]
        public float MouthShrugUpper = 1f;

        [Range(0f, 1f)]
        public float MouthSmileLeft = 1f;

        [Range(0f, 1f)]
        public float MouthSmileRight = 1f;

        [Range(0f, 1f)]
        public float MouthStretchLeft = 1f;

        [Range(0f, 1f)]
        public float MouthStretchRight = 1f;

        [Range(0f, 1f)]
        public float MouthUpperUpLeft = 1f;

        [Range(0f, 1f)]
        public float MouthUpperUpRight = 1f;

        /// <summary>
        /// Nose and tongue shapes close the list; TongueOut, like JawOpen, has no left or right
        /// variant.
        /// </summary>
        [Range(0f, 1f)]
        public float NoseSneerLeft = 1f;

        [Range(0f, 1f)]
        public float NoseSneerRight = 1f;

        [Range(0f, 1f)]
        public float TongueOut = 1f;

        /// <summary>
        /// Reads the fields at call time. A returned dictionary reflects the asset as it was then
        /// and does not update when fields change afterwards.
        /// </summary>
        public Dictionary<string, float> GetIndex()
        {
            // A new dictionary is built on every call, so callers may edit or keep the result
            // without affecting the asset or other callers.
            Dictionary<string, float> blendshapeIndex = new Dictionary<string, float>();
            // Keys are the field names with the first letter lowercased, so BrowDownLeft gives
            // "browDownLeft". The default string comparer is case-sensitive, so looking up
            // "BrowDownLeft" finds nothing.
            blendshapeIndex.Add("browDownLeft", BrowDownLeft);
            blendshapeIndex.Add("browDownRight", BrowDownRight);
            blendshapeIndex.Add("browInnerUp", BrowInnerUp);
            blendshapeIndex.Add("browOuterUpLeft", BrowOuterUpLeft);
            blendshapeIndex.Add("browOuterUpRight", BrowOuterUpRight);
            blendshapeIndex.Add("cheekPuff", CheekPuff);
            blendshapeIndex.Add("cheekSquintLeft", CheekSquintLeft);
            blendshapeIndex.Add("cheekSquintRight", CheekSquintRight);
            blendshapeIndex.Add("eyeBlinkLeft", EyeBlinkLeft);
            blendshapeIndex.Add("eyeBlinkRight", EyeBlinkRight);
            blendshapeIndex.Add("eyeLookDownLeft", EyeLookDownLeft);
            blendshapeIndex.Add("eyeLookDownRight", EyeLookDownRight);
            blendshapeIndex.Add("eyeLookInLeft", EyeLookInLeft);
            blendshapeIndex.Add("eyeLookInRight", EyeLookInRight);
            blendshapeIndex.Add("eyeLookOutLeft", EyeLookOutLeft);
            blendshapeIndex.Add("eyeLookOutRight", EyeLookOutRight);
            blendshapeIndex.Add("eyeLookUpLeft", EyeLookUpLeft);
            blendshapeIndex.Add("eyeLookUpRight", EyeLookUpRight);
            blendshapeIndex.Add("eyeSquintLeft", EyeSquintLeft);
            blendshapeIndex.Add("eyeSquintRight", EyeSquintRight);
            blendshapeIndex.Add("eyeWideLeft", EyeWideLeft);
            blendshapeIndex.Add("eyeWideRight", EyeWideRight);
            blendshapeIndex.Add("jawForward", JawForward);
            blendshapeIndex.Add("jawLeft", JawLeft);
            blendshapeIndex.Add("jawOpen", JawOpen);
            blendshapeIndex.Add("jawRight", JawRight);
            blendshapeIndex.Add("mouthClose", MouthClose);
            blendshapeIndex.Add("mouthDimpleLeft", MouthDimpleLeft);
            blendshapeIndex.Add("mouthDimpleRight", MouthDimpleRight);
            blendshapeIndex.Add("mouthFrownLeft", MouthFrownLeft);
            blendshapeIndex.Add("mouthFrownRight", MouthFrownRight);
            blendshapeIndex.Add("mouthFunnel", MouthFunnel);
            blendshapeIndex.Add("mouthLeft", MouthLeft);
            blendshapeIndex.Add("mouthLowerDownLeft", MouthLowerDownLeft);
            blendshapeIndex.Add("mouthLowerDownRight", MouthLowerDownRight);
            blendshapeIndex.Add("mouthPressLeft", MouthPressLeft);
            blendshapeIndex.Add("mouthPressRight", MouthPressRight);
            blendshapeIndex.Add("mouthPucker", MouthPucker);
            blendshapeIndex.Add("mouthRight", MouthRight);
            blendshapeIndex.Add("mouthRollLower", MouthRollLower);
            blendshapeIndex.Add("mouthRollUpper", MouthRollUpper);
            blendshapeIndex.Add("mouthShrugLower", MouthShrugLower);
            blendshapeIndex.Add("mouthShrugUpper", MouthShrugUpper);
            blendshapeIndex.Add("mouthSmileLeft", MouthSmileLeft);
            blendshapeIndex.Add("mouthSmileRight", MouthSmileRight);
            blendshapeIndex.Add("mouthStretchLeft", MouthStretchLeft);
            blendshapeIndex.Add("mouthStretchRight", MouthStretchRight);
            blendshapeIndex.Add("mouthUpperUpLeft", MouthUpperUpLeft);
            blendshapeIndex.Add("mouthUpperUpRight", MouthUpperUpRight);
            blendshapeIndex.Add("noseSneerLeft", NoseSneerLeft);
            blendshapeIndex.Add("noseSneerRight", NoseSneerRight);
            blendshapeIndex.Add("tongueOut", TongueOut);
            // Returns 52 entries, one per field. Add throws on a repeated key, so a field added to
            // the class needs exactly one new, unique line here before callers can see it.
            return blendshapeIndex;

        }
    }
}
