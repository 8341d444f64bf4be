// Replacement for Microsoft.Xna.Framework.Storage (not in MonoGame): one storage device, whose
// containers are folders on disk under STORAGE_ROOT (default: the user's local data folder).
using System;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        public bool IsConnected
        {
            get { return true; }
        }

        /// <summary>
        /// There is only one device, so the selector picks it at once and calls back before returning.
        /// </summary>
        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            return Complete(new StorageDevice(), callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)((StorageResult)result).Value;
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            // XNA keeps containers in a per-game folder under the user's saved games; here the
            // folder is STORAGE_ROOT, or the local app data's SavedGames, plus the display name,
            // and an open container does not stop another from opening.
            string root = Environment.GetEnvironmentVariable("STORAGE_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SavedGames");
            string folder = Path.Combine(root, displayName);
            Directory.CreateDirectory(folder);
            return Complete(new StorageContainer(folder), callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)((StorageResult)result).Value;
        }

        static IAsyncResult Complete(object value, AsyncCallback callback, object state)
        {
            StorageResult result = new StorageResult(value, state);
            if (callback != null)
                callback(result);
            return result;
        }

        sealed class StorageResult : IAsyncResult
        {
            public readonly object Value;
            readonly object state;

            public StorageResult(object value, object state)
            {
                Value = value;
                this.state = state;
            }

            public object AsyncState { get { return state; } }
            public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        readonly string folder;

        internal StorageContainer(string folder)
        {
            this.folder = folder;
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(folder, file));
        }

        public Stream OpenFile(string file, FileMode mode)
        {
            return File.Open(Path.Combine(folder, file), mode);
        }

        public Stream CreateFile(string file)
        {
            return File.Create(Path.Combine(folder, file));
        }

        public void DeleteFile(string file)
        {
            File.Delete(Path.Combine(folder, file));
        }

        /// <summary>
        /// Nothing is released here, while XNA's Dispose closes the container, which must happen
        /// before the next container opens.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
