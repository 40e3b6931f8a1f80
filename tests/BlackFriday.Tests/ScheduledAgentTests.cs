/*
 * Runs ScheduledAgent as the phone does, through Invoke, which is true only if the agent calls
 * NotifyComplete within the limit. It then asks a DataProvider on the same storage which stores
 * now have items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlackFriday.BackgroundTask;
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Data;
using Microsoft.Phone.Scheduler;
using Xunit;

namespace BlackFriday.Tests
{
    /// <summary>
    /// The agent as the phone runs it: invoked with a task, its run over at NotifyComplete.
    /// </summary>
    public class ScheduledAgentTests : PhoneTest
    {
        private readonly DataProvider _provider;

        public ScheduledAgentTests()
        {
            _provider = new DataProvider(e => { });
        }

        private List<Store> Stores()
        {
            return Await<IEnumerable<Store>>(_provider.GetStores).OrderBy(x => x.Name).ToList();
        }

        private static List<string> Refreshed(IEnumerable<Store> stores)
        {
            // Storage starts empty for each test, so a store counts as refreshed once it has any
            // items.
            return stores.Where(x => x.Items.Count > 0).Select(x => x.Name).ToList();
        }

        [Fact]
        public void A_periodic_run_refreshes_the_seven_oldest_stores_and_completes_once_their_items_are_stored()
        {
            var stores = Stores();
            // Sorted by name, Best Buy is dated one day back and Walmart nine. The seven oldest
            // are therefore every store but the first two.
            for (var i = 0; i < stores.Count; i++)
                stores[i].ItemsUpdatedAt = DateTime.UtcNow.AddDays(-1 - i);
            _provider.SaveChanges();

            Assert.True(new ScheduledAgent().Invoke(new PeriodicTask("periodic"), TimeSpan.FromSeconds(10)));

            Assert.Equal(stores.Skip(2).Select(x => x.Name), Refreshed(Stores()));
        }

        [Fact]
        public void A_resource_intensive_run_refreshes_every_outdated_store()
        {
            var stores = Stores();

            // No store has had its items fetched yet, so all nine are outdated.
            Assert.True(new ScheduledAgent().Invoke(new ResourceIntensiveTask("intensive"), TimeSpan.FromSeconds(10)));

            Assert.Equal(stores.Select(x => x.Name), Refreshed(Stores()));
        }

        [Fact]
        public void With_nothing_outdated_the_agent_completes_at_once_without_a_request()
        {
            Stores().ForEach(x => x.ItemsUpdatedAt = DateTime.UtcNow);
            _provider.SaveChanges();
            TakeSiteDown();

            // A zero limit passes only if NotifyComplete came before Invoke returned. With the
            // site down, no request could have been answered.
            Assert.True(new ScheduledAgent().Invoke(new PeriodicTask("periodic"), TimeSpan.Zero));
        }
    }
}
