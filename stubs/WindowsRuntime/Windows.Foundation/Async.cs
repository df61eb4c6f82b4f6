// Stand-in of the Windows Runtime's asynchronous operations (Windows.Foundation) and of the .NET
// projection's helpers for them (AsyncInfo.Run, AsTask, GetAwaiter), backed by Tasks.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// Only Cancel is declared here; the Windows Runtime's IAsyncInfo also has Id, Status,
    /// ErrorCode and Close.
    /// </summary>
    public interface IAsyncInfo
    {
        void Cancel();
    }

    public interface IAsyncAction : IAsyncInfo
    {
    }

    /// <summary>
    /// Unlike the Windows Runtime interface, there is no GetResults or Completed, so a result is
    /// reached only through AsTask or await.
    /// </summary>
    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal interface ITaskBacked
    {
        Task BackingTask { get; }
    }

    /// <summary>An asynchronous operation that runs a Task and cancels it through its own token.</summary>
    internal sealed class TaskAsyncOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction, ITaskBacked
    {
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        internal Task<TResult> Task { get; }

        public Task BackingTask => Task;

        internal TaskAsyncOperation(Func<CancellationToken, Task<TResult>> start)
        {
            Task = start(_cancel.Token);
        }

        public void Cancel()
        {
            _cancel.Cancel();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        public static IAsyncOperation<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> taskProvider)
        {
            return new TaskAsyncOperation<TResult>(taskProvider);
        }

        public static IAsyncAction Run(Func<CancellationToken, Task> taskProvider)
        {
            return new TaskAsyncOperation<bool>(async token => { await taskProvider(token); return true; });
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            // Only operations this stub creates can be cast here; any other implementation throws
            // InvalidCastException, unlike the .NET projection, which accepts any IAsyncOperation.
            return ((TaskAsyncOperation<TResult>)source).Task;
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            return _WithCancellation(source, source.AsTask(), cancellationToken);
        }

        public static Task AsTask(this IAsyncAction source)
        {
            return ((ITaskBacked)source).BackingTask;
        }

        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken)
        {
            return _WithCancellation(source, source.AsTask(), cancellationToken);
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            return new TaskAsyncOperation<TResult>(_ => source);
        }

        public static IAsyncAction AsAsyncAction(this Task source)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(_ => source);
        }

        private static Task _WithCancellation(IAsyncInfo source, Task task, CancellationToken cancellationToken)
        {
            cancellationToken.Register(source.Cancel);
            return task;
        }

        private static Task<TResult> _WithCancellation<TResult>(IAsyncInfo source, Task<TResult> task, CancellationToken cancellationToken)
        {
            cancellationToken.Register(source.Cancel);
            return task;
        }
    }
}
