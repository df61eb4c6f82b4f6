/*
 * Lets the user pick a .bin file from the computer folder, logs the choice and returns the file's
 * full contents as bytes. The file's path is recorded in App.SelectedFile. If the picker is
 * dismissed, it logs the cancellation and returns null, and App.SelectedFile is left unchanged.
 */
using System.IO;
using System.Threading.Tasks;

using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using ThunderboltControlApp.Helpers;
using System;
using ThunderboltControlApp;

namespace ThunderboltControlApp.Services
{
    internal static class FileAccessService
    {
        public static async Task<byte[]> ReadFileUsingPicker()
        {
            FileOpenPicker fileOpenPicker = new FileOpenPicker();
            fileOpenPicker.ViewMode = PickerViewMode.Thumbnail;
            fileOpenPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            // Only files with the .bin extension are offered in the picker.
            fileOpenPicker.FileTypeFilter.Add(".bin");

            StorageFile file = await fileOpenPicker.PickSingleFileAsync();
            byte[] image = null;
            if (file != null)
            {
                App.CurrentEx.Log("Picked File: "+file.Name, App.Verbosity.High);
                image = await file.ReadBytesAsync();
                // The path is stored only after the bytes have been read.
                App.SelectedFile = file.Path;
            }
            else
            {
                App.CurrentEx.Log("File picking canceled", App.Verbosity.High);
            }
            return image;
            
        }
    }
}
