/*
 * Holds a SHA-256 fingerprint of a byte array as a Base64 string that Unity serializes. Create
 * fills it in. Equals compares two fingerprints ordinally and treats null and empty strings as the
 * same empty hash.
 */
using System.Security.Cryptography;
using System;

namespace Aquifer.BelvoLio
{
    [Serializable]
    public struct AssetHash : IEquatable<AssetHash>
    {
        [UnityEngine.SerializeField]
        private string hashValue;

        public bool IsEmpty => string.IsNullOrEmpty(hashValue);
        public static AssetHash Empty => new AssetHash();

        public bool Equals(AssetHash other)
        {
            if (string.IsNullOrEmpty(hashValue) != string.IsNullOrEmpty(other.hashValue))
            {
                return false;
            }

            if (string.IsNullOrEmpty(hashValue))
            {
                return true;
            }

            return hashValue.Equals(other.hashValue, StringComparison.Ordinal);
        }

        public static AssetHash Create(byte[] inBytes)
        {
            AssetHash curHash = new AssetHash();

            SHA256 hasher = SHA256.Create();
            // The 32-byte digest always encodes to 44 Base64 characters.
            curHash.hashValue = Convert.ToBase64String(hasher.ComputeHash(inBytes));

            return curHash;
        }
    }
}
