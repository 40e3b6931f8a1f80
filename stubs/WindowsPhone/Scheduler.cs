// Stand-in for Microsoft.Phone.Scheduler: the phone's list of scheduled actions, kept in a file
// of the phone's storage so that the app and the agent's process see one list, and the agent
// base class, which the phone shell runs for a scheduled task until it calls NotifyComplete.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PhoneStandIn;

namespace Microsoft.Phone.Scheduler
{
    public abstract class ScheduledAction
    {
        protected ScheduledAction(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract class ScheduledTask : ScheduledAction
    {
        protected ScheduledTask(string name)
            : base(name)
        {
        }

        public string Description { get; set; }
    }

    public sealed class PeriodicTask : ScheduledTask
    {
        public PeriodicTask(string name)
            : base(name)
        {
        }
    }

    public sealed class ResourceIntensiveTask : ScheduledTask
    {
        public ResourceIntensiveTask(string name)
            : base(name)
        {
        }
    }

    public static class ScheduledActionService
    {
        private static readonly object _lock = new object();

        private static string FilePath
        {
            get
            {
                Directory.CreateDirectory(PhoneStorage.Root);
                return Path.Combine(PhoneStorage.Root, "scheduled-actions.txt");
            }
        }

        public static void Add(ScheduledAction action)
        {
            lock (_lock)
            {
                if (Find(action.Name) != null)
                    throw new InvalidOperationException("BNS Error: The action name is already used.");
                var task = (ScheduledTask)action;
                File.AppendAllLines(FilePath, new[] { task.GetType().Name + "\t" + task.Name + "\t" + task.Description });
            }
        }

        public static ScheduledAction Find(string name)
        {
            return GetActions<ScheduledAction>().FirstOrDefault(x => x.Name == name);
        }

        public static void Remove(string name)
        {
            lock (_lock)
            {
                if (Find(name) == null)
                    throw new InvalidOperationException("BNS Error: The action does not exist.");
                File.WriteAllLines(FilePath, File.ReadAllLines(FilePath).Where(x => x.Split('\t')[1] != name));
            }
        }

        public static IEnumerable<T> GetActions<T>()
            where T : ScheduledAction
        {
            lock (_lock)
            {
                if (!File.Exists(FilePath))
                    return new T[0];
                return File.ReadAllLines(FilePath).Select(line => line.Split('\t')).Select(parts =>
                {
                    ScheduledTask task = parts[0] == typeof(PeriodicTask).Name
                        ? (ScheduledTask)new PeriodicTask(parts[1])
                        : new ResourceIntensiveTask(parts[1]);
                    task.Description = parts[2];
                    return task;
                }).OfType<T>().ToList();
            }
        }
    }

    public abstract class ScheduledTaskAgent
    {
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim();

        protected abstract void OnInvoke(ScheduledTask task);

        protected void NotifyComplete()
        {
            _completed.Set();
        }

        /// <summary>
        /// The phone's part: invokes the agent for the task and waits, at most for the time the
        /// phone allows such a task, until the agent calls NotifyComplete. Returns whether it did.
        /// </summary>
        public bool Invoke(ScheduledTask task, TimeSpan timeLimit)
        {
            OnInvoke(task);
            return _completed.Wait(timeLimit);
        }
    }
}
