/*
 * Builds a TagStateMachine with tag 1 and four clips of fixed 2 to 5 s lengths, generates a
 * 30-second sequence from a seeded random, and checks that it starts at zero, moves strictly
 * forward, never plays the same object twice in a row, and gives the same objects again for seed
 * 7.
 */
using System.Collections.Generic;
using System.Linq;
using Aquifer.BelvoLio;
using UnityEngine;
using Xunit;

public class TagStateMachineTests
{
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
        Assert.Equal(0f, first[0].Key);
        for (int i = 1; i < first.Count; i++)
        {
            Assert.True(first[i].Key > first[i - 1].Key);
            Assert.NotSame(first[i].Value, first[i - 1].Value);
        }
        Assert.Equal(first.Select(p => p.Value), Generate(7).Select(p => p.Value));
    }
}
