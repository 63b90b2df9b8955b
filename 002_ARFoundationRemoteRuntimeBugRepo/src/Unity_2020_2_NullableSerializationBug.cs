/*
 * Round-trips a struct whose field is a nullable struct through BinaryFormatter in memory, and
 * reports whether the float inside came back unchanged. CheckBug gets the bytes from
 * serializeData, deserializes them and passes the result to check. check returns a message naming
 * the running Unity version when the float differs, and null when it matches.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using JetBrains.Annotations;

using UnityEngine;

namespace ARFoundationRemote.Runtime.BugReports
{
    public class Unity_2020_2_NullableSerializationBug : MonoBehaviour
    {
        /// <summary>
        /// Written before serialization and compared after it, so both sides rely on this one
        /// constant.
        /// </summary>
        private const float dummyFloatValue = 123.456f;

        [CanBeNull]
        public static string CheckBug()
        {
            using (var stream = new MemoryStream(serializeData()))
            return check((StructWithNullableField) new BinaryFormatter().Deserialize(stream));
        }

        private static byte[] serializeData()
        {
            var serialized = new StructWithNullableField
            {
                innerStruct = new InnerStruct
                {
                    floatValue = dummyFloatValue
                }
            };

            using (var memoryStream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(memoryStream, serialized);
                return memoryStream.ToArray();
            }
        }

        [CanBeNull]
        private static string check(StructWithNullableField deserialized)
        {
            var innerStruct = deserialized.innerStruct;
            // Value throws InvalidOperationException if the field was deserialized as null.
            var floatValue = innerStruct.Value.floatValue;

            // Approximately allows tiny float differences, so only a lost or altered value
            // produces the message.
            if (!Mathf.Approximately(dummyFloatValue, floatValue))
            {
                return "Unity " + Application.unityVersion +
                    " has a bug that prevents the plugin from working correctly. Please follow this bug report to track the status:\n" +
                    "https://issuetracker.unity3d.com/issues/serialization-il2cpp-binaryformatter-dot-deserialize-method-fails-to-deserialize-a-nullable-struct-field-with-multiple-fields";
            }

            return null;
        }

        [Serializable]
        private struct InnerStruct
        {
            public float floatValue;

            /// <summary>
            /// Never assigned here, so it is serialized as false, but it gives InnerStruct a second
            /// field.
            /// </summary>
            [UsedImplicitly]
            public bool boolValue;
        }

        [Serializable]
        private struct StructWithNullableField
        {
            public InnerStruct? innerStruct;
        }
    }
}
