/*
 * Adapts a UWP CoreDispatcher to IUiDispatcher, reporting thread access and queuing callbacks at
 * normal priority; the returned task finishes after the callback runs.
 */
using ThunderboltControlApp.Helpers;
using System;
using System.Threading.Tasks;
using Windows.UI.Core;

namespace ThunderboltControlApp.Views
{
    sealed class UwpUiDispatcher : IUiDispatcher
    {
        private readonly CoreDispatcher _uiDispatcher;

        public UwpUiDispatcher(CoreDispatcher uiDispatcher)
        {
            _uiDispatcher = uiDispatcher;
        }

        public bool HasThreadAccess => _uiDispatcher.HasThreadAccess;

        public async Task RunAsync(Action callback)
        {
            await _uiDispatcher.RunAsync(CoreDispatcherPriority.Normal, new DispatchedHandler(callback));
        }
    }
}
