/*
 * Signs in an account, writes a flow save and a WAV into the local save folder, runs
 * Upload.UploadSaveFiles as a coroutine, and checks that both files land byte-for-byte in the
 * user's cloud render folder. The Firebase config asset and the accounts file are put in place
 * after StandInEngine.Reset and before TestScene.SignInAs, which signs in against them. The second
 * half checks how a save's id reacts to a rename.
 */
using System.Collections;
using System.IO;
using Aquifer.DataSerialization;
using Aquifer.Firebase;
using Aquifer.Flow;
using UnityEngine;
using Xunit;

namespace Aquifer.Tests
{
    public class SavingTests
    {
        const string Uid = "saving-user";

        [Fact]
        public void SavedProjectIsUploadedToTheUsersStorageFolder()
        {
            StandInEngine.Reset();
            Resources.RegisterAsset("aquifer-firebase-conf-prod", new TextAsset("{\"project_info\":{\"project_id\":\"aquifer-local\",\"storage_bucket\":\"local-bucket\"}}"));
            File.WriteAllText(Path.Combine(StandInEngine.Root, "accounts.json"),
                "[{\"email\":\"saver@example.com\",\"password\":\"secret\",\"uid\":\"" + Uid + "\",\"displayName\":\"Saver\"}]");
            TestScene.SignInAs("saver@example.com", "secret");
            string userDir = Path.Combine(Application.persistentDataPath, Uid);
            // Starting from an empty user folder means that files left by an earlier run cannot
            // satisfy the existence checks below.
            if (Directory.Exists(userDir)) Directory.Delete(userDir, true);

            // The scene's asset loader, with no flow loaded: the save names its own kit and flow.
            PlatformUISelector.IsAquiferMobilePlatform = false;
            // The loader is only a MonoBehaviour host for StartCoroutine; the save data carries
            // its own kit and flow names.
            AssetLoader loader = new GameObject("AssetLoader").AddComponent<AssetLoader>();
            FlowSaveData data = ScriptableObject.CreateInstance<FlowSaveData>();
            data.kitName = "Kit";
            data.flowName = "Intro";
            data.teamName = Uid;
            data.saveName = "MyScene";
            SaveLoad.CreateNewSave(data);
            AudioClip clip = AudioClip.Create("voice", 4410, 1, 44100, false);
            // The WAV goes into the same save folder as the save file, so the upload picks up
            // both.
            string audioPath = SaveWave.Save(clip.name, clip, Paths.GetSaveFolderPath());

            bool done = false;
            // done flips only after the upload enumerator has fully run, so RunUntil waits for the
            // whole upload rather than its first step.
            IEnumerator SaveToCloud()
            {
                yield return Upload.UploadSaveFiles();
                done = true;
            }
            loader.StartCoroutine(SaveToCloud());
            Assert.True(StandInEngine.RunUntil(() => done));

            // The expected layout is storage/users/<uid>/render/<kit>_<flow>/<save id>, here
            // ending in Kit_Intro and data.id.
            string cloudDir = Path.Combine(StandInEngine.Root, "storage", "users", Uid, "render", "Kit_Intro", data.id);
            foreach (string local in new[] { SaveLoad.lastSavePath, audioPath })
            {
                string stored = Path.Combine(cloudDir, Path.GetFileName(local));
                Assert.True(File.Exists(stored), stored);
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(stored));
            }

            // A save under a new name takes a new id once (ids have second precision), and the next save keeps it.
            string firstId = data.id;
            // With ids at second precision, a rename within the same second could produce the old
            // id again, so the inequality check would fail.
            System.Threading.Thread.Sleep(1000);
            data.saveName = "Renamed";
            SaveLoad.WriteSaveFile(data);
            string renamedId = data.id;
            Assert.NotEqual(firstId, renamedId);
            System.Threading.Thread.Sleep(1000);
            // The name has not changed since the last write, so this write must keep the id.
            SaveLoad.WriteSaveFile(data);
            Assert.Equal(renamedId, data.id);
        }
    }
}
