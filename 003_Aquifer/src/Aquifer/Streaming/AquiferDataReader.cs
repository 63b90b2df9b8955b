using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Aquifer.Streaming
{
    /// <summary>
    /// Follows a face data stream in the text form that BlendShapeRecorder writes ("name,value,time"
    /// and "localRotation,head,x,y,z,w,time" lines) while it grows, and keeps the latest value of
    /// each blendshape and the latest head rotation.
    /// </summary>
    public class AquiferDataReader : MonoBehaviour
    {
        public string filePath;
        public Dictionary<string, float> blendShapeData = new Dictionary<string, float>();
        public Pose headPose = Pose.identity;

        private long readPosition;

        void Update()
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // A file that got shorter was started again.
                if (stream.Length < readPosition)
                    readPosition = 0;
                stream.Seek(readPosition, SeekOrigin.Begin);
                byte[] bytes = new byte[stream.Length - readPosition];
                int count = stream.Read(bytes, 0, bytes.Length);

                // Only whole lines are read; a line still being written waits for the next frame.
                int end = System.Array.LastIndexOf(bytes, (byte)'\n', count - 1);
                if (count == 0 || end < 0)
                    return;
                readPosition += end + 1;
                foreach (string line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                    ReadLine(line.Trim());
            }
        }

        private void ReadLine(string line)
        {
            string[] parts = line.Split(',');
            if (parts.Length >= 7 && parts[0] == "localRotation")
            {
                if (parts[1] == "head")
                    headPose.rotation = new Quaternion(Parse(parts[2]), Parse(parts[3]), Parse(parts[4]), Parse(parts[5]));
            }
            else if (parts.Length >= 3 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                blendShapeData[parts[0]] = value;
            }
        }

        private static float Parse(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
