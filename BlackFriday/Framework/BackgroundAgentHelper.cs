using System;
using Microsoft.Phone.Scheduler;

namespace BlackFriday.Framework
{
    public class BackgroundAgentHelper
    {
        /// <summary>
        /// Exceptions are swallowed, so removing a name that is not scheduled does nothing.
        /// </summary>
        public void RemoveAgent(string name)
        {
            try
            {
                ScheduledActionService.Remove(name);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns whether T is now scheduled. Each kind of task is scheduled under its own name,
        /// since the phone refuses two actions with one name; it also refuses when the user has
        /// turned background agents off.
        /// </summary>
        public bool Register<T>(string name, string description, bool enabled)
            where T : ScheduledTask
        {
            var taskName = name + typeof(T).Name;
            RemoveAgent(taskName);
            if (!enabled)
                return false;

            try
            {
                var task = (T)Activator.CreateInstance(typeof(T), taskName);
                task.Description = description;
                ScheduledActionService.Add(task);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
