/*
 * Two end-to-end tests of the prosody script features, run through the app's engine loop. The
 * first writes a script record into the backend's database.json and storage, then enters the
 * script id on the dashboard. It checks that the script and its in-folder audio land in the
 * session data folder and the flow's save folder, that the panel lists the lines, that a second
 * load after leaving the editor works, and that generating places moves on the body track. The
 * second uploads a template and a kit asset through ProsodyManager, polls database.json for both
 * entries, and compares the stored files and tags. Each test clears its own folders at the start
 * rather than afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Aquifer.BelvoLio;
using Aquifer.DataSerialization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Scenes;
using static TestScene;

// Prosody scripts: one loaded by id from the dashboard into a new scene, and the admin uploads of templates and kit assets.
public class ProsodyTests
{
    /// <summary>
    /// Used both as the signed-in user id and as the folder name under persistentDataPath that the
    /// first test clears.
    /// </summary>
    const string Uid = "prosody-user";
    const string Email = Uid + "@example.com";

    /// <summary>
    /// Backend storage paths are relative to &lt;Root&gt;/storage; the database entries checked at
    /// the end of the upload test hold such relative paths.
    /// </summary>
    static string Storage(string path) => Path.Combine(StandInEngine.Root, "storage", path);

    // A 16-bit PCM WAV of a short tone.
    static string Wav(string folder, string name)
    {
        // 4000 samples at 8000 Hz on one channel: half a second of sound.
        var clip = AudioClip.Create(name, 4000, 1, 8000, false);
        // A sine of amplitude 0.3 stepping 0.05 radians per sample, so the file has non-zero
        // content whose bytes can be compared after copying.
        clip.SetData(Enumerable.Range(0, 4000).Select(i => 0.3f * Mathf.Sin(i * 0.05f)).ToArray(), 0);
        // The folder may not exist yet on a fresh run; creating it again is harmless.
        Directory.CreateDirectory(folder);
        // Returns the path SaveWave reports, which callers upload or compare byte for byte.
        return SaveWave.Save(name, clip, folder);
    }

    // A script on the backend, for a user on the access list: script.json and a WAV in storage/prosodyScripts/<id>. The
    // third line's audio lies outside the script's folder: it must be neither downloaded nor copied.
    static string PublishScript(string id)
    {
        // Replaces database.json as a whole, so entries left by earlier tests are gone and only
        // this user has scripts access.
        File.WriteAllText(Path.Combine(StandInEngine.Root, "database.json"), new JObject
        {
            ["prosodyScriptClientAccess"] = new JArray(Email),
            ["prosodyScripts"] = new JObject { [id] = new JObject { ["scriptDir"] = "prosodyScripts/" + id, ["status"] = "queued" } }
        }.ToString());
        string scriptDir = Storage("prosodyScripts/" + id);
        Directory.CreateDirectory(scriptDir);
        // L1 has audio and three timed tags (wave at 0.2 and 1.0, shrug at 3.0), L2 has no audio,
        // and L3's audio path climbs out of the script folder.
        File.WriteAllText(Path.Combine(scriptDir, "script.json"), new JObject
        {
            ["Name"] = "Greeting", ["Character"] = "Ava", ["FlowName"] = "Intro", ["KitName"] = "Kit",
            ["Lines"] = new JArray(
                new JObject { ["Text"] = "Hello there", ["Audio"] = "hello.wav", ["Name"] = "L1", ["Tags"] = new JArray(new JObject { ["Tag"] = "wave", ["Time"] = 0.2 },
                    new JObject { ["Tag"] = "wave", ["Time"] = 1.0 }, new JObject { ["Tag"] = "shrug", ["Time"] = 3.0 }) },
                new JObject { ["Text"] = "A quiet line", ["Name"] = "L2" },
                new JObject { ["Text"] = "Sneaky", ["Audio"] = "../outside.wav", ["Name"] = "L3" })
        }.ToString());
        // Named to match L1's "hello.wav".
        Wav(scriptDir, "hello");
        // Written one level up, exactly where L3's "../outside.wav" resolves from the script
        // folder, so a download or copy of it would find a real file.
        Wav(Storage("prosodyScripts"), "outside");
        return scriptDir;
    }

    [Fact]
    public void AScriptIdFromTheDashboardDownloadsTheScriptAndListsItsLinesInANewScene()
    {
        StandInEngine.Start();
        StandInEngine.Reset();
        AddressablesLoader.templates.Clear();
        SignIn(Uid, Email);
        // Leftovers from an earlier run would add files to the listing compared below.
        foreach (string dir in new[] { Storage("prosodyScripts"), SessionDataUtility.SessionDataPath, Path.Combine(Application.persistentDataPath, Uid) })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        string scriptDir = PublishScript("greet-1");

        StudioKitData kit = TestKit.LoadKit();
        // Writes the character prefab's private m_SGConfig field through the test helper.
        Set(kit.Characters[0].characterPrefab.GetComponent<Character>(), "m_SGConfig", new TextAsset("sg character configuration"));
        // Ava's moves named by the script's keywords.
        foreach (var (name, seconds) in new[] { ("Wave", 2f), ("Shrug", 1.5f) })
        {
            AnimationData move = ToolboxTests.Anim(name, seconds);
            (move.scriptTags, move.Tags) = (new List<string> { name.ToLower() }, new List<int>());
            kit.Characters[0].characterPrefab.GetComponent<Character>().AnimData.Add(move);
        }
        var exceptions = new List<string>();
        // Collects only exceptions; it is attached just around each load so later logging is not
        // counted.
        Application.LogCallback watch = (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message); };
        Application.logMessageReceived += watch;
        FlowMainScene editor = TestKit.FlowMain();
        ProsodyScriptUI panel = editor.Script;
        DesktopManager desktop = editor.Desktop;
        // The script id field and button stay hidden until the backend grants the user scripts access.
        Assert.True(StandInEngine.RunUntil(() => desktop.TempProsodyScriptButtonGO.activeSelf && desktop.sideMenu.activeSelf, 300));

        // The same id stays in the field and is reused by the second load further down.
        desktop.TempProsodyScriptIdGO.GetComponentInChildren<TMP_InputField>().text = "greet-1";
        desktop.TempProsodyScriptButtonGO.GetComponentInChildren<Button>().onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => panel.gameObject.activeSelf, 600));
        // Two more frames let exceptions raised right after the panel opens reach the watch before
        // it is removed.
        StandInEngine.Frames(2);
        Application.logMessageReceived -= watch;
        // SG Com's native library is not on this machine: the face track for the line's audio stops there (see SpeechTests).
        Assert.Empty(exceptions.Where(e => !e.Contains("SG_Com")));

        string local = Path.Combine(SessionDataUtility.SessionDataPath, "greet-1");
        // Only these two files: L2 has no audio, and L3's out-of-folder audio is not downloaded.
        Assert.Equal(new[] { "hello.wav", "script.json" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        Assert.Equal(File.ReadAllBytes(Path.Combine(scriptDir, "hello.wav")), File.ReadAllBytes(Path.Combine(local, "hello.wav")));
        // The session data root is where "../outside.wav" would resolve from the "greet-1" folder.
        Assert.False(File.Exists(Path.Combine(SessionDataUtility.SessionDataPath, "outside.wav")));

        Assert.Equal("Intro", editor.Loader.LoadedFlowData.name);
        // The save name is KitName + "_" + FlowName from the script: "Kit" and "Intro".
        Assert.Equal("Kit_Intro", editor.Loader.LoadedFlowSaveName);
        Assert.False(desktop.gameObject.activeInHierarchy);
        string saveFolder = Paths.GetSaveFolderPath();
        Assert.Equal(File.ReadAllBytes(Path.Combine(local, "script.json")), File.ReadAllBytes(Path.Combine(saveFolder, "script.json")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(local, "hello.wav")), File.ReadAllBytes(Path.Combine(saveFolder, "hello.wav")));
        // Searches the save folder's parent and everything below it, so the file is absent under
        // any neighbouring folder as well.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(saveFolder), "outside.wav", SearchOption.AllDirectories));

        // The panel's header is "Character: Name".
        Assert.Equal("Ava: Greeting", panel.GetComponentInChildren<TextMeshProUGUI>().text);
        ScriptLineItemUI[] lines = panel.GetComponentsInChildren<ScriptLineItemUI>();
        // L3 is not listed; only the first two lines appear.
        Assert.Equal(new[] { "Hello there", "A quiet line" }, lines.Select(l => Text(l, "itemName")).ToArray());
        // L2, with no audio, shows an empty file name.
        Assert.Equal(new[] { "hello.wav", "" }, lines.Select(l => Text(l, "fileName")).ToArray());

        // Leaving the editor and loading the script again replaces the copies in the save folder.
        Button quit = Get<Button>(editor.Choice, "buttonB");
        // Quit opens a choice dialog whose buttonB is pressed, and after two frames a second
        // prompt is answered with the same button before the desktop returns.
        editor.Quit.onClick.Invoke(); quit.onClick.Invoke(); StandInEngine.Frames(2); quit.onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => desktop.gameObject.activeInHierarchy, 300));
        Application.logMessageReceived += watch;
        desktop.TempProsodyScriptButtonGO.GetComponentInChildren<Button>().onClick.Invoke();
        // Waits until the editor has replaced the desktop and the panel again holds exactly two
        // line items.
        Assert.True(StandInEngine.RunUntil(() => !desktop.gameObject.activeInHierarchy && panel.GetComponentsInChildren<ScriptLineItemUI>().Length == 2, 600));
        StandInEngine.Frames(2);
        Application.logMessageReceived -= watch;
        Assert.Empty(exceptions.Where(e => !e.Contains("SG_Com")));

        // Generating the scene gives each keyword its move; a keyword whose move would overlap an earlier one skips only itself.
        panel.transform.Find("Generate").GetComponent<Button>().onClick.Invoke();
        // The first character's body track receives the generated moves.
        BodyTrack body = editor.Timeline.Characters[0].bodyTrack;
        Assert.True(StandInEngine.RunUntil(() => body.TrackObjects.Count > 0, 600));
        // Wave (2 s) at 0.2 ends at 2.2, so the wave at 1.0 overlaps it and is skipped, while the
        // shrug at 3.0 (1.5 s) still fits and spans 3 to 4.5.
        Assert.Contains(("Shrug", 3f, 4.5f), ToolboxTests.Clips(body));
    }

    /// <summary>
    /// Reads a private TextMeshProUGUI field of a line item by name through reflection.
    /// </summary>
    static string Text(ScriptLineItemUI line, string field) =>
        ((TextMeshProUGUI)typeof(ScriptLineItemUI).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(line)).text;

    [Fact]
    public void UploadedTemplatesAndKitAssetsAreStoredUnderTheKitWithoutItsOwnerPrefix()
    {
        StandInEngine.Reset();
        // Unlike the first test, this one installs the backend without starting the engine or
        // opening FlowMain; only a bare ProsodyManager is needed.
        StandIn.Backend.Install();
        SignIn(Uid, Email);
        foreach (string dir in new[] { Storage("prosodyTemplates"), Storage("prosodyAssets") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var prosody = new GameObject("ProsodyManager").AddComponent<ProsodyManager>();

        // KitName carries the owner prefix "owner42_", which the database path below expects to be
        // dropped ("Kit").
        string template = "{\"Name\":\"Greeting\",\"Character\":\"Ava\",\"KitName\":\"owner42_Kit\",\"FlowName\":\"Intro\",\"Lines\":[{\"Type\":\"text\",\"TTS\":\"Hello\",\"Name\":\"L1\",\"Tags\":[\"wave\"]}]}";
        string templateFile = Path.Combine(Application.temporaryCachePath, "greeting-template.json");
        File.WriteAllText(templateFile, template);
        string wav = Wav(Path.Combine(Application.temporaryCachePath, "assets"), "cheer");

        prosody.UploadTemplateFromFile(templateFile);
        // Uploads the WAV as asset "Cheer" of kit "Kit" with two tags.
        prosody.UploadStudioKitProsodyAssetFromFile("Cheer", "Kit", new[] { "happy", "short" }, wav);
        string database = Path.Combine(StandInEngine.Root, "database.json");
        // Walks a slash-separated path through the parsed database; the null-conditional indexer
        // gives null for any missing key, and a missing file gives null too.
        JToken Entry(string path) => File.Exists(database) ? path.Split('/').Aggregate(JToken.Parse(File.ReadAllText(database)), (node, key) => node?[key]) : null;
        // Uploads finish asynchronously, so the test polls until both entries exist.
        Assert.True(StandInEngine.RunUntil(() => Entry("prosodyTemplates/Kit/Greeting") != null && Entry("prosodyStudioKitAssets/Kit/Cheer") != null, 300));

        // The stored template text equals the uploaded string exactly.
        Assert.Equal(template, File.ReadAllText(Storage((string)Entry("prosodyTemplates/Kit/Greeting/path"))));
        Assert.Equal(File.ReadAllBytes(wav), File.ReadAllBytes(Storage((string)Entry("prosodyStudioKitAssets/Kit/Cheer/path"))));
        // Tags are stored in the order given.
        Assert.Equal(new[] { "happy", "short" }, Entry("prosodyStudioKitAssets/Kit/Cheer/assetTags").Select(t => (string)t).ToArray());
    }
}
