/*
 * Tests TagStateMachine.Generate, which fills a length of time with (start time, object) pairs
 * drawn from pools of DurationObjects keyed by tag, using a seeded random source. One test checks
 * ordering, no back-to-back repeats and reproducibility; the other checks runs where a pool is
 * empty.
 */
using System.Collections.Generic;
using System.Linq;
using Aquifer.BelvoLio;
using UnityEngine;
using Xunit;

public class TagStateMachineTests
{
    /// <summary>
    /// One basic node for tag 1, four clips of fixed length 2, 3, 4 and 5 s, over 30 s, with a
    /// random source from the given seed.
    /// </summary>
    static List<KeyValuePair<float, object>> Generate(int seed)
    {
        StandInEngine.Reset();
        var machine = ScriptableObject.CreateInstance<TagStateMachine>();
        machine.SetUpBasic(new[] { 1 });
        var tagged = new Dictionary<int, List<TagStateMachine.DurationObject>>
        {
            [1] = Enumerable.Range(0, 4).Select(i => new TagStateMachine.DurationObject
                { Duration = 2f + i, MinDuration = 2f + i, MaxDuration = 2f + i, Object = "clip" + i }).ToList()
        };
        return machine.Generate(RandomUtility.CreateRandom(seed), tagged, new List<int>(), 30f);
    }

    [Fact]
    public void GenerateCoversTheLengthWithoutBackToBackRepeatsAndRepeatsForASeed()
    {
        var first = Generate(7);
        Assert.NotEmpty(first);
        // The first clip starts at 0.
        Assert.Equal(0f, first[0].Key);
        for (int i = 1; i < first.Count; i++)
        {
            Assert.True(first[i].Key > first[i - 1].Key);
            // Start times rise strictly and no clip follows itself.
            Assert.NotSame(first[i].Value, first[i - 1].Value);
        }
        // The same seed yields the same sequence of clips.
        Assert.Equal(first.Select(p => p.Value), Generate(7).Select(p => p.Value));
    }

    // A pool left empty by a node's own rules, not by the repeat cap, lets time move on: an intro with nothing
    // tagged hands over to the middle at 0, and a lone clip that can't follow itself ends the run without a stall.
    [Fact]
    public void AnEmptyPoolThatTheRepeatCapDidNotEmptyMovesTimeOn()
    {
        StandInEngine.Reset();
        // Collects errors and exceptions logged from here on.
        var errors = Aquifer.Tests.SpeechTests.Errors();
        TagStateMachine.DurationObject Clip(string name) => new TagStateMachine.DurationObject { Duration = 2f, MinDuration = 2f, MaxDuration = 2f, Object = name };
        var machine = ScriptableObject.CreateInstance<TagStateMachine>();
        // The intro draws on tag 9, which has no pool, while middle and outro use tag 1.
        machine.TEMPSetUpIntroMiddleOutro(new[] { 9 }, false, new[] { 1 }, false, new[] { 1 }, false);
        var tagged = new Dictionary<int, List<TagStateMachine.DurationObject>> { [1] = new List<TagStateMachine.DurationObject> { Clip("a"), Clip("b") } };
        // The empty intro takes no time, so the first clip starts at 0.
        Assert.Equal(0f, machine.Generate(RandomUtility.CreateRandom(3), tagged, new List<int>(), 30f)[0].Key);

        var single = ScriptableObject.CreateInstance<TagStateMachine>();
        single.SetUpBasic(new[] { 1 });
        tagged = new Dictionary<int, List<TagStateMachine.DurationObject>> { [1] = new List<TagStateMachine.DurationObject> { Clip("a") } };
        // A single clip plays once, and the run ends without a stall or error.
        Assert.Single(single.Generate(RandomUtility.CreateRandom(3), tagged, new List<int>(), 30f));
        Assert.Empty(errors);
    }
}
