// Stand-in for Firebase Storage: the bucket is the folder <StandInEngine.Root>/storage on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase.Storage
{
    public class StorageException : Exception
    {
        public const int ErrorUnknown = -13000;
        public const int ErrorObjectNotFound = -13010;
        public const int ErrorInvalidArgument = -13050;

        public StorageException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }

        public int ErrorCode { get; }
    }

    public sealed class FirebaseStorage
    {
        static readonly Dictionary<string, FirebaseStorage> instances = new Dictionary<string, FirebaseStorage>();

        FirebaseStorage(FirebaseApp app) { App = app; }

        public FirebaseApp App { get; }

        public static FirebaseStorage GetInstance(FirebaseApp app)
        {
            lock (instances)
            {
                if (!instances.TryGetValue(app.Name, out FirebaseStorage storage))
                    instances[app.Name] = storage = new FirebaseStorage(app);
                return storage;
            }
        }

        // Every bucket name maps to the one local folder.
        internal static string BucketFolder => Path.Combine(StandInEngine.Root, "storage");

        // Takes gs://<bucket>/<path>, https://firebasestorage.googleapis.com/v0/b/<bucket>/o/<escaped path>,
        // or a file:// URL (or plain path) inside the local bucket folder, as GetDownloadUrlAsync gives.
        public StorageReference GetReferenceFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException("The storage Uri cannot be empty.");
            string path;
            if (url.StartsWith("gs://", StringComparison.OrdinalIgnoreCase))
            {
                string rest = url.Substring(5);
                int slash = rest.IndexOf('/');
                path = slash < 0 ? "" : rest.Substring(slash + 1);
            }
            else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(url);
                string abs = uri.AbsolutePath;
                int o = abs.IndexOf("/o/", StringComparison.Ordinal);
                if (!abs.StartsWith("/v0/b/", StringComparison.Ordinal) || o < 0)
                    throw new ArgumentException("The storage Uri could not be parsed: " + url);
                path = Uri.UnescapeDataString(abs.Substring(o + 3));
            }
            else
            {
                string local = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
                string full = Path.GetFullPath(local);
                string root = Path.GetFullPath(BucketFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(root, StringComparison.Ordinal))
                    throw new ArgumentException("The storage Uri could not be parsed: " + url);
                path = full.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
            }
            return new StorageReference(this, StorageReference.Normalize(path));
        }
    }

    public sealed class StorageMetadata
    {
        internal StorageMetadata(string path, FileInfo file)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            SizeBytes = file.Length;
            using (var md5 = MD5.Create())
            using (var stream = file.OpenRead())
                Md5Hash = Convert.ToBase64String(md5.ComputeHash(stream));
        }

        public string Path { get; }
        public string Name { get; }
        public long SizeBytes { get; }
        // Base64 of the MD5 of the stored bytes, as the service reports it.
        public string Md5Hash { get; }
    }

    public sealed class StorageReference
    {
        readonly FirebaseStorage storage;

        internal StorageReference(FirebaseStorage storage, string path)
        {
            this.storage = storage;
            Path = path;
        }

        public string Path { get; }
        public string Name => Path.Length == 0 ? "" : Path.Substring(Path.LastIndexOf('/') + 1);

        public StorageReference Child(string pathString) => new StorageReference(storage, Normalize(Path + "/" + pathString));

        // Empty segments are dropped; "." and ".." are refused so a reference never leaves the bucket.
        internal static string Normalize(string path)
        {
            var parts = new List<string>();
            foreach (string part in path.Replace('\\', '/').Split('/'))
            {
                if (part.Length == 0)
                    continue;
                if (part == "." || part == "..")
                    throw new ArgumentException("Invalid storage path: " + path);
                parts.Add(part);
            }
            return string.Join("/", parts);
        }

        string FilePath
        {
            get
            {
                if (Path.Length == 0)
                    throw new StorageException(StorageException.ErrorInvalidArgument, "The bucket root is not an object.");
                return System.IO.Path.Combine(FirebaseStorage.BucketFolder, Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
            }
        }

        static string LocalPath(string fileUri)
        {
            if (fileUri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                return fileUri.Substring("file://".Length);
            return fileUri;
        }

        StorageException NotFound() => new StorageException(StorageException.ErrorObjectNotFound, "Object does not exist at location: " + Path);

        /// <summary>
        /// The work runs on the calling thread, and the returned task is already complete, unlike
        /// the SDK's transfers. Only StorageException and ArgumentException pass through as they
        /// are; any other error becomes ErrorUnknown with the original message.
        /// </summary>
        static Task<T> Run<T>(Func<T> work)
        {
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception e)
            {
                if (e is StorageException || e is ArgumentException)
                    return Task.FromException<T>(e);
                return Task.FromException<T>(new StorageException(StorageException.ErrorUnknown, e.Message));
            }
        }

        public Task<StorageMetadata> PutFileAsync(string filePath)
        {
            return Run(() =>
            {
                string source = LocalPath(filePath);
                if (!File.Exists(source))
                    throw new StorageException(StorageException.ErrorUnknown, "The local file does not exist: " + source);
                string target = FilePath;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                File.Copy(source, target, true);
                return new StorageMetadata(Path, new FileInfo(target));
            });
        }

        public Task GetFileAsync(string destinationFilePath)
        {
            return Run(() =>
            {
                string source = FilePath;
                if (!File.Exists(source))
                    throw NotFound();
                string target = LocalPath(destinationFilePath);
                string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target));
                Directory.CreateDirectory(dir);
                File.Copy(source, target, true);
                return true;
            });
        }

        // A file:// URL of the stored object.
        public Task<Uri> GetDownloadUrlAsync()
        {
            return Run(() =>
            {
                string file = FilePath;
                if (!File.Exists(file))
                    throw NotFound();
                return new Uri(System.IO.Path.GetFullPath(file));
            });
        }

        public Task<StorageMetadata> GetMetadataAsync()
        {
            return Run(() =>
            {
                string file = FilePath;
                if (!File.Exists(file))
                    throw NotFound();
                return new StorageMetadata(Path, new FileInfo(file));
            });
        }

        // Removes the object, then any folders it leaves empty (the bucket has no real folders).
        public Task DeleteAsync()
        {
            return Run(() =>
            {
                string file = FilePath;
                if (!File.Exists(file))
                    throw NotFound();
                File.Delete(file);
                string root = System.IO.Path.GetFullPath(FirebaseStorage.BucketFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file));
                while (dir != null && dir.Length > root.Length && Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    Directory.Delete(dir);
                    dir = System.IO.Path.GetDirectoryName(dir);
                }
                return true;
            });
        }
    }
}
