// Stand-in of Windows.Storage.StorageFolder and StorageFile: a folder and a file of the local
// file system. Names may use Windows' separator '\'.
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>The file of that (relative) name in the folder; fails with FileNotFoundException when there is none.</summary>
        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            return global::System.Threading.Tasks.Task.Run(() =>
            {
                var path = global::System.IO.Path.Combine(Path, name.Replace('\\', global::System.IO.Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", path);
                }
                return new StorageFile(path);
            }).AsAsyncOperation();
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
