/*
 * Keeps one lazily built list of the app's background task objects and registers each of them with
 * the system. On background activation, it finds the object whose class name matches the activated
 * registration and starts it without awaiting. The list is built on first access and shared by all
 * callers, so the same object serves every activation of its task. A static helper looks up the
 * system registration for a given task type.
 */
using System.Linq;

using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Background;

using ThunderboltControlApp.BackgroundTasks;
using System.Threading.Tasks;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Activation;

namespace ThunderboltControlApp.Services
{
    internal sealed class BackgroundTaskService : ActivationHandler<BackgroundActivatedEventArgs>
    {
        private static readonly System.Lazy<System.Collections.Generic.IEnumerable<BackgroundTask>>
            BackgroundTaskInstances = new System.Lazy<System.Collections.Generic.IEnumerable<BackgroundTask>>(() => CreateInstances());
        public static System.Collections.Generic.IEnumerable<BackgroundTask> BackgroundTasks
        {
            get
            {
                return BackgroundTaskInstances.Value;
            }
        }
        public void RegisterBackgroundTasks()
        {
            foreach (var task in BackgroundTasks)
            {
                task.Register();
            }
        }
        public static BackgroundTaskRegistration GetBackgroundTasksRegistration<T>() where T : BackgroundTask
        {
            // Returns null when no registration carries the type's name. Otherwise, the first
            // registration with that name is returned.
            var taskRegistered = BackgroundTaskRegistration.AllTasks.Any(t => t.Value.Name == typeof(T).Name);
            if (!taskRegistered)
            {
                return null;
            }

            return (BackgroundTaskRegistration)BackgroundTaskRegistration.AllTasks.FirstOrDefault(t => t.Value.Name == typeof(T).Name).Value;
        }
        public void Start(IBackgroundTaskInstance taskInstance)
        {
            // When the instance or its task is missing, null is passed to Match. No class name
            // equals null, so nothing is started.
            var task = BackgroundTasks.FirstOrDefault(b => b.Match(taskInstance?.Task?.Name));
            if (task == null)
            {
                return;
            }

            // The returned task is not awaited, so activation handling returns as soon as the task
            // is launched.
            task.RunAsync(taskInstance).FireAndForget();
        }

        protected sealed override async Task HandleInternalAsync(BackgroundActivatedEventArgs args)
        {
            Start(args.TaskInstance);
            // Start does not wait for the background work, so this awaits an already completed
            // task only to satisfy the async signature.
            await Task.CompletedTask;
        }

        private static System.Collections.Generic.IEnumerable<BackgroundTask> CreateInstances()
        {
            var instances = new System.Collections.Generic.List<BackgroundTask>();
            // A task class is registered and can be matched on activation only if it is added to
            // this list.
            instances.Add(new MyBackgroundTask());

            return instances;
        }
    }
}
