// Stand-in of Windows.System.Launcher: opening a file with its default app. The stand-in opens
// nothing: it writes the file it would open to standard output and answers whether it exists.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.System
{
    public static class Launcher
    {
        public static IAsyncOperation<bool> LaunchFileAsync(StorageFile file)
        {
            Console.WriteLine("Launcher: open " + file.Path);
            return Task.FromResult(File.Exists(file.Path)).AsAsyncOperation();
        }
    }
}
