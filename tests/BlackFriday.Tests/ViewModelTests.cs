using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Data;
using BlackFriday.ViewModels;
using ChiefSeven.Patterns.Phone.Phone.Events;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Scheduler;
using Ninject;
using PhoneStandIn;
using Xunit;

namespace BlackFriday.Tests
{
    /// <summary>
    /// The app's screens through their view models, as ViewModelLocator's kernel builds them.
    /// </summary>
    public class ViewModelTests : PhoneTest
    {
        private readonly IKernel _kernel = new StandardKernel(new ViewModelNinjectModule());

        /// <summary>
        /// Binds a paid licence, so item pages show every item unmasked. Pass a kernel to pay on
        /// one built after a restart.
        /// </summary>
        private void Paid(IKernel kernel = null)
        {
            (kernel ?? _kernel).Rebind<LicenseInformation>().ToConstant(new LicenseInformation(false));
        }

        /// <summary>
        /// Fetches the store and its items so they are in the database before any page asks for
        /// them.
        /// </summary>
        private Store Store(string name)
        {
            var provider = _kernel.Get<IDataProvider>();
            var store = GetStore(provider, name);
            GetItems(provider, store);
            return store;
        }

        private static IItemViewModel Shown(IItemViewModel page)
        {
            WaitUntil(() => !page.ShowProgressBar);
            // The UI thread runs what it had queued before this marker, so the page's last
            // update has finished.
            var idle = new ManualResetEventSlim();
            Deployment.Current.Dispatcher.BeginInvoke(idle.Set);
            Assert.True(idle.Wait(TimeSpan.FromSeconds(10)));
            return page;
        }

        /// <summary>
        /// Becomes true once the view model has raised a change of every one of the names.
        /// </summary>
        private static Func<bool> Raised(object viewModel, params string[] names)
        {
            var changed = new List<string>();
            ((INotifyPropertyChanged)viewModel).PropertyChanged += (sender, e) => { lock (changed) changed.Add(e.PropertyName); };
            return () => { lock (changed) return names.All(changed.Contains); };
        }

        private static IEnumerable<string> Names(IEnumerable<BlackFriday.Core.Entities.Item> items)
        {
            return items.Select(x => x.Name.Trim());
        }

        [Fact]
        public void The_hub_loads_news_stores_and_categories()
        {
            var main = _kernel.Get<IMainViewModel>();
            var loaded = Raised(main, "NewsItems", "Stores", "StoreCountText", "Categories", "ShowProgressBar");

            // As the hub's bindings do: the first reads start the fetches, and each list is read
            // again once its change is raised.
            var firstReads = new object[] { main.NewsItems, main.Stores, main.Categories };
            WaitUntil(loaded);

            Assert.False(main.ShowProgressBar);
            Assert.Equal(3, main.NewsItems.Count);
            Assert.Equal(new[] { "Best Buy", "JCPenney", "Kohls", "Macys", "Sears", "Staples", "Target", "Toys R Us", "Walmart" }, main.Stores.Select(x => x.Name));
            // StoreCountText reads shown of total: all nine here, against one of nine under the
            // saved-only filter below.
            Assert.Equal("9 of 9", main.StoreCountText);
            Assert.Equal(4, main.Categories.Count);
        }

        [Fact]
        public void The_saved_only_filter_shows_the_stores_with_a_saved_item()
        {
            // Target's first item is flagged and saved, so Target is the only store the filter
            // keeps.
            Store("Target").Items.First().IsFavorite = true;
            _kernel.Get<IDataProvider>().SaveChanges();
            var main = _kernel.Get<IMainViewModel>();
            var counted = Raised(main, "StoreCountText");

            main.FilterToSavedItems = true;
            // Reading Stores starts the filtered fetch, as a binding would.
            var firstRead = main.Stores;
            WaitUntil(counted);

            Assert.Equal(new[] { "Target" }, main.Stores.Select(x => x.Name));
            Assert.Equal("1 of 9", main.StoreCountText);
        }

        [Fact]
        public void Viewing_a_store_selects_it_navigates_and_shows_its_items_in_three_orders()
        {
            Paid();
            var navigated = new List<Uri>();
            Messenger.Default.Register<Uri>(this, navigated.Add);

            // The command sets AppState's selection and sends /Items.xaml through the Messenger.
            // The page the kernel then builds loads that selection.
            _kernel.Get<IMainViewModel>().ViewStoreItems.Execute(Store("Best Buy"));
            var page = Shown(_kernel.Get<IItemViewModel>());

            Assert.Equal(new[] { "/Items.xaml" }, navigated.Select(x => x.OriginalString));
            Assert.Equal("Best Buy", _kernel.Get<AppState>().SelectedStoreOrCategory);
            Assert.True(page.IsStore);
            Assert.Equal("Best Buy", page.Header);
            Assert.Equal("http://www.blackfriday.info/images/best-buy.png", page.ImageSource);
            // Items come by name, and ItemsByPrice from cheapest to dearest.
            Assert.Equal(new[] { "Bluetooth Speaker", "Noise Cancelling Headphones", "Samsung 55 inch TV" }, Names(page.Items));
            Assert.Equal(new[] { "$149.99", "$179.99", "$499.99" }, page.ItemsByPrice.Select(x => x.Price));
        }

