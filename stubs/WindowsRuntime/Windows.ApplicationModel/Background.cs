// Stand-in of Windows.ApplicationModel.Background: registering background tasks (kept for the
// process in BackgroundTaskRegistration.AllTasks) and the running task's instance. A registered
// task runs when Windows (a test) activates the app in the background with it, through
// Windows.StandIn.Host.ActivateInBackgroundAsync and a Windows.StandIn.BackgroundTaskInstance.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Windows.ApplicationModel.Background
{
    public enum BackgroundTaskCancellationReason
    {
        Abort = 0,
        Terminating = 1,
        LoggingOff = 2,
        ServicingUpdate = 3,
        IdleTask = 4,
        Uninstall = 5,
        ConditionLoss = 6,
        SystemPolicy = 7,
        QuietHoursEntered = 8,
        ExecutionTimeExceeded = 9,
        ResourceRevocation = 10,
        EnergySaver = 11,
    }

    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public interface IBackgroundTaskInstance
    {
        Guid InstanceId { get; }

        uint Progress { get; set; }

        BackgroundTaskRegistration Task { get; }

        object TriggerDetails { get; }

        event BackgroundTaskCanceledEventHandler Canceled;

        BackgroundTaskDeferral GetDeferral();
    }

    public sealed class BackgroundTaskDeferral
    {
        private readonly Action _complete;

        internal BackgroundTaskDeferral(Action complete)
        {
            _complete = complete;
        }

        public void Complete()
        {
            _complete();
        }
    }

    public interface IBackgroundTrigger
    {
    }

    public sealed class TimeTrigger : IBackgroundTrigger
    {
        /// <summary>Runs every freshnessTime minutes (15 at least), once when oneShot.</summary>
        public TimeTrigger(uint freshnessTime, bool oneShot)
        {
            // This stub throws in the constructor, while Windows accepts the value here and throws
            // only when the task is registered.
            if (freshnessTime < 15)
            {
                throw new ArgumentException("A time trigger's freshness time is 15 minutes or more.", nameof(freshnessTime));
            }
            FreshnessTime = freshnessTime;
            OneShot = oneShot;
        }

        public uint FreshnessTime { get; }

        public bool OneShot { get; }
    }

    public interface IBackgroundCondition
    {
    }

    public enum SystemConditionType
    {
        Invalid = 0,
        UserPresent = 1,
        UserNotPresent = 2,
        InternetAvailable = 3,
        InternetNotAvailable = 4,
        SessionConnected = 5,
        SessionDisconnected = 6,
        FreeNetworkAvailable = 7,
        BackgroundWorkCostNotHigh = 8,
    }

    public sealed class SystemCondition : IBackgroundCondition
    {
        public SystemCondition(SystemConditionType conditionType)
        {
            ConditionType = conditionType;
        }

        public SystemConditionType ConditionType { get; }
    }

    public interface IBackgroundTaskRegistration
    {
        Guid TaskId { get; }

        string Name { get; }

        void Unregister(bool cancelTask);
    }

    public sealed class BackgroundTaskRegistration : IBackgroundTaskRegistration
    {
        /// <summary>
        /// Registrations live only in this static dictionary and are lost when the process exits,
        /// whereas Windows keeps them across app restarts until they are unregistered.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, IBackgroundTaskRegistration> _allTasks = new ConcurrentDictionary<Guid, IBackgroundTaskRegistration>();

        internal BackgroundTaskRegistration(string name, IBackgroundTrigger trigger)
        {
            Name = name;
            Trigger = trigger;
        }

        /// <summary>The app's registered tasks (kept for the process).</summary>
        public static IReadOnlyDictionary<Guid, IBackgroundTaskRegistration> AllTasks => _allTasks;

        public Guid TaskId { get; } = Guid.NewGuid();

        public string Name { get; }

        public IBackgroundTrigger Trigger { get; }

        /// <summary>
        /// The cancelTask argument is ignored in this stub, which only drops the registration from
        /// AllTasks; on Windows, passing true also cancels running instances of the task.
        /// </summary>
        public void Unregister(bool cancelTask)
        {
            _allTasks.TryRemove(TaskId, out _);
        }

        internal static void Add(BackgroundTaskRegistration registration)
        {
            _allTasks[registration.TaskId] = registration;
        }
    }

    public sealed class BackgroundTaskBuilder
    {
        private IBackgroundTrigger _trigger;

        public string Name { get; set; } = "";

        public void SetTrigger(IBackgroundTrigger trigger)
        {
            _trigger = trigger;
        }

        /// <summary>Conditions are not checked: the task runs when the test activates it.</summary>
        public void AddCondition(IBackgroundCondition condition)
        {
        }

        public BackgroundTaskRegistration Register()
        {
            if (_trigger == null)
            {
                throw new InvalidOperationException("A background task needs a trigger.");
            }
            var registration = new BackgroundTaskRegistration(Name, _trigger);
            BackgroundTaskRegistration.Add(registration);
            return registration;
        }
    }
}
