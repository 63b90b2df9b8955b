/*
 * Interface for items set up from a TimelineTrack through one method.
 */
using Aquifer.Flow.UI;

namespace Aquifer.BelvoLio.Studio.UI
{
    public interface IToolboxSelectionItem
    {
        void Initialize(TimelineTrack track);
    }
}