        [Fact]
        public void Viewing_a_category_shows_its_items_with_their_stores()
        {
            Paid();
            _kernel.Get<IMainViewModel>().ViewCategoryItems.Execute(Await<IEnumerable<Category>>(_kernel.Get<IDataProvider>().GetCategories).Single(x => x.Name == "Toys"));
            var page = Shown(_kernel.Get<IItemViewModel>());

            Assert.False(page.IsStore);
            Assert.Equal("Toys", page.Header);
            // A category has no image, which shows as an empty string.
            Assert.Equal(string.Empty, page.ImageSource);
            Assert.Equal(new[] { "Board Game", "Lego City Fire Station", "Remote Control Car" }, Names(page.Items));
            Assert.Equal(new[] { "Target", "Toys R Us", "Toys R Us" }, page.ItemsByStore.Select(x => x.Store.Name));
        }

        [Fact]
        public void Searching_shows_stored_items_else_web_results()
        {
            Paid();
            Store("Best Buy");
            var main = _kernel.Get<IMainViewModel>();

            // Each search selects the query and shows a new page. Items lists the hits by name, so
            // the web hits come in another order than Search returned them.
            main.Search.Execute("Speaker");
            var stored = Shown(_kernel.Get<IItemViewModel>());
            main.Search.Execute("Lego");
            var web = Shown(_kernel.Get<IItemViewModel>());

            Assert.Equal("Speaker", stored.Header);
            Assert.Equal(new[] { "Bluetooth Speaker" }, Names(stored.Items));
            Assert.Equal(new[] { "Lego City Fire Station at Target", "Target Black Friday Ad", "Toys Black Friday Deals" }, Names(web.Items));
        }

        [Fact]
        public void A_ticked_favourite_is_kept_after_a_restart_and_the_filter_shows_only_favourites()
        {
            Paid();
            Store("Best Buy");
            _kernel.Get<AppState>().SelectedStoreOrCategory = "Best Buy";
            var page = Shown(_kernel.Get<IItemViewModel>());
            var item = page.Items.Single(x => x.Id == 103);

            // The flag is set on the item and AddToFavorites saves it. The wait on Main.sdf in
            // isolated storage holds Restart back until the save has reached the file Restart
            // copies.
            item.IsFavorite = true;
            page.AddToFavorites.Execute(item);
            WaitUntil(() => File.ReadAllText(PhoneStorage.IsolatedStorePath("Main.sdf")).Contains("IsFavorite=\"true\""));
            Restart();
            // A new kernel after Restart builds everything from the copied storage. Under the
            // saved-only filter only item 103, the headphones, is left.
            var kernel = new StandardKernel(new ViewModelNinjectModule());
            Paid(kernel);
            kernel.Get<AppState>().SelectedStoreOrCategory = "Best Buy";
            var restarted = Shown(kernel.Get<IItemViewModel>());
            restarted.FilterToSavedItems = true;

            Assert.Equal(new[] { "Noise Cancelling Headphones" }, Names(restarted.Items));
            Assert.True(restarted.Items.Single().IsFavorite);
        }

        [Fact]
        public void OpenInBrowser_opens_the_link_and_a_trial_placeholders_link_opens_the_Marketplace()
        {
            Store("Best Buy");
            _kernel.Get<AppState>().SelectedStoreOrCategory = "Best Buy";
            var page = Shown(_kernel.Get<IItemViewModel>());
            var main = _kernel.Get<IMainViewModel>();

            // The news link and deal 101 open in the browser. The placeholder link opens the
            // Marketplace twice: once given directly, and once as the masked second item of this
            // trial page.
            main.OpenInBrowser.Execute("http://www.blackfriday.info/news/1/");
            main.OpenInBrowser.Execute("http://social.zune.net");
            page.OpenInBrowser.Execute("http://www.blackfriday.info/deal/101/");
            page.OpenInBrowser.Execute(page.Items[1].Url);

            Assert.Contains("The web browser opens http://www.blackfriday.info/news/1/", Output);
            Assert.Contains("The web browser opens http://www.blackfriday.info/deal/101/", Output);
            Assert.Equal(2, Regex.Matches(Output, "The Marketplace opens").Count);
        }

