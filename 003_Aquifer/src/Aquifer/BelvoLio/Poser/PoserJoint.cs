using Aquifer.Flow;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Each trailing comment names the rig bone that the joint stands for. The blank lines only
    /// group joints visually. Values are implicit from zero, so inserting or reordering members
    /// changes the number of every joint that follows.
    /// </summary>
    public enum PoserJoint
    {
        Hips,                       // Hips
        Head,                       // Upper Neck
        LeftShoulder,               // L Shoulder
        RightShoulder,              // R Shoulder
        LeftFootBall,               // L ForeFoot
        RightFootBall,              // R ForeFoot


        Chin,                       // Chin
        LeftEar,                    // L Ear
        RightEar,                   // R Ear
        Mouth,                      // Mouth Max, this maps to both chin and mouth_min mouth state
        LeftTemple,                 // L Temple
        RightTemple,                // R Temple
        HeadTop,                    // Upper HeadTop


        LeftHip,                    // L Thigh
        RightHip,                   // R Thigh
        LeftKnee,                   // L Shin
        RightKnee,                  // R Shin
        LeftToes,                   // L Foot
        RightToes,                  // R Foot
        Chest,                      // Upper Spine


        LeftElbow,                  // L Forearm
        RightElbow,                 // R Forearm
        LeftHand,                   // L Hand
        RightHand,                  // R Hand
    }
}
