using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Aquifer.Audio;
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using Cinemachine;
using Naiwen.TAA;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Scenes;
using static TestScene;
using DepthOfField = UnityEngine.Rendering.Universal.DepthOfField;

// The start's FlowMain scene and placeholder kit (example/), as the tests open them.
//   TestKit.LoadKit()  the placeholder kit "Kit" with its flow "Intro" (PlaceholderContent.Kit; dress(kit) may change it),
//                      found by address through a catalog at <Root>/content/testkit, loaded as the boot loads a kit's
//                      (with no template)
//   TestKit.FlowMain(setUp)  the start's FlowMain, awake, with the app's statics as a fresh start has them (desktop UI,
//                      backend installed); setUp(scene, root) may add to the scene before it wakes
//   TestKit.LoadFlow(savePath, saveId)  signs in as TestKit.Uid, LoadKit() + FlowMain(), then the editor's UI state and
//                      AssetLoader.LoadKitAndFlow as the dashboard calls them; returns once OnSceneLoaded was raised (the
//                      timeline is loaded)
public static class TestKit
{
    public const string Uid = "editor-user";

    public static StudioKitData LoadKit(string kitName = "Kit", string flowName = "Intro", string secondCharacter = null)
    {
        var kit = PlaceholderContent.Kit(kitName, flowName, secondCharacter);
        string catalog = PlaceholderContent.Catalog(Path.Combine(StandInEngine.Root, "content", "testkit"), (kitName, "StudioKit", typeof(StudioKitData).FullName));
        Assert.True(Addressables.LoadContentCatalogAsync(catalog).IsDone);
        AddressablesLoader.templates.Clear();   // the catalog names no template, so the boot would have loaded none
        return kit;
    }

    public static FlowMainScene FlowMain(Action<FlowMainScene, GameObject> setUp = null)
    {
        StandInEngine.Start();   // the app's load-time set-up (the background task table FlowMain's speech panel polls), once
        StandIn.Backend.Install();
        // The app's statics as a fresh desktop start has them (other scenes' tests may change them).
        AppMgr.CurrentAppMode = AppMgr.AppMode.User;
        FlowUIManager.EnableStateChange = true;
        // Handlers an earlier test's timeline left on statics (StandInEngine.Reset drops graphs without OnPlayableDestroy).
        AquiferTimelineController.TimelineScrubbed = null;
        AquiferTimelineController.OnTimelinePlayEnd = null;
        var s = FlowMainScene.Build(scene => setUp?.Invoke(scene, scene.Root));
        StandInEngine.Frame();
        return s;
    }

    // ---- loading a flow as the dashboard does ----

    public static FlowMainScene LoadFlow(string savePath = "", string saveId = "", string kitName = "Kit", string flowName = "Intro", Action<FlowMainScene, GameObject> setUp = null, string secondCharacter = null, Action<StudioKitData> dress = null)
    {
        SignIn(Uid);
        var kit = LoadKit(kitName, flowName, secondCharacter);
        dress?.Invoke(kit);
        var s = FlowMain(setUp);
        s.Loader.LoadedFlowSaveName = kitName + "_" + flowName;
        s.Loader.LoadedKitname = kitName;
        s.Desktop.SetUIStateOnLoad();
        s.Loader.LoadKitAndFlow(flowName, kitName, savePath, saveId);
        Assert.True(StandInEngine.RunUntil(() => s.Loaded));
        StandInEngine.Frame();
        return s;
    }
}
