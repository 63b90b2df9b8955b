/*
 * Holds per-character tuning for the poser as an asset: which subpose parts a skeleton exposes,
 * the curves for blending between two poses, and the curves and multipliers for hip dips, foot
 * steps, hand and hip overshoot, shoulder counterrotation and proportion corrections. Most values
 * are curves evaluated against a normalized blend time or a distance. Field initializers supply
 * defaults, so an instance made with ScriptableObject.CreateInstance is usable as is; PoserPoseJob
 * relies on this when a character has no config. Of these values, PoserPoseJob reads the shoulder
 * counterrotation multiplier and the two proportion-correction distances.
 */
using Aquifer;
using Aquifer.BelvoLio.Util;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    public class PoserCharacterConfig : ScriptableObject
    {
        /// <summary>
        /// Lets one curve drive several humanoid muscles at once; every name in MuscleNames shares
        /// the same Curve.
        /// </summary>
        [System.Serializable]
        public class MuscleInterpolationCurve
        {
            [MuscleName]
            public string[] MuscleNames;
            public AnimationCurve Curve;
        }

        /// <summary>
        /// Stored as integer ids picked in the inspector from the SubposeParts enumerated-string
        /// category, not as names.
        /// </summary>
        [EnumeratedString(Category = "SubposeParts")]
        [Tooltip("Which body parts are available for posing on this skeleton")]
        public int[] Parts;
        [EnumeratedString(Category = "SubposeParts")]
        [Tooltip("Which subpose should be considered when determining if the character should dip hips")]
        public int HipDipSubpose;

        private void OnValidate()
        {
        }

        /// <summary>
        /// The default is the identity line, so a blend time of 0.25 maps to a 0.25 blend weight
        /// until the curve is edited.
        /// </summary>
        [Header("Interpolation")]
        [Tooltip("The overall blend curve, controls timing of the total blending")]
        public AnimationCurve InterpolationCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [Tooltip("Curves relating to humanoid muscle values, muscles not in this list will be treated as a linear curve from (0, 0) to (1, 1). X represents the time through the clip, with 0 being the start of the transition and 1 being the end of the transition.  Y is how much of the second pose to blend, with 0 being 100% pose A and 1 being 100% pose B")]
        public System.Collections.Generic.List<MuscleInterpolationCurve> MuscleInterpolationCurves = new System.Collections.Generic.List<MuscleInterpolationCurve>();
        
        /// <summary>
        /// Between its two keys the default is linear, so a hip move of 0.015 m gives 0.5. With the
        /// curve's default clamping, moves under 0.01 m give 0 and moves over 0.02 m give 1.
        /// </summary>
        [Header("Hip Dip")]
        [Tooltip("How much the character's hip movement contributes to the hip dip. x is the distance moved in between poses, in meters/unity units. y = 0 means dip the hips by 0% of the hip dip curve. y = 1 means dip the hips to 100% of the height from the hip dip curve")]
        public AnimationCurve HipDipThresholdCurve = AnimationCurve.Linear(0.01f, 0.0f, 0.02f, 1.0f);
        /// <summary>
        /// The default is zero across the whole 0 to 1 range, so no dip happens until this curve is
        /// edited.
        /// </summary>
        [Tooltip("The curve to use for dipping the hips when changing weight from one leg to the other.  Time goes from 0 to 1 for the blend value between pose A and pose B, value is where the hips should be in relation to the height above where the actual animated value is")]
        public AnimationCurve HipDipCurve = AnimationCurve.Constant(0.0f, 1.0f, 0.0f);

        /// <summary>
        /// Same default ramp as the hip dip threshold: full lift from 0.02 m of foot travel and
        /// none below 0.01 m.
        /// </summary>
        [Header("Foot Stepping")]
        [Tooltip("How much the character's foot movement contributes to the step height. x is the distance moved in between poses, in meters/unity units. y = 0 means lift the foot 0% of the foot step curve. y = 1 means lift the foot to 100% of the height from the foot step curve")]
        public AnimationCurve FootStepThresholdCurve = AnimationCurve.Linear(0.01f, 0.0f, 0.02f, 1.0f);
        [Tooltip("If the foot is this much higher/lower, will not step, even if the step threshold is met")]
        public float FootHeightStepCancelThreshold = 0.01f;
        /// <summary>
        /// Defaults to a constant zero, so the foot is not lifted until the curve is edited; the
        /// secondary foot curve below has the same default.
        /// </summary>
        [Tooltip("The curve to use for the 'primary' foot (left if both are stepping, right if only the right foot is stepping) stepping in and out to prevent foot sliding.  Time goes from 0 to 1 for the blend value between pose A and pose B, value is where the foot should be in relation to the height above where the actual animated value is")]
        public AnimationCurve PrimaryFootStepCurve = AnimationCurve.Constant(0.0f, 1.0f, 0.0f);
        /// <summary>
        /// The identity default makes the foot follow the plain blend, so at time 0.5 it takes half
        /// of pose B.
        /// </summary>
        [Tooltip("The curve to use for sampling the 'primary' foot, used to only move the foot during the visuals of the step.  Time goes from 0 to 1 for the blend value between pose A and pose B, value is how much of pose A vs pose B to take 0 being 100% of pose A and 1.0 being 100% of pose B")]
        public AnimationCurve PrimaryFootStepSampleCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);

        [Tooltip("The curve to use for the 'secondary' foot (right if the left foot is stepping) stepping in and out to prevent foot sliding.  Time goes from 0 to 1 for the blend value between pose A and pose B, value is where the foot should be in relation to the height above where the actual animated value is")]
        public AnimationCurve SecondaryFootStepCurve = AnimationCurve.Constant(0.0f, 1.0f, 0.0f);
        [Tooltip("The curve to use for sampling the 'secondary' foot, used to only move the foot during the visuals of the step.  Time goes from 0 to 1 for the blend value between pose A and pose B, value is how much of pose A vs pose B to take 0 being 100% of pose A and 1.0 being 100% of pose B")]
        public AnimationCurve SecondaryFootStepSampleCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);

        /// <summary>
        /// The default slope is 100 strength per unit of distance, so a hand 0.5 units from its
        /// target gets a strength of 50.
        /// </summary>
        [Header("Hand Overshoot")]
        [Tooltip("The spring response curve for applying arm overshoots to the character's hand target positions.  Time is the distance from the target position, Value is the strength of the spring to apply.  A straight line with an upward slope is typical of an ideal real-life spring")]
        public AnimationCurve HandOvershootSpringCurve = AnimationCurve.Linear(0, 0, 100, 10000);
        /// <summary>
        /// The default is a straight line of slope 10, so a velocity of 2 gives a drag of 20.
        /// </summary>
        [Tooltip("The drag to apply to the hand target positions for applying overshoot, slows down the hand to prevent it from oscillating infinitely.  Time is the velocity of the hand, Value is the drag to apply.  A quadratic shape with upward slope is typical of real-life drag")]
        public AnimationCurve HandOvershootDragCurve = AnimationCurve.Linear(0, 0, 100, 1000);
        [Tooltip("The multiplier to apply to overshoot the hand position, higher values will exaggerate the overshoot effect more")]
        public float HandOvershootMultiplier = 1.0f;
        [Tooltip("The amount of times the hand should cross over the target position before we consider the overshoot done")]
        public int HandOvershootSnapbackCount = 2;

        /// <summary>
        /// Uses the same spring and drag defaults as the hand, but the overshoot multiplier
        /// defaults to 3. The Y multiplier of 0.5 halves vertical motion, so a 0.2 unit vertical
        /// overshoot becomes 0.1.
        /// </summary>
        [Header("Hip Overshoot")]
        [Tooltip("The spring response curve for applying hip overshoots to the character's hip target positions.  Time is the distance from the target position, Value is the strength of the spring to apply.  A straight line with an upward slope is typical of an ideal real-life spring")]
        public AnimationCurve HipOvershootSpringCurve = AnimationCurve.Linear(0, 0, 100, 10000);
        [Tooltip("The drag to apply to the hip target positions for applying overshoot, slows down the hip to prevent it from oscillating infinitely.  Time is the velocity of the hip, Value is the drag to apply.  A quadratic shape with upward slope is typical of real-life drag")]
        public AnimationCurve HipOvershootDragCurve = AnimationCurve.Linear(0, 0, 100, 1000);
        [Tooltip("The multiplier to apply to overshoot the hip position, higher values will exaggerate the overshoot effect more")]
        public float HipOvershootMultiplier = 3.0f;
        [Tooltip("The multiplier to apply to the Y axis of the overshoot, lower values will move the hips up and down during overshoot less, a value of 1 takes 100% of the Y component of the overshoot")]
        public float HipOvershootYMultiplier = 0.5f;
        [Tooltip("The amount of times the hips should cross over the target position before we consider the overshoot done")]
        public int HipOvershootSnapbackCount = 2;

        /// <summary>
        /// PoserPoseJob multiplies the head lean angle by this value and takes the absolute value
        /// of the product, so only its magnitude matters: a 10 degree lean with 1.5 gives a 15
        /// degree hand rotation, and -1.5 gives the same.
        /// </summary>
        [Header("Shoulder Counterrotation")]
        [Tooltip("Shoulder counterrotation multiplier in degrees, higher values will make the shoulders counterrotate more, 0 disables shoulder counterrotation")]
        public float ShoulderCounterrotationMultiplier = 1.0f;
        
        /// <summary>
        /// PoserPoseJob treats this as the full distance between the two foot balls and moves each
        /// foot to half of it from their midpoint, so 0.1 puts each foot 0.05 out.
        /// </summary>
        [Header("Proportion Corrections")]
        [Tooltip("Minimum foot spacing when a pose specifies to use it")]
        public float MinimumFootSpacing = 0.1f;
        /// <summary>
        /// PoserPoseJob uses this as a radius around the head position; a hand goal closer than
        /// this is pushed out along the same direction to exactly this distance.
        /// </summary>
        [Tooltip("Keeps the arms below the sholders, and away from the head - used for characters with big heads")]
        public float MinimumHeadDistance = 0.1f;
    }
}
