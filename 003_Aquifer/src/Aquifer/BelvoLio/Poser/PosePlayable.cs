/*
 * Builds and drives the playable chain for one pose. Subpose clips feed a layer mixer, the mixer
 * feeds a script playable that runs the pose job, and that playable feeds the owning playable.
 * PrepareFrame keeps every clip at the owner's time, and Dispose releases the job. Initialize must
 * run first, since the other two use the fields it fills.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Aquifer.BelvoLio.Poser
{
    public class PosePlayable : PlayableBehaviour, IDisposable
    {
        public AnimationLayerMixerPlayable LayerMixer;
        public AnimationScriptPlayable PoseJobPlayable;

        private PoserPoseJob poseJob;
        private Dictionary<int, AnimationClipPlayable> subposePlayables;

        public void Initialize(PlayableGraph graph, Character character, Animator animator, Playable owner, Pose pose)
        {
            poseJob = new PoserPoseJob();
            poseJob.Initialize(character, pose.ShouldDoMinimumFeetSpacing, pose.ShouldDoMinArmHeadSpacing);
            PoseJobPlayable = AnimationScriptPlayable.Create(graph, this.poseJob, 1);
            owner.SetInputCount(1);
            graph.Connect(PoseJobPlayable, 0, owner, 0);
            owner.SetInputWeight(0, 1.0f);

            // One mixer layer per subpose, in array order; with every weight at 1, a later layer
            // overrides earlier ones on the bones its mask covers.
            LayerMixer = AnimationLayerMixerPlayable.Create(graph, pose.Subposes.Length);
            graph.Connect(LayerMixer, 0, PoseJobPlayable, 0);
            PoseJobPlayable.SetInputWeight(0, 1.0f);

            subposePlayables = new Dictionary<int, AnimationClipPlayable>();
            var glblCfg = Singleton<PoserManager>.Instance?.Config;
            for (int i = 0; i < pose.Subposes.Length; ++i)
            {
                Subpose subpose = pose.Subposes[i];
                AnimationClipPlayable clipPlayable = AnimationClipPlayable.Create(graph, subpose.Clip);
                // Keyed by subpose part, so two subposes with the same Part make Dictionary.Add
                // throw.
                subposePlayables.Add(subpose.Part, clipPlayable);
                graph.Connect(clipPlayable, 0, LayerMixer, i);
                LayerMixer.SetInputWeight(i, 1.0f);
                LayerMixer.SetLayerMaskFromAvatarMask((uint)i, glblCfg.GetDefaultMaskForSubpose(subpose.Part));
            }
        }

        public override void PrepareFrame(Playable playable, FrameData info)
        {
            base.PrepareFrame(playable, info);

            foreach (var subpose in this.subposePlayables)
            {
                // Copying the owner's time keeps all subpose clips sampling the same frame.
                subpose.Value.SetTime(playable.GetTime());
            }
        }

        public void Dispose()
        {
            poseJob.Dispose();
        }
    }
}
