using drivers_api;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ThunderboltControlApp.Core.Exceptions;
using ThunderboltControlApp.Models;
using ThunderboltControlApp.Services;
using Windows.Devices.Custom;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Convert = drivers_api.Convert;

namespace ThunderboltControlApp.Helpers
{
    /// <summary>
    /// Wraps driver IOCTL calls, UI-thread dispatch and small formatting helpers shared by the
    /// pages and models.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// Calls an action on the UI thread of the application
        /// </summary>
        /// <param name="d">An ui component that is linked to the UI thread</param>
        /// <param name="a">A callback to execute</param>
        /// <returns></returns>
        internal static async Task AccessUiThread(DependencyObject d, Action a)
        {
            // Runs the callback inline when already on the UI thread, so the task completes
            // synchronously and no dispatcher round trip is queued.
            if (d.Dispatcher.HasThreadAccess)
                a();
            else
                await d.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => a());
        }


        /// <summary>
        /// Calls an action on the UI thread of the application
        /// </summary>
        /// <param name="d">An ui component that is linked to the UI thread</param>
        /// <param name="a">A callback to execute</param>
        /// <param name="p1">A param for the callback</param>
        /// <returns></returns>
        internal static async Task AccessUiThread<T>(DependencyObject d, Action<T> a, T p1)
        {
            // Same as the parameterless overload; the argument is captured in the lambda when the
            // call has to be marshalled.
            if (d.Dispatcher.HasThreadAccess)
                a(p1);
            else
                await d.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => a(p1));
        }


        /// <summary>
        /// Calls a IOCTL on the driver and returns the received structure of type O
        /// </summary>
        /// <param name="dev"> driver to send to request to</param>
        /// <param name="ioctl">IOCTL code</param>
        /// <returns>A task that represents the returned structure</returns>
        internal static async Task<O> CallIoctlDriverApiReadAsync<O>(CustomDevice dev, IOControlCode ioctl) where O : IDriverApiData, new()
        {
            // 8 KB should be enough for driver responses.
            byte[] outBuffer = new byte[8 * 1024];

            // Send the IOCTL asynchronously.
            await dev.SendIOControlAsync(ioctl, null, outBuffer.AsBuffer());

            // Construct the class from the raw byte buffer from the driver.
            var outInputStream = new DriverApiInputStream(new MemoryStream(outBuffer));
            // The driver response is parsed from the start of the fixed 8 KB buffer; bytes past
            // what the driver wrote stay zero.
            var outObj = new O();
            // A false result from Deserialize is turned into an exception, so callers never
            // receive a partly filled object.
            if (!outObj.Deserialize(outInputStream))
            {
                throw new DriverCommunicationException("CallIoctlDriverApiRead: failed to de-serialize a response to ioctl - " +
                    ioctl.ToString());
            }

            return outObj;
        }


        /// <summary>
        /// Truncates a file path to a given number of tokens: e.g., c:\a\b\c.txt with nameTokensCnt=2 => b\c.txt
        /// </summary>
        /// <param name="filepath">A path to truncate</param>
        /// <param name="nameTokensCnt">Number of tokens</param>
        /// <returns>A truncated path</returns>
        internal static string ToShortFileName(string filepath, int nameTokensCnt = 2)
        {
            // Only backslashes split the path; a path with forward slashes comes back whole.
            // Example: "c:\a\b\c.txt" with 2 gives "b\c.txt".
            var fileTokens = filepath.Split('\\');
            // With fewer tokens than requested, the path is rejoined unchanged.
            if (fileTokens.Count() <= nameTokensCnt)
                return string.Join('\\', fileTokens);
            return string.Join('\\', fileTokens.Skip(fileTokens.Count() - nameTokensCnt));
        }


        /// <summary>
        /// Calls an IOCTL with buffers on the driver. This function does not return the buffer sent by the driver as the output buffer
        /// </summary>
        /// <param name="dev">Driver object to send the IOCTL to</param>
        /// <param name="ioctl">IOCTL code</param>
        /// <param name="objToSend">ioctl data</param>
        /// <returns></returns>
        internal static async Task CallIoctlDriverApiWriteAsync<I>(CustomDevice dev, IOControlCode ioctl, I objToSend) where I : IDriverApiData
        {
            // The serialized request must fit in 2 KB; the stream is backed by this fixed array.
            byte[] inBuffer = new byte[2 * 1024];
            var inOutputStream = new DriverApiOutputStream(new MemoryStream(inBuffer));
            if (objToSend.Serialize(inOutputStream) != true)
            {
                throw new Exception("CallIoctlDriverApiWrite: Unable to serialize the object, ioctl - " + ioctl.ToString());
            }
            IBuffer inBufferData = inBuffer.AsBuffer();
            // The buffer length is cut to the bytes actually written, so the driver sees only the
            // serialized data and not the trailing zeros.
            inBufferData.Length = (uint)inOutputStream.GetLength();
            await dev.SendIOControlAsync(ioctl, inBufferData, null);
        }

        /// <summary>
        /// Calls a simple IOCTL, which doesn't have any associated data
        /// </summary>
        /// <typeparam name="O">The returned structure from the driver</typeparam>
        /// <param name="dev">Driver to send the request to</param>
        /// <param name="ioctl">IOCTL to call</param>
        /// <returns></returns>
        internal static async Task<O> CallIoctlSimpleReadAsync<O>(CustomDevice dev, IOControlCode ioctl)
        {
            // Serialize the request
            byte[] outBuffer = new byte[Marshal.SizeOf(typeof(O))];

            // Send the IOCTL asynchronously.
            await dev.SendIOControlAsync(ioctl, null, outBuffer.AsBuffer());

            // Construct the class from the raw byte buffer from the driver.
            return Convert.ByteArrayToStructure<O>(outBuffer);
        }

        /// <summary>
        /// Calls a simple IOCTL, which has an input structure and no output
        /// </summary>
        /// <typeparam name="I">The input data type</typeparam>
        /// <param name="dev">Driver to send the request to</param>
        /// <param name="ioctl">IOCTL to call</param>
        /// <param name="objToSend">Input buffer</param>
        /// <returns></returns>
        internal static async Task CallIoctlSimpleWriteAsync<I>(CustomDevice dev, IOControlCode ioctl, I objToSend)
        {
            byte[] inBuffer = Convert.StructureToByteArray<I>(objToSend);

            // Send the IOCTL asynchronously.
            await dev.SendIOControlAsync(ioctl, inBuffer.AsBuffer(), null);
        }


        /// <summary>
        /// Calls a simple IOCTL, which has an input structure
        /// </summary>
        /// <typeparam name="I">The input data type</typeparam>
        /// <typeparam name="O">The output data type</typeparam>
        /// <param name="dev">Driver to send the requeust to</param>
        /// <param name="ioctl">IOCTL to call</param>
        /// <param name="objToSend">Input buffer</param>
        /// <param name="t">Timeout</param>
        /// <returns></returns>
        internal static async Task<O> CallIoctlSimpleReadWriteAsync<I, O>(CustomDevice dev, IOControlCode ioctl, I objToSend, CancellationToken t)
        {
            // Serialize the request
            byte[] outBuffer = new byte[Marshal.SizeOf(typeof(O))];
            // The output buffer is sized exactly to the marshalled size of O, so the driver must
            // reply with at most that many bytes.
            byte[] inBuffer = Convert.StructureToByteArray(objToSend);

            // Send the IOCTL asynchronously.
            await dev.SendIOControlAsync(ioctl, inBuffer.AsBuffer(), outBuffer.AsBuffer()).AsTask(t);

            // Construct the class from the raw byte buffer from the driver.
            return Convert.ByteArrayToStructure<O>(outBuffer);
        }

        /// <summary>
        /// Calls an IOCTL with an input structure and de-serializes the driver's response.
        /// The size of the output buffer can be set based on the expected length of the response.
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="ioctl"></param>
        /// <param name="objToSend"></param>
        /// <param name="t"></param>
        /// <param name="outBufSize"></param>
        /// <returns></returns>
        internal static async Task<O> CallIoctlDriverApiReadSimpleWriteAsync<I, O>(CustomDevice dev, IOControlCode ioctl,
            I objToSend, CancellationToken t, ulong outBufSize = 8 * 1024) where O : IDriverApiData, new()
        {
            // 8 KB should be enough for driver responses.
            byte[] outBuffer = new byte[outBufSize];

            // Serialize the request
            byte[] inBuffer = Convert.StructureToByteArray(objToSend);

            // Send the IOCTL asynchronously.
            await dev.SendIOControlAsync(ioctl, inBuffer.AsBuffer(), outBuffer.AsBuffer()).AsTask(t);

            // Construct the class from the raw byte buffer from the driver.
            var outInputStream = new DriverApiInputStream(new MemoryStream(outBuffer));
            // Unlike the read-only variant, the output buffer size is chosen by the caller and
            // defaults to 8 KB.
            var outObj = new O();
            // Parse failure raises DriverCommunicationException rather than returning a default
            // object.
            if (!outObj.Deserialize(outInputStream))
            {
                throw new DriverCommunicationException("CallIoctlDriverApiReadWrite: failed to deserialize a response to ioctl - " +
                    ioctl.ToString());
            }

            return outObj;
        }

        /// <summary>
        /// Navigation is dispatched to the UI thread because the frame can only be touched there.
        /// </summary>
        internal static async Task NavigateAsync(DependencyObject d, Type pageType)
        {
            await Utilities.AccessUiThread(d, (t) => NavigationService.Navigate(t), pageType);
        }


        /// <summary>
        /// Uses the communicator's default GetDeviceInfoAsync overload and reads its safe-mode
        /// flag.
        /// </summary>
        internal static async Task<bool> GetSafeModeIndicationAsync(IDriverCommunicator drv)
        {
            var info = await drv.GetDeviceInfoAsync();
            return info.m_inSafeMode;
        }


        /// <summary>
        /// Gets the hex string of a byte array of data
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        internal static string ByteArrToStr(this byte[] arr)
        {
            // Two hex characters per byte. Bytes are emitted in reverse order, so { 0x01, 0xab }
            // becomes "ab01".
            var sb = new StringBuilder(arr.Length * 2);
            foreach (byte b in arr.Reverse())
            {
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }
    }
}
