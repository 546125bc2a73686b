// Stands in for XNA 4.0's Microsoft.Xna.Framework.Storage: the console's storage devices (hard drive, memory
// units), which these machines lack. The storage device is a folder in the user's data folder and each container
// a sub-folder of it, named as asked.
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        private string mPath;

        private StorageDevice(string path)
        {
            mPath = path;
        }

        // There is one device, so the selector picks it without asking.
        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(delegate
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "AstroCluster");
                Directory.CreateDirectory(path);
                return new StorageDevice(path);
            }, callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)CompletedAsyncResult.End(result);
        }

        public bool IsConnected
        {
            get { return Directory.Exists(mPath); }
        }

        public long FreeSpace
        {
            get { return new DriveInfo(mPath).AvailableFreeSpace; }
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(delegate
            {
                string path = Path.Combine(mPath, displayName);
                Directory.CreateDirectory(path);
                return new StorageContainer(path);
            }, callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)CompletedAsyncResult.End(result);
        }
    }

    public class StorageContainer : IDisposable
    {
        private string mPath;

        internal StorageContainer(string path)
        {
            mPath = path;
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(mPath, file));
        }

        public Stream OpenFile(string file, FileMode fileMode, FileAccess fileAccess)
        {
            return File.Open(Path.Combine(mPath, file), fileMode, fileAccess);
        }

        // A folder holds nothing open: the streams from OpenFile are closed by their users.
        public void Dispose()
        {
        }
    }
}
