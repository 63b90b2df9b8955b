/*
 * Renders a camera into its own target texture, optionally at a scaled size, copies the pixels
 * into a temporary Texture2D and writes them as a PNG file. Capture runs the steps in order:
 * GetTextureImage resizes, renders and restores, SaveScreenshot encodes and writes, then Capture
 * destroys the texture.
 */
using System.IO;
using UnityEngine;

public static class ScreenShotCapture
{
    public static void Capture(Camera camera, string savePath, float scale = 1f)
    {
        // Without a camera and a target texture nothing is rendered or written.
        if (camera == null || camera.targetTexture == null)
        {
            return;
        }

        Texture2D image = GetTextureImage(camera, scale);
        SaveScreenshot(image, savePath);
        Object.Destroy(image);
    }

    //Gets the RenderTexture from the camera and converts it to a Texture2D
    static Texture2D GetTextureImage(Camera camera, float scale = 1f)
    {
        int width = camera.targetTexture.width;
        int height = camera.targetTexture.height;
        // For example, 1920x1080 at scale 0.5 gives 960x540; the int cast truncates fractions.
        int scaleX = (int)(camera.targetTexture.width * scale);
        int scaleY = (int)(camera.targetTexture.height * scale);

        if (scale != 1f)
        {
            camera.targetTexture.Release();
            camera.targetTexture.width = scaleX;
            camera.targetTexture.height = scaleY;
            camera.targetTexture.Create();
        }

        // The active render texture is swapped only for ReadPixels and restored afterwards.
        RenderTexture oldRT = RenderTexture.active;
        RenderTexture.active = camera.targetTexture;

        camera.Render();

        Texture2D result = new Texture2D(camera.targetTexture.width, camera.targetTexture.height);
        result.ReadPixels(new Rect(0, 0, camera.targetTexture.width, camera.targetTexture.height), 0, 0);

        result.Apply();
        RenderTexture.active = oldRT;

        if (scale != 1f)
        {
            camera.targetTexture.Release();
            camera.targetTexture.width = width;
            camera.targetTexture.height = height;
            camera.targetTexture.Create();
        }
        return result;
    }

    //Encodes the Texture2D to PNG bytearray, then saves it to disk
    static void SaveScreenshot(Texture2D image, string savePath)
    {
        var bytes = image.EncodeToPNG();
        // ".png" is appended, so savePath is given without an extension.
        File.WriteAllBytes(savePath + ".png", bytes);
        Debug.Log("PNG saved at path: " + savePath + ".png");
    }
}