        [Fact]
        public void In_trial_every_item_but_the_first_is_masked_and_no_store_is_renamed()
        {
            _kernel.Get<AppState>().SelectedStoreOrCategory = "Best Buy";
            var store = Store("Best Buy");
            var page = Shown(_kernel.Get<IItemViewModel>());
            // "Lego" is no store or category name, and the page shows the web hits for it, three
            // here as on the store page.
            _kernel.Get<AppState>().SelectedStoreOrCategory = "Lego";
            var web = Shown(_kernel.Get<IItemViewModel>());

            foreach (var items in new[] { page.Items, web.Items })
            {
                Assert.Equal(3, items.Count);
                Assert.NotEqual("Buy BF to view all items", items[0].Name);
                Assert.All(items.Skip(1), x =>
                {
                    Assert.Equal("Buy BF to view all items", x.Name);
                    Assert.Equal("http://social.zune.net", x.Url);
                    Assert.Equal("$0.99", x.Price);
                    Assert.Equal("AlvaTro Software", x.Store.Name);
                });
            }
            // Masking replaces items on the page only: the real store keeps its name, and the
            // trial shows no message box.
            Assert.Equal("Best Buy", store.Name);
            Assert.DoesNotContain("[MessageBox]", Output);
        }

        [Fact]
        public void Updating_in_the_background_schedules_both_tasks_and_off_removes_them_for_good()
        {
            var main = _kernel.Get<IMainViewModel>();
            // Getting the main view model with background updates on schedules both tasks.
            Assert.True(main.UpdateInBackgroundEnabled);
            Assert.Equal(new[] { typeof(PeriodicTask), typeof(ResourceIntensiveTask) }, ScheduledActionService.GetActions<ScheduledTask>().Select(x => x.GetType()));

            main.UpdateInBackgroundEnabled = false;
            // A main view model got again must not schedule the tasks anew once AppState holds the
            // switch off.
            _kernel.Get<IMainViewModel>();

            Assert.False(_kernel.Get<AppState>().UpdateInBackgroundEnabled);
            Assert.Empty(ScheduledActionService.GetActions<ScheduledTask>());
        }

        [Fact]
        public void The_app_state_saved_on_Deactivating_or_Closing_comes_back_at_the_next_start()
        {
            // Building the locator creates its static Container, whose AppState is saved when the
            // Messenger carries Deactivating or Closing.
            new ViewModelLocator();
            var state = ViewModelLocator.Container.Get<AppState>();
            // Each event in turn changes the state, is sent, restarts the phone and reads the
            // state back through a new kernel. Closing alone sets the filter, so the two runs
            // differ.
            foreach (var appEvent in new[] { AppEvents.Deactivating, AppEvents.Closing })
            {
                state.SelectedStoreOrCategory = appEvent.ToString();
                state.FilterToSavedItems = appEvent == AppEvents.Closing;
                state.UpdateInBackgroundEnabled = false;
                Messenger.Default.Send(new NotificationMessage<AppEvents>(appEvent, string.Empty));
                Restart();

                var restored = new StandardKernel(new ViewModelNinjectModule()).Get<AppState>();
                Assert.Equal(appEvent.ToString(), restored.SelectedStoreOrCategory);
                Assert.Equal(appEvent == AppEvents.Closing, restored.FilterToSavedItems);
                Assert.False(restored.UpdateInBackgroundEnabled);
            }
        }

        [Fact]
        public void With_the_site_unreachable_the_app_shows_its_message()
        {
            TakeSiteDown();

            // The first read starts the fetch and gives null; the failure later shows as a printed
            // message box.
            Assert.Null(_kernel.Get<IMainViewModel>().NewsItems);

            WaitUntil(() => Output.Contains("[MessageBox] We were unable to retrieve the requested data."));
        }

        [Fact]
        public void A_pinned_tiles_name_selects_and_shows_that_store_or_category()
        {
            Paid();
            // Stores the Toys R Us items and the categories so that both restores can find them.
            Store("Toys R Us");
            Await<IEnumerable<Category>>(_kernel.Get<IDataProvider>().GetCategories);
            // Tile names carry no non-word characters, so headers are stripped the same way: "Toys
            // R Us" becomes "ToysRUs", matching the pinned name.
            Func<string, string> headerNameConverter = header => new Regex(@"\W").Replace(header, string.Empty);

            var store = _kernel.Get<IItemViewModel>();
            // The page is bound before the restore's lookups end, so it learns of their changes.
            var redrawn = Raised(store, "Header", "IsStore", "ImageSource");
            store.PinnedStateRestore("ToysRUs", headerNameConverter);
            WaitUntil(() => Names(store.Items).SequenceEqual(new[] { "Board Game", "Remote Control Car" }));
            WaitUntil(redrawn);
            var category = _kernel.Get<IItemViewModel>();
            // "Home" is a category, so this restore gives a page with IsStore false.
            category.PinnedStateRestore("Home", headerNameConverter);
            WaitUntil(() => Names(category.Items).SequenceEqual(new[] { "Bedding Set", "Slow Cooker", "Tool Chest", "Towel Set" }));

            Assert.True(store.IsStore);
            Assert.Equal("Toys R Us", store.Header);
            Assert.Equal("http://www.blackfriday.info/images/toys-r-us.png", store.ImageSource);
            Assert.False(category.IsStore);
            Assert.Equal("Home", category.Header);
        }
    }
}
