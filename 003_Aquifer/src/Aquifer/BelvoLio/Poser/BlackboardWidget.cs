using UnityEngine;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using UnityEngine.UI;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Base class for blackboard widgets
    /// </summary>
    public class BlackboardWidget : MonoBehaviour
    {
        // Serialized in inspector to tell the Track Object how to instaniate the right widget
        public PoserBlackboard.ValueKind Kind;
        
        protected TrackObject parentTrackObject;
        protected PoserBlackboard parentBlackboard;

        protected BlackboardKey key;

        /// <summary>
        /// Stores context only; subclasses call this first, then fill in their UI.
        /// </summary>
        public virtual void Initialize(Character character, TrackObject trackObject, PoserBlackboard bb, BlackboardKey key)
        {
            parentTrackObject = trackObject;
            parentBlackboard = bb;
            this.key = key;
        }
        
        /// <summary>
        /// Should be called by all blackboard widgets after a value has been changed by the user
        /// </summary>
        protected void RebuildGraphAndFocus()
        {
            Singleton<AquiferTimelineController>.Instance.FocusTrackObject(parentTrackObject);
            Singleton<AquiferTimelineController>.Instance.OnUpdateTrack(true);
        }
    }
}
