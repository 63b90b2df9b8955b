using System.Linq;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using UnityEngine;
using Xunit;

// Playback (J32): play, stop, scrub, loop, step; the graph poses the character at the playhead.
public class PlaybackTests
{
    static float Weight(Character c, string shape) =>
        c.Renderer.GetBlendShapeWeight(c.Renderer.sharedMesh.GetBlendShapeIndex(shape));

    [Fact]
    public void PlayRunsThePlayheadAndTheGraphSetsTheMoodFaceAtIt()
    {
        StandInEngine.Reset();
        var editor = TimelineTests.Load(kit => TimelineTests.AddMood(kit, "Happy"));
        var timeline = editor.Timeline;
        Character ava = editor.Loader.LoadedCharacters[0];
        ava.expressionTrack.CreateTrackObject("Happy", 0f, 0.5f);
        ava.expressionTrack.DeSelectAll();
        StandInEngine.Frame();

        timeline.TogglePlay();
        StandInEngine.Frames(30);

        Assert.True(timeline.IsPlaying);
        Assert.InRange(timeline.GetTime(), 0.9f, 1.1f);
        Assert.True(Weight(ava, "mouthSmile_L") > 0f, "the mood's face is on the character");
        timeline.TogglePlay();
        float stoppedAt = timeline.GetTime();
        StandInEngine.Frames(5);
        Assert.False(timeline.IsPlaying);
        Assert.Equal(stoppedAt, timeline.GetTime());
        // Scrubbing sets the playhead from the slider's 0..1 position.
        timeline.OnUpdateScrubPosition(0.25f);
        Assert.Equal(0.25f * timeline.TimelineLength, timeline.GetTime(), 3);
    }

    [Fact]
    public void SpaceTogglesPlaybackAndArrowKeysStepTheStoppedPlayhead()
    {
        StandInEngine.Reset();
        var timeline = TimelineTests.Load().Timeline;
        timeline.SetPlayheadTime(2f);

        Input.SetKey(KeyCode.RightArrow, true);
        StandInEngine.Frames(2);
        Input.SetKey(KeyCode.RightArrow, false);
        Assert.Equal(2.1f, timeline.GetTime(), 3);
        Input.SetKey(KeyCode.LeftArrow, true);
        StandInEngine.Frame();
        Input.SetKey(KeyCode.LeftArrow, false);
        Assert.Equal(2.05f, timeline.GetTime(), 3);

        Input.PressKey(KeyCode.Space);
        StandInEngine.Frame();
        Assert.True(timeline.IsPlaying);
        StandInEngine.Frame();
        Input.PressKey(KeyCode.Space);
        StandInEngine.Frame();
        Assert.False(timeline.IsPlaying);
    }

    [Fact]
    public void AtTheEndPlaybackStopsOrWithLoopOnStartsAgain()
    {
        StandInEngine.Reset();
        var timeline = TimelineTests.Load().Timeline;
        float length = timeline.TimelineLength;

        timeline.SetPlayheadTime(length - 0.2f);
        timeline.Play();
        Assert.True(StandInEngine.RunUntil(() => !timeline.IsPlaying, 30));

        timeline.ToggleLoop();
        timeline.SetPlayheadTime(length - 0.2f);
        timeline.Play();
        StandInEngine.Frames(15);
        Assert.True(timeline.IsPlaying);
        Assert.InRange(timeline.GetTime(), 0f, 0.5f);
    }
}
