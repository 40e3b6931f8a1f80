using System;
using Microsoft.Phone.Info;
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
    }
}
