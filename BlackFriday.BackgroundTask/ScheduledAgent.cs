/*
 * Refreshes outdated store item lists in the background when the phone's scheduler runs the agent.
 * OnInvoke asks DataProvider for the stores, ranks the ones not refreshed today by age, and
 * requests items for each of them. A counter shared by the item callbacks calls NotifyComplete
 * once the last callback arrives. Resource-intensive runs refresh every outdated store, while
 * periodic runs refresh at most seven.
 */
using System;
using Microsoft.Phone.Scheduler;
using System.Windows;
using System.Diagnostics;
using BlackFriday.Core.Data;
using BlackFriday.Core.Business.Entities;
using System.Linq;
using System.Threading;

namespace BlackFriday.BackgroundTask
{
    public class ScheduledAgent : ScheduledTaskAgent
    {
        /// <summary>
        /// Static, so instances created after the first skip the subscription below.
        /// </summary>
        private static volatile bool _classInitialized;

        public ScheduledAgent()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;
                // Subscribe to the managed exception handler
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    Application.Current.UnhandledException += ScheduledAgent_UnhandledException;
                });
            }
        }

        /// Code to execute on Unhandled Exceptions
        private void ScheduledAgent_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        protected override void OnInvoke(ScheduledTask task)
        {
            bool isIntensive = task is ResourceIntensiveTask;

            try
            {
                var dataprovider = new DataProvider(e => { });

                dataprovider.GetStores(stores =>
                {
                    // Whole days since the last refresh: a store updated 36 hours ago gets 1 and
                    // is kept, one updated 20 hours ago gets 0 and is dropped. A store never
                    // updated gets int.MaxValue, so it sorts first.
                    var outdated = stores
                        .Select
                        (
                            x =>
                                new
                                {
                                    Store = x,
                                    DaysOld = !x.ItemsUpdatedAt.HasValue
                                        ? int.MaxValue
                                        : (DateTime.UtcNow - x.ItemsUpdatedAt.Value).Days
                                }
                        )
                        .Where(x => x.DaysOld > 0)
                        .OrderByDescending(x => x.DaysOld)
                        .Select(x => x.Store);
                    if (!isIntensive)
                    {
                        // Periodic runs keep only the seven oldest stores.
                        outdated = outdated.Take(7);
                    }

                    // With nothing to refresh, the agent finishes at once, because no callback
                    // below would ever report completion.
                    if (!outdated.Any())
                    {
                        AgentComplete(isIntensive);
                        return;
                    }

                    // Each item callback decrements this count, and the one that reaches zero
                    // finishes the agent.
                    var remaining = outdated.Count();
                    foreach (var store in outdated)
                    {
                        dataprovider.GetItems(store, items =>
                        {
                            // Completion is reported once the items of every picked store have
                            // arrived and been stored.
                            if (Interlocked.Decrement(ref remaining) == 0)
                            {
                                AgentComplete(isIntensive);
                            }
                        });
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        private void AgentComplete(bool isIntensive)
        {
            NotifyComplete();
        }
    }
}
