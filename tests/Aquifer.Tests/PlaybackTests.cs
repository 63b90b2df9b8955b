using System.Linq;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Scenes;

// Playback: play, stop, scrub, loop, step; the graph poses the character at the playhead.
public class PlaybackTests
{
    static float Weight(Character c, string shape) =>
        c.Renderer.GetBlendShapeWeight(c.Renderer.sharedMesh.GetBlendShapeIndex(shape));

    // A transport button of the timeline (the play button, segment start and end).
    static void Press(AquiferTimelineController timeline, string button) => timeline.transform.Find(button).GetComponent<Button>().onClick.Invoke();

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

        Press(timeline, "PlayButton");
        StandInEngine.Frames(30);

        Assert.True(timeline.IsPlaying);
        Assert.InRange(timeline.GetTime(), 0.9f, 1.1f);
        Assert.True(Weight(ava, "mouthSmile_L") > 0f, "the mood's face is on the character");
        Press(timeline, "PlayButton");
        float stoppedAt = timeline.GetTime();
        StandInEngine.Frames(5);
        Assert.False(timeline.IsPlaying);
        Assert.Equal(stoppedAt, timeline.GetTime());
        // The playhead slider scrubs: past the mood clip the face leaves it, back inside it shows again.
        timeline.desktopPlayHead.value = 0.75f;
        Assert.Equal(0f, Weight(ava, "mouthSmile_L"));
        timeline.desktopPlayHead.value = 0.25f;
        Assert.True(Weight(ava, "mouthSmile_L") > 0f);
        Assert.Equal(0.25f * timeline.TimelineLength, timeline.GetTime(), 3);
        Get<Slider>(timeline, "scrollReference").value = 0.5f;   // the scroll bar takes the playhead with it
        Assert.Equal(0.5f * timeline.TimelineLength, timeline.GetTime(), 3);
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

        timeline.loopButtonImage.GetComponent<Button>().onClick.Invoke();
        timeline.SetPlayheadTime(length - 0.2f);
        Press(timeline, "PlayButton");
        StandInEngine.Frames(15);
        Assert.True(timeline.IsPlaying);
        Assert.InRange(timeline.GetTime(), 0f, 0.5f);
    }

    [Fact]
    public void TheSegmentButtonsStepThePlayheadOverTheSelectedTracksClipsAndQuickScrollKeepsItInView()
    {
        StandInEngine.Reset();
        var editor = TimelineTests.Load();
        var timeline = editor.Timeline;
        Character ava = editor.Loader.LoadedCharacters[0];
        TrackObject first = ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 2f, 4f);
        ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 6f, 8f);
        TimelineTrack.SetSelectedTrackObject(first);
        timeline.SetPlayheadTime(3f);

        var stops = new System.Collections.Generic.List<float>();
        foreach (string button in new[] { "SegmentEnd", "SegmentEnd", "SegmentStart", "SegmentStart" })
        {
            Press(timeline, button);
            stops.Add((float)System.Math.Round(timeline.GetTime(), 2));
        }
        Assert.Equal(new[] { 4f, 8f, 6f, 2f }, stops);

        // Scrolled to the end, the tracks move left by half their width and the playhead follows into the view.
        Get<Slider>(timeline, "quickScroll").value = -0.5f;
        var camera = timeline.cameraTrack.GetComponent<RectTransform>();
        Assert.Equal(-0.5f * camera.sizeDelta.x, camera.localPosition.x, 2);
        Assert.Equal(timeline.TimelineLength - 3.25f, timeline.GetTime(), 2);
    }

    // ---- the scroll bar while playing ----

    // Play after a scrub with the playhead slider goes on from the scrubbed time: playback's own moves of the scroll
    // bar don't set the playhead to it.
    [Fact]
    public void PlayAfterAScrubGoesOnFromTheScrubbedTime()
    {
        StandInEngine.Reset();
        var timeline = TimelineTests.Load().Timeline;
        timeline.desktopPlayHead.value = 0.9f;
        float scrubbed = timeline.GetTime();

        Press(timeline, "PlayButton");
        StandInEngine.Frames(3);
        Assert.True(timeline.IsPlaying);
        Assert.InRange(timeline.GetTime(), scrubbed, scrubbed + 0.2f);
    }
}
