/*
 * Builds a graph of tagged nodes joined by prioritized edges and walks it to lay out a timed
 * sequence of objects. Generate seeds per-object use counts and repeat limits from the tag lists
 * and starts at the begin node. On each pass it draws a random candidate from the current node's
 * tags or the mood tags, records its start time and advances the clock by its length. After each
 * pass EvaluateNext takes the firing edge with the lowest Priority number and moves to its target,
 * optionally pre-generating that node's pool so a time-triggered edge can force the next pick.
 * Caller-supplied track items are slotted in at their own start times, and candidates that would
 * overlap them are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Aquifer;
using UnityEngine;
using Random = UnityEngine.Random;

public class TagStateMachine : ScriptableObject, ISerializationCallbackReceiver
{
    /// <summary>
    /// One candidate item: Object is what lands in the output, Duration, MinDuration and
    /// MaxDuration set how long it lasts, StartTime places caller-supplied track items, and the
    /// offset window is read by time-triggered edges.
    /// </summary>
    public class DurationObject
    {
        public float TimeOffsetMin;
        public float TimeOffsetMax;
        public float Duration;
        public float MinDuration;
        public float MaxDuration;
        public float StartTime;
        public System.Object Object;
        /// <summary>
        /// Counts as fixed when the spread is under 0.05 s; e.g. Min 3 and Max 3.04 is fixed, so
        /// Generate uses Duration instead of a random length.
        /// </summary>
        public bool IsFixedDuration => MaxDuration - MinDuration < 0.05f;
    }
    /// <summary>
    /// Repeat cap per minute of output; Generate scales it by totalDuration/60 and keeps it at 1 or
    /// more.
    /// </summary>
    public int MaxRepeatsPerMin = 3;

    public enum FloatListEdgeData
    {
        EmphasisTimes
    }

    public enum EdgeType
    {
        AlwaysTransition,
        TransitionAtEnd,
        TransitionAtTimes
    }

    /// <summary>
    /// Mutable walk state shared by Generate, EvaluateNext and the edges' CanTakeTransition; times
    /// are seconds from the start of the generated sequence.
    /// </summary>
    public class StateData
    {
        public Node CurrentNode;
        public float LastEvaluateTime;
        public float CurrentEvaluateTime;
        /// <summary>
        /// Set by Generate when one more item of the current length would pass totalDuration;
        /// TransitionAtEndEdge fires on it.
        /// </summary>
        public bool IsLastSelection;
        public DurationObject PreviousGeneration;
        public List<DurationObject> NextNodePossibleGeneration; //Only if the next node is pregenerated
        public DurationObject ForcedNextGeneration; //Only if the next node is pregenerated

        public List<float> GetFloatListParameterData(FloatListEdgeData dataType)
        {
            switch(dataType)
            {
                default:
                    var returnList = new List<float>();
                    return returnList;
            }
        }
    }

    /// <summary>
    /// Graph vertex; Id must be unique because GetNodeById returns null for duplicates. When
    /// UseMood is set, Generate and PregenerateNextObjects draw from the caller's mood tags instead
    /// of Tags.
    /// </summary>
    [Serializable]
        public class Node
    {
        public int Id;
        public bool UseMood;
        public int[] Tags;
    }

    /// <summary>
    /// Directed transition between node ids; when several edges from one node can fire, the lowest
    /// Priority wins. The base class never fires, so Connect and OnAfterDeserialize build a
    /// subclass chosen by EdgeType.
    /// </summary>
    [Serializable]
        public class Edge
    {
        public int FromId;
        public int ToId;
        public int Priority;
        public EdgeType EdgeType;
        public bool PreGenerateNextNode; //Used to determine if this transition needs to
                                         //be able to force a specific object from the 
                                         //next node generation table

        public Edge()
        {
        }

        /// <summary>
        /// Copies ids, priority and type so a loaded base Edge can be rebuilt as its subclass in
        /// OnAfterDeserialize.
        /// </summary>
        public Edge(Edge toCopy)
        {
            FromId = toCopy.FromId;
            ToId = toCopy.ToId;
            Priority = toCopy.Priority;
            EdgeType = toCopy.EdgeType;
        }

        /// <summary>
        /// Returns whether the walk may take this edge now; a non-null nextObjectUsed is the
        /// candidate the next pass must place.
        /// </summary>
        public virtual bool CanTakeTransition(StateData state, out DurationObject nextObjectUsed)
        {
            nextObjectUsed = null;
            return false;
        }
    }

    [Serializable]
        public class AlwaysTransitionEdge : Edge
    {
        public AlwaysTransitionEdge()
        {
        }

        public AlwaysTransitionEdge(Edge toCopy) : base(toCopy)
        {

        }

        /// <summary>
        /// Fires on every evaluation; SetUpBasic and TEMPSetUpIntroMiddleOutro give it priority
        /// int.MaxValue, so any other edge that can fire wins over it.
        /// </summary>
        public override bool CanTakeTransition(StateData state, out DurationObject nextObjectUsed)
        {
            nextObjectUsed = null;
            return true;
        }
    }

    [Serializable]
        public class TransitionAtEndEdge : Edge
    {
        public TransitionAtEndEdge()
        {
        }

        public TransitionAtEndEdge(Edge toCopy) : base(toCopy)
        {

        }

        /// <summary>
        /// Fires once Generate has flagged the last stretch of the sequence.
        /// </summary>
        public override bool CanTakeTransition(StateData state, out DurationObject nextObjectUsed)
        {
            nextObjectUsed = null;
            return state.IsLastSelection;
        }
    }

        /// <summary>
        /// Fires when the evaluation time reaches one of the listed times; it always pre-generates
        /// the target node's pool so it can hand back the candidate whose offset window covers that
        /// time.
        /// </summary>
        public class TransitionTimesEdge : Edge
    {
        //Transition happens when the current evaluate time crosses over any one of the times in this list
        [SerializeField] private FloatListEdgeData timesParameter;

        public TransitionTimesEdge()
        {
            PreGenerateNextNode = true;
        }

        public TransitionTimesEdge(Edge toCopy) : base(toCopy)
        {
            PreGenerateNextNode = true;
            // Only a source that is already a TransitionTimesEdge has a times parameter to copy; a
            // plain Edge leaves the default value.
            var typedToCopy = toCopy as TransitionTimesEdge;
            if(typedToCopy != null)
            {
                timesParameter = typedToCopy.timesParameter;
            }
        }

        /// <summary>
        /// In pre-generate mode a candidate matches when the time lies in (current + TimeOffsetMin,
        /// current + TimeOffsetMax]: current 10, time 12 and offsets 1..3 give 11 &lt; 12 &lt;= 13,
        /// so that candidate is returned to be forced. Otherwise the edge fires when the time lies
        /// in (LastEvaluateTime, CurrentEvaluateTime], e.g. last 8, current 12, time 10. The first
        /// match in list order wins.
        /// </summary>
        public override bool CanTakeTransition(StateData state, out DurationObject nextObjectUsed)
        {
            var timeList = state.GetFloatListParameterData(timesParameter);
            foreach(var time in timeList)
            {
                if (PreGenerateNextNode)
                {
                    // Reads the pool that EvaluateNext filled through the pregenerate function
                    // just before this call.
                    foreach (var durationObject in state.NextNodePossibleGeneration)
                    {
                        if (state.CurrentEvaluateTime + durationObject.TimeOffsetMin < time && 
                            state.CurrentEvaluateTime + durationObject.TimeOffsetMax >= time)
                        {
                            nextObjectUsed = durationObject;
                            return true;
                        }
                    }
                }
                else
                {
                    if (state.CurrentEvaluateTime >= time && state.LastEvaluateTime < time)
                    {
                        nextObjectUsed = null;
                        return true;
                    }
                }
            }
            nextObjectUsed = null;
            return false;
        }
    }

    
    /// <summary>
    /// Tag-and-number pair; TagMaxRepeats uses it to give the objects under a tag their own repeat
    /// limit.
    /// </summary>
    [Serializable]
        public class TaggedIntValue
    {
        public int Tag;
        public int Value;
    }

    /// <summary>
    /// Serialized graph; node ids are expected to be unique, and beginNodeId names the node where
    /// Begin starts.
    /// </summary>
    [SerializeField] private List<Node> nodes = new List<Node>();
    [SerializeField] private List<Edge> edges = new List<Edge>();
    [SerializeField] private int beginNodeId;

    /// <summary>
    /// Not serialized; OnAfterDeserialize rebuilds it as one past the highest node id so new nodes
    /// get unused ids.
    /// </summary>
    private int nextId = 0;

    /// <summary>
    /// Per-tag repeat limits read once at the start of Generate; only the first entry for a tag
    /// counts, and values of 0 or below are ignored.
    /// </summary>
    public TaggedIntValue[] TagMaxRepeats;

    public void OnBeforeSerialize()
    {
        //no-op
    }

    /// <summary>
    /// Unity serializes the edges list by its declared type, so loaded entries are plain Edge
    /// objects; the loop below swaps each one for the subclass named by its EdgeType so that
    /// CanTakeTransition can fire.
    /// </summary>
    public void OnAfterDeserialize()
    {
        if (nodes == null)
        {
            nextId = 0;
            return;
        }
        // Example: nodes with ids 0, 4 and 2 leave nextId at 5.
        foreach (var n in nodes)
        {
            if (n.Id >= nextId)
            {
                nextId = n.Id + 1;
            }
        }
        for (int i = 0; i < edges.Count; i++)
        {
            var edge = edges[i];
            // An entry whose EdgeType matches none of the three cases stays a base Edge and never
            // fires.
            switch(edge.EdgeType)
            {
                case EdgeType.AlwaysTransition:
                    edges[i] = new AlwaysTransitionEdge(edge);
                    break;
                case EdgeType.TransitionAtEnd:
                    edges[i] = new TransitionAtEndEdge(edge);
                    break;
                case EdgeType.TransitionAtTimes:
                    edges[i] = new TransitionTimesEdge(edge);
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the current counter and then advances it, so nodes added one after another get
    /// consecutive ids.
    /// </summary>
    private int GetNextId()
    {
        int myId = nextId;
        nextId++;
        return myId;
    }

    /// <summary>
    /// Adds a node with a fresh id and returns that id for use with Connect; the tags array
    /// reference is stored, not copied.
    /// </summary>
    public int AddNode(int[] tags, bool usesMoodTags)
    {
        var node = new Node()
        {
            Id = GetNextId(),
            Tags = tags,
            UseMood = usesMoodTags
        };
        nodes.Add(node);
        return node.Id;
    }

    /// <summary>
    /// Builds the edge subclass matching edgeType so it can fire without a deserialization pass;
    /// duplicate edges between the same nodes are accepted.
    /// </summary>
    public void Connect(int from, int to, int priority, EdgeType edgeType)
    {
        switch(edgeType)
        {
            case EdgeType.AlwaysTransition:
                var constructedEdge = new AlwaysTransitionEdge()
                {
                    FromId = from,
                    ToId = to,
                    Priority = priority,
                    EdgeType = edgeType
                };
                edges.Add(constructedEdge);
                break;
            case EdgeType.TransitionAtEnd:
                var transitionAtEndEdge = new TransitionAtEndEdge()
                {
                    FromId = from,
                    ToId = to,
                    Priority = priority,
                    EdgeType = edgeType
                };
                edges.Add(transitionAtEndEdge);
                break;
            case EdgeType.TransitionAtTimes:
                var transitionAtTimesEdge = new TransitionTimesEdge()
                {
                    FromId = from,
                    ToId = to,
                    Priority = priority,
                    EdgeType = edgeType
                };
                edges.Add(transitionAtTimesEdge);
                break;
        }
    }

    /// <summary>
    /// Starts a walk at beginNodeId with both times at 0; CurrentNode is null if that id is missing
    /// or held by more than one node.
    /// </summary>
    public StateData Begin()
    {
        return new StateData()
        {
            CurrentNode = GetNodeById(beginNodeId),
            IsLastSelection = false
        };
    }

    private Node GetNodeById(int id)
    {
        var filtered = nodes.Where(x => x.Id == id);
        if (filtered.Count() > 1)
        {
            Debug.LogError("More than one node with id in state machine");
            return null;
        }
        else if (filtered.Count() == 0)
        {
            return null;
        }
        else
        {
            return filtered.First();
        }
    }

    /// <summary>
    /// Collects outgoing edges in list order, and that order settles ties in EvaluateNext.
    /// </summary>
    private IReadOnlyList<Edge> GetEdgesFromCurrent(int currentId)
    {
        var list = new List<Edge>();
        foreach (var edge in edges)
        {
            if (edge.FromId == currentId)
            {
                list.Add(edge);
            }
        }
        return list;
    }

    /// <summary>
    /// Checks every outgoing edge of the current node; a firing edge replaces the current choice
    /// only with a strictly lower Priority, so among equals the first in list order wins. Example
    /// with TEMPSetUpIntroMiddleOutro: at the middle node the loop edge (int.MaxValue) always
    /// fires, but once IsLastSelection is set the at-end edge (0) also fires and wins.
    /// </summary>
    public bool EvaluateNext(ref StateData state, Func<int, List<DurationObject>> pregenerateFunction)
    {
        Edge chosenEdge = null;
        var edgeList = GetEdgesFromCurrent(state.CurrentNode.Id);
        foreach (var edge in edgeList)
        {
            // The pool is refilled per edge, so each pre-generating edge sees its own target's
            // candidates; the value left afterwards comes from the last such edge.
            if (edge.PreGenerateNextNode && pregenerateFunction != null)
            {
                state.NextNodePossibleGeneration = pregenerateFunction(edge.ToId);
            }

            if (edge.CanTakeTransition(state, out var nextObjUsed))
            {
                if (chosenEdge == null || edge.Priority < chosenEdge.Priority)
                {
                    // The chosen edge's forced candidate, or null, becomes the pick for the next
                    // pass in Generate.
                    state.ForcedNextGeneration = nextObjUsed;
                    chosenEdge = edge;
                }
            }
        }
        // No edge can fire: the walk stops, and Generate leaves its loop.
        if (chosenEdge == null)
        {
            return false;
        }
        else
        {
            state.CurrentNode = GetNodeById(chosenEdge.ToId);
            return true;
        }
    }

    /// <summary>
    /// Lists the candidates a node would offer, with the same tag or mood choice and repeat caps as
    /// Generate but without the back-to-back or track-overlap filters, so a time-triggered edge can
    /// pick one ahead of time. An object listed under several of the node's tags appears once per
    /// tag.
    /// </summary>
    private List<DurationObject> PregenerateNextObjects(ref Dictionary<int, List<DurationObject>> taggedObjects, ref List<int> moodTags, ref Dictionary<DurationObject, int> objsUsed, ref Dictionary<DurationObject, int> objSpecificRepeatLimit, ref int maxRepeats, ref StateData state, int nextNodeId)
    {
        var nextNodePossibleGeneration = new List<DurationObject>();
        var nextNode = GetNodeById(nextNodeId);
        
        if (nextNode.UseMood)
        {
            foreach (var moodTag in moodTags)
            {
                if (taggedObjects.ContainsKey(moodTag))
                {
                    foreach (var duration in taggedObjects[moodTag])
                    {
                        var isSpecific = objSpecificRepeatLimit.TryGetValue(duration, out var specMax);
                        // Generate seeds objsUsed with every object in taggedObjects, so this
                        // indexer lookup finds an entry.
                        if (objsUsed[duration] < maxRepeats)
                        {
                            if (!isSpecific || objsUsed[duration] < specMax)
                            {
                                nextNodePossibleGeneration.Add(duration);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            var nodeTags = nextNode.Tags;
            foreach (var tag in nodeTags)
            {
                if (taggedObjects.ContainsKey(tag))
                {
                    foreach (var duration in taggedObjects[tag])
                    {
                        var isSpecific = objSpecificRepeatLimit.TryGetValue(duration, out var specMax);
                        if (objsUsed[duration] < maxRepeats)
                        {
                            if (!isSpecific || objsUsed[duration] < specMax)
                            {
                                nextNodePossibleGeneration.Add(duration);
                            }
                        }
                    }
                }
            }
        }

        return nextNodePossibleGeneration;
    }

    /// <summary>
    /// Reports whether any node could draw at least one object. Nodes with Tags check those tags,
    /// and a mood node checks the mood tags only when its Tags is null.
    /// </summary>
    private bool CanProduceOutput(ref Dictionary<int, List<DurationObject>> taggedObjects, ref List<int> moodTags)
    {
        foreach (var node in nodes)
        {
            if (node.Tags != null)
            {
                var nodeTags = node.Tags;
                foreach (var tag in nodeTags)
                {
                    if (taggedObjects.ContainsKey(tag) && taggedObjects[tag] != null && taggedObjects[tag].Count > 0)
                    {
                        return true;
                    }
                }
            }
            else if(node.UseMood)
            {
                foreach (var tag in moodTags)
                {
                    if (taggedObjects.ContainsKey(tag) && taggedObjects[tag] != null && taggedObjects[tag].Count > 0)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns (start time, Object) pairs in output order, with totalDuration in seconds. When
    /// existingTrackDurations is given, its entries are removed from the caller's list as each
    /// becomes the pending item.
    /// </summary>
    public List<KeyValuePair<float, System.Object>> Generate(Aquifer.BelvoLio.RandomUtility.RandomHandle randomHandle,
                                                             Dictionary<int, List<DurationObject>> taggedObjects,
                                                             List<int> moodTags,
                                                             float totalDuration,
                                                             bool preventBackToBackDuplicates = true,
                                                             List<DurationObject> existingTrackDurations = null)
    {
        // Use count per object, shared across every tag it appears under; each object starts at 0,
        // so objects drawn from taggedObjects always have an entry.
        var objsUsed = new Dictionary<DurationObject, int>();                      
        var objSpecificRepeatLimit = new Dictionary<DurationObject, int>();                      
        // Example: MaxRepeatsPerMin 3 over 15 s gives 0.75, which rounds to 1; over 120 s it gives
        // 6.
        var maxRepeats = Mathf.Max(Mathf.RoundToInt(MaxRepeatsPerMin * (totalDuration / 60.0f)), 1);                     

        foreach(var taggedList in taggedObjects)
        {
            foreach (var duration in taggedList.Value)
            {
                if(!objsUsed.ContainsKey(duration))
                objsUsed.Add(duration, 0);
                if (TagMaxRepeats != null)
                {
                    // Only the first TagMaxRepeats entry for this tag is used, and only when its
                    // value is positive.
                    var repeatConstraint = TagMaxRepeats.Where(x => x.Tag == taggedList.Key);
                    if(repeatConstraint.Any() && repeatConstraint.First().Value > 0)
                    {
                        // An object under several limited tags keeps the largest limit; limits 2
                        // and 5 leave it at 5.
                        if (objSpecificRepeatLimit.ContainsKey(duration))
                        {
                            objSpecificRepeatLimit[duration] = Mathf.Max(repeatConstraint.First().Value, objSpecificRepeatLimit[duration]);
                        }
                        else
                        {
                            objSpecificRepeatLimit[duration] = repeatConstraint.First().Value;
                        }
                    }
                }
            }
        }

        // Computed once; when true, every pass pools each object from every tag instead of using
        // the current node's tags.
        var serializedCannotProduceOutput = !CanProduceOutput(ref taggedObjects, ref moodTags);

        int count = 0;
        // Read by the IsLastSelection check in the 0.25 s step until the first placed item sets a
        // real length.
        float currentGenerationDuration = 1f;
        var state = Begin();
        var returnList = new List<KeyValuePair<float, System.Object>>();
        DurationObject nextExistingTrack = null;
        var hadMatch = false;
        // Each pass places at most one item or pending track item, then lets EvaluateNext move the
        // node.
        while (state.CurrentEvaluateTime < totalDuration)
        {
            // Hard stop after 501 passes, so a graph that never advances time cannot loop forever.
            if(count > 500)
            {
                Debug.LogError("Infinite loop detected in state machine graph, bailing out of generation");
                break;
            }
            count++;

            // Takes the earliest remaining caller-supplied item as the pending one and removes it
            // from the caller's list; only one item is pending at a time.
            if(existingTrackDurations != null && nextExistingTrack == null && existingTrackDurations.Count > 0)
            {
                foreach(var dur in existingTrackDurations)
                {
                    if(nextExistingTrack == null || dur.StartTime < nextExistingTrack.StartTime)
                    {
                        nextExistingTrack = dur;
                    }
                }
                existingTrackDurations.Remove(nextExistingTrack);
            }

            var nextGenerationPotential = new List<DurationObject>();
            // Set when a candidate was held back by the total repeat cap, so an empty pool
            // raises the cap; a pool left empty by other rules lets time move on instead.
            var hitMaxTotalOnly = false;
            // A candidate forced by a time-triggered edge is used as is, skipping the repeat caps,
            // the duplicate rule and the overlap check.
            if (state.ForcedNextGeneration != null)
            {
                nextGenerationPotential.Add(state.ForcedNextGeneration);
                state.ForcedNextGeneration = null;
            }
            else if (serializedCannotProduceOutput)
            {
                foreach (var taggedList in taggedObjects)
                {
                    foreach (var duration in taggedList.Value)
                    {
                        var isSpecific = objSpecificRepeatLimit.TryGetValue(duration, out var specMax);
                        if (objsUsed[duration] < maxRepeats)
                        {
                            if (!isSpecific || objsUsed[duration] < specMax)
                            {
                                // The back-to-back rule compares by reference with the last placed
                                // item, which may also be a track item.
                                if (!preventBackToBackDuplicates || state.PreviousGeneration != duration)
                                {
                                    var noConflictWithTrackForGen = true;
                                    // Overlap check against the pending track item: a fixed item
                                    // needs its full Duration before the track starts, a variable
                                    // one only its MinDuration. Example: at time 10 with the track
                                    // at 14, a fixed Duration of 5 ends at 15 and is skipped.
                                    if (nextExistingTrack != null)
                                    {
                                        if(duration.IsFixedDuration)
                                        {
                                            if(state.CurrentEvaluateTime + duration.Duration > nextExistingTrack.StartTime)
                                            {
                                                noConflictWithTrackForGen = false;
                                            }
                                        }
                                        else
                                        {
                                            if(state.CurrentEvaluateTime + duration.MinDuration > nextExistingTrack.StartTime)
                                            {
                                                noConflictWithTrackForGen = false;
                                            }
                                        }
                                    }
                                    if(noConflictWithTrackForGen)
                                        nextGenerationPotential.Add(duration);
                                }
                            }
                        }
                        else
                        {
                            hitMaxTotalOnly = true;
                        }
                    }
                }
            }
            else 
            {
                // Mood nodes draw from the caller's mood tags and other nodes from their own Tags;
                // an object under several of these tags is added once per tag, which raises its
                // odds in the random pick.
                if(state.CurrentNode.UseMood)
                {
                    foreach(var moodTag in moodTags)
                    {
                        if (taggedObjects.ContainsKey(moodTag))
                        {
                            foreach(var duration in taggedObjects[moodTag])
                            {
                                var isSpecific = objSpecificRepeatLimit.TryGetValue(duration, out var specMax);
                                if (objsUsed[duration] < maxRepeats)
                                {
                                    if (!isSpecific || objsUsed[duration] < specMax)
                                    {
                                        if (!preventBackToBackDuplicates || state.PreviousGeneration != duration)
                                        {
                                            var noConflictWithTrackForGen = true;
                                            if (nextExistingTrack != null)
                                            {
                                                if(duration.IsFixedDuration)
                                                {
                                                    if(state.CurrentEvaluateTime + duration.Duration > nextExistingTrack.StartTime)
                                                    {
                                                        noConflictWithTrackForGen = false;
                                                    }
                                                }
                                                else
                                                {
                                                    if(state.CurrentEvaluateTime + duration.MinDuration > nextExistingTrack.StartTime)
                                                    {
                                                        noConflictWithTrackForGen = false;
                                                    }
                                                }
                                            }
                                            if(noConflictWithTrackForGen)
                                            {
                                                hitMaxTotalOnly = false;
                                                nextGenerationPotential.Add(duration);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    hitMaxTotalOnly = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (var tag in state.CurrentNode.Tags)
                    {
                        if (taggedObjects.ContainsKey(tag))
                        {
                            foreach (var duration in taggedObjects[tag])
                            {

                                var isSpecific = objSpecificRepeatLimit.TryGetValue(duration, out var specMax);
                                if (objsUsed[duration] < maxRepeats)
                                {
                                    if (!isSpecific || objsUsed[duration] < specMax)
                                    {
                                        if (!preventBackToBackDuplicates || state.PreviousGeneration != duration)
                                        {
                                            var noConflictWithTrackForGen = true;
                                            if (nextExistingTrack != null)
                                            {
                                                if(duration.IsFixedDuration)
                                                {
                                                    if(state.CurrentEvaluateTime + duration.Duration > nextExistingTrack.StartTime)
                                                    {
                                                        noConflictWithTrackForGen = false;
                                                    }
                                                }
                                                else
                                                {
                                                    if(state.CurrentEvaluateTime + duration.MinDuration > nextExistingTrack.StartTime)
                                                    {
                                                        noConflictWithTrackForGen = false;
                                                    }
                                                }
                                            }
                                            if(noConflictWithTrackForGen)
                                            {
                                                hitMaxTotalOnly = false;
                                                nextGenerationPotential.Add(duration);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    hitMaxTotalOnly = true;
                                }
                            }
                        }
                    }
                }

            }
            {
                // Empty pool: a pending track item is placed at its own StartTime, which may jump
                // the clock forward; otherwise the cap is raised if it was what held a candidate
                // back; if neither applies, nothing is placed on this pass.
                if (nextGenerationPotential.Count == 0)
                {
                    //Track handling
                    if(nextExistingTrack != null)
                    {
                        returnList.Add(new KeyValuePair<float, System.Object>(nextExistingTrack.StartTime, nextExistingTrack.Object));
                        state.PreviousGeneration = nextExistingTrack;
                        state.LastEvaluateTime = state.CurrentEvaluateTime;
                        currentGenerationDuration = nextExistingTrack.Duration;
                        // The clock resumes at the end of the track item; e.g. StartTime 30 and
                        // Duration 4 give 34, whatever the clock read before.
                        state.CurrentEvaluateTime = nextExistingTrack.StartTime + currentGenerationDuration;
                        state.IsLastSelection = (state.CurrentEvaluateTime + currentGenerationDuration) > totalDuration;
                        nextExistingTrack = null;
                        hadMatch = true;
                    }
                    else  if (hitMaxTotalOnly)
                    {
                        Debug.LogWarning("HIT MAX TOTAL OBJECT REPEATS, INCREASING REPEAT LIMIT FOR THIS GENERATION");
                        // Counted as a match, so the 0.25-second advance below is skipped and
                        // raising the cap adds no time, whether or not the node changes.
                        hadMatch = true;
                        maxRepeats++;
                    }
                }
                else
                {
                    // Draws the pool index with the caller's random handle.
                    var nextGeneration = Aquifer.BelvoLio.RandomUtility.GenerateInt(randomHandle, 0, nextGenerationPotential.Count);
                    var castedRandomObject = nextGenerationPotential[nextGeneration];
                    // Counted before the length is chosen, so the caps take effect from the next
                    // pass.
                    objsUsed[castedRandomObject]++;
                    // Fixed items use Duration. A variable item whose MaxDuration would cross the
                    // pending track is cut to end at the track's start (time 10, MaxDuration 8,
                    // track at 15 gives 5 s). Any other variable item gets a random length between
                    // MinDuration and MaxDuration, clipped to the time left. A Duration of 0 or
                    // less uses 5 s clipped to the time left, e.g. 2 s at 58 of 60.
                    if (castedRandomObject.Duration > 0)
                    {
                        if(castedRandomObject.IsFixedDuration)
                        {
                            currentGenerationDuration = castedRandomObject.Duration;
                        }
                        else if (nextExistingTrack != null && state.CurrentEvaluateTime + castedRandomObject.MaxDuration > nextExistingTrack.StartTime)
                        {
                            currentGenerationDuration = nextExistingTrack.StartTime - state.CurrentEvaluateTime;
                        }
                        else
                        {
                            currentGenerationDuration = Mathf.Min(Aquifer.BelvoLio.RandomUtility.GenerateFloat(randomHandle, castedRandomObject.MinDuration, castedRandomObject.MaxDuration), totalDuration - state.CurrentEvaluateTime);
                        }
                    }
                    else
                    {
                        currentGenerationDuration = Mathf.Min(5.0f, totalDuration - state.CurrentEvaluateTime);
                    }
                    // The item starts at the current time, before the clock moves.
                    returnList.Add(new KeyValuePair<float, System.Object>(state.CurrentEvaluateTime, castedRandomObject.Object));
                    state.PreviousGeneration = castedRandomObject;
                    state.LastEvaluateTime = state.CurrentEvaluateTime;
                    state.CurrentEvaluateTime += currentGenerationDuration;
                    // Flags the last stretch when one more item of the same length would pass
                    // totalDuration: at 50 s with a 12 s item, 62 > 60 on a 60 s run.
                    state.IsLastSelection = (state.CurrentEvaluateTime + currentGenerationDuration) > totalDuration;
                    hadMatch = true;
                }

                // Node before the transition, used to tell whether the walk moved.
                var stateCopy = state.CurrentNode;
                // The callback lets pre-generating edges see the target node's pool under the
                // current use counts and caps.
                if (!EvaluateNext(ref state, (int nId) =>
                {
                    return PregenerateNextObjects(ref taggedObjects, ref moodTags, ref objsUsed, ref objSpecificRepeatLimit, ref maxRepeats, ref state, nId);
                }))
                {
                    break;
                }

                //If the node hasn't changed and we haven't found a match for this generation,
                //we need to allow the state machine to progress regardless
                if (stateCopy == state.CurrentNode && hadMatch == false)
                {
                    state.LastEvaluateTime = state.CurrentEvaluateTime;
                    state.CurrentEvaluateTime += .25f;
                    state.IsLastSelection = (state.CurrentEvaluateTime + currentGenerationDuration) > totalDuration;
                }
                // Reset for the next pass.
                hadMatch = false;

            }
        }
        return returnList;
    }

    /// <summary>
    /// Single-node graph: the begin node loops to itself, so every pass draws from the same tags
    /// until time runs out. Existing nodes stay, so Clear is needed to start over.
    /// </summary>
    public void SetUpBasic(int[] tags, bool useMood = false)
    {
        beginNodeId = AddNode(tags, useMood);
        Connect(beginNodeId, beginNodeId, int.MaxValue, EdgeType.AlwaysTransition);
    }

    /// <summary>
    /// Three-node graph: intro moves to middle on the next evaluation and middle loops. Intro or
    /// middle moves to outro once IsLastSelection is set, because the at-end edges have priority 0
    /// against int.MaxValue. The outro has no outgoing edge, so EvaluateNext then returns false and
    /// Generate stops.
    /// </summary>
    public void TEMPSetUpIntroMiddleOutro(int[] introTags, bool introUsesMood, int[] middleTags, bool middleUsesMood, int[] outroTags, bool outroUsesMood)
    {
        var introId = AddNode(introTags, introUsesMood);
        var middleId = AddNode(middleTags, middleUsesMood);
        var outroId = AddNode(outroTags, outroUsesMood);
        Connect(introId, middleId, int.MaxValue, EdgeType.AlwaysTransition);
        Connect(middleId, middleId, int.MaxValue, EdgeType.AlwaysTransition);
        Connect(middleId, outroId, 0, EdgeType.TransitionAtEnd);
        Connect(introId, outroId, 0, EdgeType.TransitionAtEnd);
        beginNodeId = introId;
    }

    /// <summary>
    /// Public access to the private edge and node lookups.
    /// </summary>
    public IReadOnlyList<Edge> TEMPGetEdgesFromCurrent(int currentId)
    {
        return GetEdgesFromCurrent(currentId);
    }

    public Node TEMPGetNodeById(int id)
    {
        return GetNodeById(id);
    }

    /// <summary>
    /// nextId is left as it is, so ids keep counting up after a clear.
    /// </summary>
    public void Clear()
    {
        nodes.Clear();
        edges.Clear();
    }
}
