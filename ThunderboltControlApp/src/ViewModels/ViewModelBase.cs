/*
 * Base for view models that follow drivers. The constructor hands this instance to a
 * DriverTracker, Start and Stop just await that tracker, and subclasses implement the abstract
 * add, remove and listener members.
 */
using System;
using System.Threading.Tasks;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Models;

namespace ThunderboltControlApp.ViewModels
{
	public abstract class ViewModelBase : Observable, IEntityTrackingDriver
	{
		readonly DriverTracker _drvTracker;
		readonly IUiDispatcher _uiDispatcher;

		public abstract void AddDriverEventListeners(IDriverCommunicator drv);
		public abstract Task OnDriverAddedAsync(IDriverCommunicator drv);
        public abstract Task OnDriverRemovedAsync(IDriverCommunicator drv);
        public abstract void RemoveDriverEventListeners(IDriverCommunicator drv);

		public ViewModelBase(IUiDispatcher uiDispatcher)
		{
			_uiDispatcher = uiDispatcher;
			_drvTracker = new DriverTracker(this);
		}

		public async Task Start()
		{
			await _drvTracker.Start();
		}

		public async Task Stop()
		{
			await _drvTracker.Stop();
		}

		/// <summary>
		/// Runs the action inline when already on the UI thread and otherwise awaits it through the
		/// dispatcher, so callers can use it from any thread.
		/// </summary>
		protected async Task EnqueueToUiThread(Action a)
        {
            if (_uiDispatcher.HasThreadAccess)
            {
                a();
            }
            else
            {
                await _uiDispatcher.RunAsync(a);
            }
        }
	}
}
