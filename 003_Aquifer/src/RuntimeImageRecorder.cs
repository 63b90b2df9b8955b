/*
 * Renders the timeline frame by frame through an export camera and writes each frame as a numbered
 * PNG into a Captures folder beside the project's data folder. The capture coroutine fixes the
 * capture frame rate and plays the timeline. At the end of each frame it renders into a large
 * temporary target, blits that down to the output size and reads the pixels into one reused
 * Texture2D. It then copies the raw pixels into a Burst-compiled job that encodes the PNG off the
 * main thread. Jobs wait in a FIFO queue and are written and disposed head first, so files appear
 * in frame order, and RenderMgr is told when the queue is drained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Aquifer.Core.Utilities;
using Aquifer.Flow;
using Aquifer.Firebase;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;
using Rect = UnityEngine.Rect;

public class RuntimeImageRecorder : MonoBehaviour
{
    private int finalFrameWidth;
    private int finalFrameHeight;
    [SerializeField]
    private Camera exportCam;
    private string projectFolder;
    private int fps = 24;

    [BurstCompile]
    private struct EncodeImageJob : IJob
    {
        /// <summary>
        /// DeallocateOnJobCompletion frees this copy when the job finishes, so EnqueueTexture never
        /// disposes jobInput itself.
        /// </summary>
        [ReadOnly]
        [DeallocateOnJobCompletion]
        public NativeArray<uint> Input;

        /// <summary>
        /// The handle lives inside the struct, so it must be set before the struct is copied into
        /// the queue.
        /// </summary>
        public JobHandle Handle;
        public int FileNum;
        public uint Width;
        public uint Height;
        /// <summary>
        /// Allocated by EnqueueTexture and disposed by CheckQueue once its bytes are on disk.
        /// </summary>
        public NativeList<byte> Output;
        
        public unsafe void Execute()
        {
            // Each uint packs one pixel's four 8-bit channels, matching the RGBA32 screenshot
            // texture and the R8G8B8A8_UNorm format given here.
            NativeArray<byte> temp = ImageConversion.EncodeNativeArrayToPNG<uint>(Input, GraphicsFormat.R8G8B8A8_UNorm, Width, Height);
            
            // The encoder's result is local to the job and freed below, so the bytes are copied
            // into Output at its exact length.
            Output.Resize(temp.Length, NativeArrayOptions.UninitializedMemory);
            void* outputPtr = NativeArrayUnsafeUtility.GetUnsafeBufferPointerWithoutChecks(Output.AsArray());
            void* tempPtr = NativeArrayUnsafeUtility.GetUnsafeBufferPointerWithoutChecks(temp);
            UnsafeUtility.MemCpy(outputPtr, tempPtr, temp.Length * UnsafeUtility.SizeOf<byte>());

            temp.Dispose();
        }
    }

    private Queue<EncodeImageJob> jobQueue = new Queue<EncodeImageJob>();
    public static RuntimeImageRecorder Instance { get; private set; }

    private void Awake()
    {
        // Goes one level up from the data folder, e.g. /proj/Assets becomes /proj, where Captures
        // is created.
        projectFolder = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
        // The first instance to wake keeps Instance; any later one removes this component.
        if (Instance == null) 
        {
            Instance = this;
        }
        else
        {
            Destroy(this);
        }
    }

    private void EnqueueTexture(Texture2D screenshot, int frameNum)
    {
        // The pixels are copied because the same texture is overwritten by ReadPixels on the next
        // frame while the job may still be encoding.
        NativeArray<uint> jobInput = new NativeArray<uint>(
            screenshot.GetRawTextureData<uint>(), 
            Allocator.Persistent
        );
        EncodeImageJob job = new EncodeImageJob
        {
            Input = jobInput,
            Height = (uint)screenshot.height,
            Width = (uint)screenshot.width,
            Output = new NativeList<byte>(Allocator.Persistent),
            FileNum = frameNum
        };
        job.Handle = job.Schedule();
        jobQueue.Enqueue(job);
    }

    public IEnumerator CreateScreenshotsWithJobs(int x, int y, int framesPerSecond, bool exportAlpha, int renderX, int renderY, bool test = false, int testFrames = 0)
    {
        // With captureFramerate set, game time advances exactly 1/framesPerSecond per rendered
        // frame, e.g. 1/24 s at 24, whatever the real render time.
        Time.captureFramerate = framesPerSecond;
        exportCam.gameObject.SetActive(true);
        finalFrameWidth = x;
        finalFrameHeight = y;
        
        Debug.Log("Worker Count " + Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerCount);

        Debug.Log("starting image capture...");
        yield return new WaitForEndOfFrame();  

        AquiferTimelineController.Instance.Play();
        yield return new WaitForEndOfFrame();

        if (exportCam.targetTexture != null)
        {
            exportCam.targetTexture.Release();
        }
        // Renders at renderX by renderY with 8x MSAA, then Blit scales down to x by y, e.g.
        // 3840x2160 to 1920x1080.
        RenderTexture renderTarget = RenderTexture.GetTemporary(renderX, renderY, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 8);
        Debug.Log(string.Format("GraphicsFormat: {0}. DepthStencilFormat: {1}", renderTarget.graphicsFormat, renderTarget.depthStencilFormat));
        RenderTexture downsampleRT = RenderTexture.GetTemporary(finalFrameWidth, finalFrameHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 8);
        Rect rectFrame = new Rect(0, 0, finalFrameWidth, finalFrameHeight);
        var screenShot = new Texture2D(finalFrameWidth, finalFrameHeight, TextureFormat.RGBA32, false);

        int counter = 0;
        // With alpha export the background clears to transparent, and post-processing is turned
        // off on the next line too.
        if(exportAlpha){
            exportCam.clearFlags = CameraClearFlags.SolidColor;
            exportCam.backgroundColor = Color.clear;
        }

        exportCam.GetUniversalAdditionalCameraData().renderPostProcessing = !exportAlpha && !Singleton<AssetLoader>.Instance.LoadedFlowData.disablePostProcessing;
        // In test mode the loop stops once counter reaches testFrames, e.g. testFrames 10 writes
        // frames 0 to 9.
        while (AquiferTimelineController.Instance.IsPlaying && !(test && counter >= testFrames))
        {
            Debug.Log("Capturing frame: " + counter);

            yield return new WaitForEndOfFrame();      

            exportCam.targetTexture = renderTarget;
            exportCam.Render();
            Graphics.Blit(renderTarget, downsampleRT);
            // ReadPixels reads from the active render texture, so the downsampled target must be
            // made active first.
            RenderTexture.active = downsampleRT;
            
            screenShot.ReadPixels(rectFrame, 0, 0);
            // Spins until every earlier job is finished and written, so at most one encode is in
            // flight while the next frame renders.
            while (jobQueue.Count > 0)
            {
                PumpQueue();
            }
            // The post-increment gives the frame its file number before counter moves on.
            EnqueueTexture(screenShot, counter++);
        }

        Destroy(screenShot);
        exportCam.targetTexture = null;
        RenderTexture.ReleaseTemporary(renderTarget);
        
        Debug.Log("Jobs queue length " + jobQueue.Count);
        // Blocks until the last queued frames are encoded and written, before completion is
        // reported.
        ClearQueue();
        
        Debug.Log("image capture finished...");
        Debug.Log(string.Format("Frames captured: {0}", counter));

        Singleton<RenderMgr>.Instance.RenderComplete();
    }

    public void ClearQueue()
    {
        // Calls CheckQueue repeatedly, blocking the main thread, until the head job finishes and
        // every job has been dequeued.
        while (jobQueue.Count != 0)
        {
            CheckQueue();
        }
    }
    /// <summary>
    /// Writes only finished jobs from the head and stops at the first unfinished one, which keeps
    /// files in frame order.
    /// </summary>
    public void PumpQueue()
    {
        while (jobQueue.Count > 0 && jobQueue.Peek().Handle.IsCompleted)
        {
            CheckQueue();
        }
    }

    public void CheckQueue()
    {
        if (jobQueue.Count == 0)
        {
            Debug.Log("Ahead of the queue");
            return;
        }
        EncodeImageJob job = jobQueue.Peek();
        if (job.Handle.IsCompleted)
        {
            // Complete is needed before Output can be read on the main thread, even though
            // IsCompleted is already true.
            job.Handle.Complete();
            
            string dir = Path.Combine(projectFolder, "Captures");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // D5 pads the frame number, e.g. frame 42 becomes 00042.png, so names sort in order up
            // to 99999.
            File.WriteAllBytes(Path.GetFullPath(Path.Combine(dir, job.FileNum.ToString("D5") + ".png")), job.Output.ToArray());
            job.Output.Dispose();
            jobQueue.Dequeue();
        }
    }
}
