/*
 * Lets callers check UI-thread access or queue a callback onto that thread.
 */
using System;
using System.Threading.Tasks;

namespace ThunderboltControlApp.Helpers
{
    public interface IUiDispatcher
    {
        bool HasThreadAccess { get; }
        Task RunAsync(Action callback);
    }
}
