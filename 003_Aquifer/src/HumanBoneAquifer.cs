/*
 * Drives a rigged character from AR Foundation human body tracking. At Start, CreateBoneMapping
 * fills boneMapping, a 91-slot array indexed by the AquiferJoints values. It starts from a few
 * bones assigned in the inspector and walks down their child hierarchy, matching name substrings
 * and picking children that have children of their own. ApplyBodyPose then copies each tracked
 * joint's local pose from an ARHumanBody onto the transform in the matching slot, so the mapping
 * must be built before poses are applied. Slots that stay null are skipped, whether the joint has
 * no enum entry or the search did not find its bone.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

public class HumanBoneAquifer : MonoBehaviour
{
    /// <summary>
    /// Sets the number of slots in boneMapping and the number of entries ApplyBodyPose reads from
    /// body.joints, so the joints array must hold at least this many elements.
    /// </summary>
    const int k_NumSkeletonJoints = 91;

    /// <summary>
    /// Each value is used as an index into both boneMapping and ARHumanBody.joints, so renumbering
    /// one breaks the link between a tracked joint and its bone. Gaps in the numbering, among them
    /// 13, 14, 16, 17, 23, 28, 47, 48, 50 and 52 to 62, are joints that never get a bone and so are
    /// never posed.
    /// </summary>
    public enum AquiferJoints
    {
        Root = 0,
        Hips = 1,
        LeftUpLeg = 2,
        LeftLeg = 3,
        LeftFoot = 4,
        LeftToes = 5,
        LeftToesEnd = 6,

        RightUpLeg = 7,
        RightLeg = 8,
        RightFoot = 9,
        RightToes = 10,
        RightToesEnd = 11,
        Spine1 = 12,
        Spine2 = 15,
        Spine3 = 18,
        LeftShoulder1 = 19,
        LeftArm = 20,
        LeftForearm = 21,
        LeftHand = 22,
        LeftHandIndex1 = 24,
        LeftHandIndex2 = 25,
        LeftHandIndex3 = 26,
        LeftHandIndexEnd = 27,
        LeftHandMid1 = 29,
        LeftHandMid2 = 30,
        LeftHandMid3 = 31,
        LeftHandMidEnd = 32,
        LeftHandPinky1 = 34,
        LeftHandPinky2 = 35,
        LeftHandPinky3 = 36,
        LeftHandPinkyEnd = 37,
        LeftHandRing1 = 39,
        LeftHandRing2 = 40,
        LeftHandRing3 = 41,
        LeftHandRingEnd = 42,
        LeftHandThumb1 = 44,
        LeftHandThumb2 = 45,
        LeftHandThumbEnd = 46,
        Neck3 = 49,
        Head = 51,
        RightShoulder1 = 63,
        RightArm = 64,
        RightForearm = 65,
        RightHand = 66,
        RightHandIndex1 = 68,
        RightHandIndex2 = 69,
        RightHandIndex3 = 70,
        RightHandIndexEnd = 71,
        RightHandMid1 = 73,
        RightHandMid2 = 74,
        RightHandMid3 = 75,
        RightHandMidEnd = 76,
        RightHandPinky1 = 78,
        RightHandPinky2 = 79,
        RightHandPinky3 = 80,
        RightHandPinkyEnd = 81,
        RightHandRing1 = 83,
        RightHandRing2 = 84,
        RightHandRing3 = 85,
        RightHandRingEnd = 86,
        RightHandThumb1 = 88,
        RightHandThumb2 = 89,
        RightHandThumbEnd = 90
    }

    /// <summary>
    /// Goes into slot 0 as it is; no child search starts from it.
    /// </summary>
    [SerializeField]
    Transform root;

    /// <summary>
    /// Starting point of the spine search; if unassigned, the hips slot and all three spine slots
    /// stay empty.
    /// </summary>
    [SerializeField]
    Transform hips;

    /// <summary>
    /// Fills the LeftUpLeg slot, and the lower leg is looked up among its children.
    /// </summary>
    [SerializeField]
    Transform leftLeg;

    [SerializeField]
    Transform rightLeg;

    /// <summary>
    /// Fills RightShoulder1; the arm and forearm are found beneath it.
    /// </summary>
    [SerializeField]
    Transform rightShoulder;

    [SerializeField]
    Transform leftShoulder;

    /// <summary>
    /// Fills the RightHand slot, and its direct children are searched for finger chains.
    /// </summary>
    [SerializeField]
    Transform rightHand;

    [SerializeField]
    Transform leftHand;


    /// <summary>
    /// A null entry means the joint is not mapped. CreateBoneMapping only writes the slots it finds
    /// and never clears the array, so entries from an earlier call persist.
    /// </summary>
    Transform[] boneMapping = new Transform[k_NumSkeletonJoints];

    /// <summary>
    /// The mapping is built once here, so ApplyBodyPose called before this Start finds every slot
    /// null and moves nothing.
    /// </summary>
    void Start()
    {
        CreateBoneMapping();
    }

    /// <summary>
    /// Copies the local position and rotation of every mapped tracked joint onto its bone. The
    /// offset is added to every joint's local position, not only the root's: a joint at local (0.1,
    /// 0, 0) with offset (0, 1, 0) ends up at (0.1, 1, 0). With ignoreRoot true, slot 0 keeps
    /// whatever pose it already had.
    /// </summary>
    public void ApplyBodyPose(ARHumanBody body, Vector3 offset, bool ignoreRoot = false)
    {
        var arHumanBodyJointsNative = body.joints;
        // A joints array that was never allocated makes the whole call a no-op.
        if (!arHumanBodyJointsNative.IsCreated)
            return;

        for (int i = 0; i < k_NumSkeletonJoints; i++)
        {
            if (i == 0 && ignoreRoot)
            {
                continue;
            }
            var joint = arHumanBodyJointsNative[i];

            var jointTransform = boneMapping[i];

            // Covers both enum gaps and bones the hierarchy search did not find.
            if (jointTransform != null)
            {
                // localPose goes straight into localPosition and localRotation, so the result
                // depends on each mapped bone's parent in the rig matching its parent joint in the
                // tracked skeleton.
                jointTransform.transform.localPosition = joint.localPose.position + offset;
                jointTransform.transform.localRotation = joint.localPose.rotation;
            }
        }
    }

    void Update()
    {

    }
    /// <summary>
    /// Fills slots in a fixed order: root, hips and spine, legs, arms, hands. Each helper runs on
    /// its own and logs with Debug.Log when a bone is missing, so a failure in one does not stop
    /// the later ones. The method is public and can be re-run after changing the rig, but it does
    /// not empty the array first.
    /// </summary>
    public void CreateBoneMapping()
    {
        boneMapping[(int)AquiferJoints.Root] = root;
        CreateHipAndSpine();
        CreateLegs();
        CreateArms();
        CreateHands();
    }

    /// <summary>
    /// Spine1 is the first child of hips whose lowercased name contains "spine". Spine2 and Spine3
    /// are each the first child of the previous spine bone that has children of its own. Example:
    /// Spine1 with children [Marker (0 children), Chest (2 children)] gives Spine2 = Chest.
    /// </summary>
    void CreateHipAndSpine()
    {
        if (hips == null)
        {
            Debug.Log("No Hips found, assign it in inspector");
            return;
        }
        boneMapping[(int)AquiferJoints.Hips] = hips;
        for (int i = 0; i < hips.childCount; i++)
        {
            // ToLower makes the match case-insensitive, so "Spine" or "Spine_01" both qualify; the
            // first match wins and ends the loop.
            if (hips.GetChild(i).name.ToLower().Contains("spine"))
            {
                boneMapping[(int)AquiferJoints.Spine1] = hips.GetChild(i);
                break;
            }
        }
        // Spine2 and Spine3 are only searched once Spine1 exists; returning here leaves both null.
        if (boneMapping[(int)AquiferJoints.Spine1] == null)
        {
            Debug.Log("No Spine1 found");
            return;
        }

        var spine = boneMapping[(int)AquiferJoints.Spine1];
        for (int i = 0; i < spine.childCount; i++)
        {
            // Requiring children picks the bone that continues the chain over any leaf child at
            // the same level.
            if (spine.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.Spine2] = spine.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.Spine2] == null)
        {
            Debug.Log("No Spine2 found");
            return;
        }

        var spine2 = boneMapping[(int)AquiferJoints.Spine2];

        // No message is logged if Spine3 is not found; the slot simply stays null.
        for (int i = 0; i < spine2.childCount; i++)
        {
            if (spine2.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.Spine3] = spine2.GetChild(i);
                break;
            }
        }

    }

    /// <summary>
    /// Walks the left leg chain and then the right one, each as UpLeg, Leg, Foot, Toes, ToesEnd.
    /// Every missing-bone check returns from the whole method, so any gap in the left chain also
    /// leaves the entire right leg unmapped.
    /// </summary>
    void CreateLegs()
    {
        if (leftLeg == null)
        {
            Debug.Log("No Left Leg found, assign it in inspector");
            return;
        }
        boneMapping[(int)AquiferJoints.LeftUpLeg] = leftLeg;
        for (int i = 0; i < leftLeg.childCount; i++)
        {
            // The lower leg is the first child whose lowercased name contains "left", or "right"
            // on the other side, not the first child with children.
            if (leftLeg.GetChild(i).name.ToLower().Contains("left"))
            {
                boneMapping[(int)AquiferJoints.LeftLeg] = leftLeg.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.LeftLeg] == null)
        {
            Debug.Log("No Lef tLeg found");
            return;
        }
        var LeftLeg = boneMapping[(int)AquiferJoints.LeftLeg];
        // Foot and toes are each the first child that itself has children.
        for (int i = 0; i < LeftLeg.childCount; i++)
        {
            if (LeftLeg.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.LeftFoot] = LeftLeg.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.LeftFoot] == null)
        {
            Debug.Log("No Left Foot found");
            return;
        }
        var Leftfoot = boneMapping[(int)AquiferJoints.LeftFoot];
        for (int i = 0; i < Leftfoot.childCount; i++)
        {
            if (Leftfoot.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.LeftToes] = Leftfoot.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.LeftToes] == null)
        {
            Debug.Log("No Left Foot found");
            return;
        }

        var toesLeft = boneMapping[(int)AquiferJoints.LeftToes];
        // ToesEnd is the first child of the toes bone whatever its name. LeftToes was only
        // accepted for having children, so GetChild(0) always has an element here.
        boneMapping[(int)AquiferJoints.LeftToesEnd] = toesLeft.GetChild(0);

        // Reached only when the left chain is complete through ToesEnd.
        if (rightLeg == null)
        {
            Debug.Log("No Right Leg found, assign it in inspector");
            return;
        }
        boneMapping[(int)AquiferJoints.RightUpLeg] = rightLeg;
        for (int i = 0; i < rightLeg.childCount; i++)
        {
            if (rightLeg.GetChild(i).name.ToLower().Contains("right"))
            {
                boneMapping[(int)AquiferJoints.RightLeg] = rightLeg.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.RightLeg] == null)
        {
            Debug.Log("No Lef tLeg found");
            return;
        }
        var Rightleg = boneMapping[(int)AquiferJoints.RightLeg];
        for (int i = 0; i < Rightleg.childCount; i++)
        {
            if (Rightleg.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.RightFoot] = Rightleg.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.RightFoot] == null)
        {
            Debug.Log("No Right Foot found");
            return;
        }
        var Rightfoot = boneMapping[(int)AquiferJoints.RightFoot];
        for (int i = 0; i < Rightfoot.childCount; i++)
        {
            if (Rightfoot.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.RightToes] = Rightfoot.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.RightToes] == null)
        {
            Debug.Log("No Right Foot found");
            return;
        }

        var toesRight = boneMapping[(int)AquiferJoints.RightToes];
        // RightToes was likewise chosen for having children, so its first child exists.
        boneMapping[(int)AquiferJoints.RightToesEnd] = toesRight.GetChild(0);
    }

    /// <summary>
    /// Maps shoulder, arm and forearm on each side. The arm is the first child of the shoulder that
    /// has children, and the forearm is the first such child of the arm. Hands come from the
    /// leftHand and rightHand fields in CreateHands, not from this chain. As with the legs, an
    /// early return on the left side skips the right side entirely.
    /// </summary>
    void CreateArms()
    {
        if (leftShoulder == null)
        {
            Debug.Log("No Left Arm found, assign it in inspector");
            return;
        }
        boneMapping[(int)AquiferJoints.LeftShoulder1] = leftShoulder;
        for (int i = 0; i < leftShoulder.childCount; i++)
        {
            if (leftShoulder.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.LeftArm] = leftShoulder.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.LeftArm] == null)
        {
            Debug.Log("No Left Arm found");
            return;
        }

        var arm = boneMapping[(int)AquiferJoints.LeftArm];
        for (int i = 0; i < arm.childCount; i++)
        {
            if (arm.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.LeftForearm] = arm.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.LeftForearm] == null)
        {
            Debug.Log("No Left Fore arm found");
            return;
        }

        // Reached only when the left shoulder, arm and forearm were all found.
        if (rightShoulder == null)
        {
            Debug.Log("No Right Arm found, assign it in inspector");
            return;
        }
        boneMapping[(int)AquiferJoints.RightShoulder1] = rightShoulder;
        for (int i = 0; i < rightShoulder.childCount; i++)
        {
            if (rightShoulder.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.RightArm] = rightShoulder.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.RightArm] == null)
        {
            Debug.Log("No Right Arm found");
            return;
        }
        // Reuses the arm variable for the right side.
        arm = boneMapping[(int)AquiferJoints.RightArm];
        for (int i = 0; i < arm.childCount; i++)
        {
            if (arm.GetChild(i).childCount > 0)
            {
                boneMapping[(int)AquiferJoints.RightForearm] = arm.GetChild(i);
                break;
            }
        }
        if (boneMapping[(int)AquiferJoints.RightForearm] == null)
        {
            Debug.Log("No Right Fore arm found");
            return;
        }
    }

    /// <summary>
    /// For each hand, each direct child that has children is sorted by the first keyword its
    /// lowercased name contains, checked in the order index, mid, ring, pinky, thumb. Its chain is
    /// then followed through GetChild(0) at each level. Children that match no keyword or have no
    /// children are ignored. If several children match the same keyword, the later one overwrites
    /// the earlier slots, but deeper slots it cannot reach keep the earlier child's bones.
    /// </summary>
    void CreateHands()
    {
        if (leftHand == null)
        {
            Debug.Log("No Left Hand found, assign it in inspector");
            // A missing left hand returns before the right hand is handled, so the right hand is
            // only mapped when leftHand is assigned.
            return;
        }
        boneMapping[(int)AquiferJoints.LeftHand] = leftHand;
        for (int i = 0; i < leftHand.childCount; i++)
        {
            // Only children with children of their own are considered, so each first finger
            // segment always has a second.
            if (leftHand.GetChild(i).childCount > 0)
            {
                // Keyword order decides names that hold two keywords: a name containing both
                // "index" and "thumb" is treated as index. "mid" also matches names such as
                // "LeftHandMiddle1".
                if (leftHand.GetChild(i).name.ToLower().Contains("index"))
                {
                    boneMapping[(int)AquiferJoints.LeftHandIndex1] = leftHand.GetChild(i);
                    // ?.childCount gives a nullable int, and null compared with > 0 is false, so a
                    // missing bone just ends the chain at that depth.
                    if (boneMapping[(int)AquiferJoints.LeftHandIndex1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.LeftHandIndex2] = boneMapping[(int)AquiferJoints.LeftHandIndex1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.LeftHandIndex2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.LeftHandIndex3] = boneMapping[(int)AquiferJoints.LeftHandIndex2].GetChild(0);
                            if (boneMapping[(int)AquiferJoints.LeftHandIndex3]?.childCount > 0)
                            {
                                boneMapping[(int)AquiferJoints.LeftHandIndexEnd] = boneMapping[(int)AquiferJoints.LeftHandIndex3].GetChild(0);
                            }
                        }
                    }
                }
                else if (leftHand.GetChild(i).name.ToLower().Contains("mid"))
                {
                    boneMapping[(int)AquiferJoints.LeftHandMid1] = leftHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.LeftHandMid1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.LeftHandMid2] = boneMapping[(int)AquiferJoints.LeftHandMid1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.LeftHandMid2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.LeftHandMid3] = boneMapping[(int)AquiferJoints.LeftHandMid2].GetChild(0);
                            if (boneMapping[(int)AquiferJoints.LeftHandMid3]?.childCount > 0)
                            {
                                boneMapping[(int)AquiferJoints.LeftHandMidEnd] = boneMapping[(int)AquiferJoints.LeftHandMid3].GetChild(0);
                            }
                        }
                    }

                }
                else if (leftHand.GetChild(i).name.ToLower().Contains("ring"))
                {
                    boneMapping[(int)AquiferJoints.LeftHandRing1] = leftHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.LeftHandRing1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.LeftHandRing2] = boneMapping[(int)AquiferJoints.LeftHandRing1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.LeftHandRing2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.LeftHandRing3] = boneMapping[(int)AquiferJoints.LeftHandRing2].GetChild(0);
                            if (boneMapping[(int)AquiferJoints.LeftHandRing3]?.childCount > 0)
                            {
                                boneMapping[(int)AquiferJoints.LeftHandRingEnd] = boneMapping[(int)AquiferJoints.LeftHandRing3].GetChild(0);
                            }
                        }
                    }

                }
                else if (leftHand.GetChild(i).name.ToLower().Contains("pinky"))
                {
                    boneMapping[(int)AquiferJoints.LeftHandPinky1] = leftHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.LeftHandPinky1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.LeftHandPinky2] = boneMapping[(int)AquiferJoints.LeftHandPinky1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.LeftHandPinky2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.LeftHandPinky3] = boneMapping[(int)AquiferJoints.LeftHandPinky2].GetChild(0);
                            if (boneMapping[(int)AquiferJoints.LeftHandPinky3]?.childCount > 0)
                            {
                                boneMapping[(int)AquiferJoints.LeftHandPinkyEnd] = boneMapping[(int)AquiferJoints.LeftHandPinky3].GetChild(0);
                            }
                        }
                    }

                }
                else if (leftHand.GetChild(i).name.ToLower().Contains("thumb"))
                {
                    // The thumb has one level fewer: Thumb1, Thumb2, then ThumbEnd directly,
                    // matching the enum, which has no Thumb3.
                    boneMapping[(int)AquiferJoints.LeftHandThumb1] = leftHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.LeftHandThumb1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.LeftHandThumb2] = boneMapping[(int)AquiferJoints.LeftHandThumb1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.LeftHandThumb2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.LeftHandThumbEnd] = boneMapping[(int)AquiferJoints.LeftHandThumb2].GetChild(0);
                        }
                    }

                }
            }
        }

        // Reached even if no left finger was found; only a null leftHand field skips the right
        // hand.
        if (rightHand == null)
        {
            Debug.Log("No Right Hand found, assign it in inspector");
            return;
        }
        boneMapping[(int)AquiferJoints.RightHand] = rightHand;
        // Mirrors the left-hand search, filling the right-hand slots with the same keyword order
        // and depth rules.
        for (int i = 0; i < rightHand.childCount; i++)
        {
            if (rightHand.GetChild(i).childCount > 0)
            {
                if (rightHand.GetChild(i).name.ToLower().Contains("index"))
                {
                    boneMapping[(int)AquiferJoints.RightHandIndex1] = rightHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.RightHandIndex1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.RightHandIndex2] = boneMapping[(int)AquiferJoints.RightHandIndex1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.RightHandIndex2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.RightHandIndex3] = boneMapping[(int)AquiferJoints.RightHandIndex2].GetChild(0);
                            if (boneMapping[(int)AquiferJoints.RightHandIndex3]?.childCount > 0)
                            {
                                boneMapping[(int)AquiferJoints.RightHandIndexEnd] = boneMapping[(int)AquiferJoints.RightHandIndex3].GetChild(0);
                            }
                        }
                    }
                }
                else if (rightHand.GetChild(i).name.ToLower().Contains("mid"))
                {
                    boneMapping[(int)AquiferJoints.RightHandMid1] = rightHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.RightHandMid1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.RightHandMid2] = boneMapping[(int)AquiferJoints.RightHandMid1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.RightHandMid2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.RightHandMid3] = boneMapping[(int)AquiferJoints.RightHandMid2].GetChild(0);
                            if (boneMapping[(int)AquiferJoints.RightHandMid3]?.childCount > 0)
                            {
                                boneMapping[(int)AquiferJoints.RightHandMidEnd] = boneMapping[(int)AquiferJoints.RightHandMid3].GetChild(0);
                            }
                        }
                    }

                }
                else if (rightHand.GetChild(i).name.ToLower().Contains("ring"))
                {
                    boneMapping[(int)AquiferJoints.RightHandRing1] = rightHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.RightHandRing1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.RightHandRing2] = boneMapping[(int)AquiferJoints.RightHandRing1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.RightHandRing2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.RightHandRing3] = boneMapping[(int)AquiferJoints.RightHandRing2].GetChild(0);
                            if (boneMapping[(int)AquiferJoints.RightHandRing3]?.childCount > 0)
                            {
                                boneMapping[(int)AquiferJoints.RightHandRingEnd] = boneMapping[(int)AquiferJoints.RightHandRing3].GetChild(0);
                            }
                        }
                    }

                }
                else if (rightHand.GetChild(i).name.ToLower().Contains("pinky"))
                {
                    boneMapping[(int)AquiferJoints.RightHandPinky1] = rightHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.RightHandPinky1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.RightHandPinky2] = boneMapping[(int)AquiferJoints.RightHandPinky1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.RightHandPinky2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.RightHandPinky3] = boneMapping[(int)AquiferJoints.RightHandPinky2].GetChild(0);
                            if (boneMapping[(int)AquiferJoints.RightHandPinky3]?.childCount > 0)
                            {
                                boneMapping[(int)AquiferJoints.RightHandPinkyEnd] = boneMapping[(int)AquiferJoints.RightHandPinky3].GetChild(0);
                            }
                        }
                    }

                }
                else if (rightHand.GetChild(i).name.ToLower().Contains("thumb"))
                {
                    boneMapping[(int)AquiferJoints.RightHandThumb1] = rightHand.GetChild(i);
                    if (boneMapping[(int)AquiferJoints.RightHandThumb1]?.childCount > 0)
                    {
                        boneMapping[(int)AquiferJoints.RightHandThumb2] = boneMapping[(int)AquiferJoints.RightHandThumb1].GetChild(0);
                        if (boneMapping[(int)AquiferJoints.RightHandThumb2]?.childCount > 0)
                        {
                            boneMapping[(int)AquiferJoints.RightHandThumbEnd] = boneMapping[(int)AquiferJoints.RightHandThumb2].GetChild(0);
                        }
                    }

                }
            }
        }
    }
}
