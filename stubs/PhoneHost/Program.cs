// Stand-in for the phone: the start of the app here. It does the host's part and no more: it
// creates the app's ViewModelLocator as App.xaml's resource does, sends Launching and Closing as
// App.xaml.cs does, opens the items screen on the navigation Uri as MainPage.xaml.cs and
// Items.xaml do, prints what the screens bind to, and turns typed commands into the taps that the
// screens' controls make. "PhoneHost agent NAME" runs the scheduled task NAME's agent, as the
// phone does, in a process of its own.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using BlackFriday.BackgroundTask;
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Entities;
using BlackFriday.ViewModels;
using ChiefSeven.Patterns.Phone.Phone.Events;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Phone.Scheduler;

namespace PhoneHost
{
    public static class Program
    {
        private const string Help = "commands: news N | store N | category N | search TEXT | deal N | favourite N | saved | back | background on|off | agent | quit";

        private static ViewModelLocator _locator;
        private static IMainViewModel _main;
        private static IItemViewModel _items;

        // What each list showed last: a tap acts on the item that the list shows, as on the phone.
        private static IList<NewsItem> _shownNews;
        private static IList<Store> _shownStores;
        private static IList<Category> _shownCategories;
        private static IList<Item> _shownItems;

        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "agent")
                return RunAgent(args[1]);

            _locator = new ViewModelLocator();
            Messenger.Default.Send(new NotificationMessage<AppEvents>(AppEvents.Launching, string.Empty));
            Messenger.Default.Register<Uri>(_locator, uri => OpenItems());
            OnUiThread(() =>
            {
                _main = _locator.MainViewModel;
                ((INotifyPropertyChanged)_main).PropertyChanged += (sender, e) => ShowWhenDrawn(_main, e.PropertyName);
                Show(_main, "NewsItems");
                Show(_main, "Stores");
                Show(_main, "Categories");
            });
            Console.WriteLine(Help);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var command = line.Trim();
                if (command == "agent")
                    RunAgents();
                else if (command.Length > 0)
                    OnUiThread(() => Tap(command));
            }

            Messenger.Default.Send(new NotificationMessage<AppEvents>(AppEvents.Closing, string.Empty));
            return 0;
        }

        private static void OnUiThread(Action action)
        {
            var done = new ManualResetEventSlim();
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
        }

        private static void OpenItems()
        {
            _items = _locator.ItemViewModel;
            _shownItems = null;
            var items = _items;
            ((INotifyPropertyChanged)items).PropertyChanged += (sender, e) => { if (items == _items) ShowWhenDrawn(items, e.PropertyName); };
            // As Items.xaml.cs does when the page is shown.
            _items.FilterToSavedItems = _items.FilterToSavedItems;
        }

        private static void Tap(string command)
        {
            var verb = command.Split(' ')[0];
            var text = command.Substring(verb.Length).Trim();
            int number;
            int.TryParse(text, out number);
            try
            {
                switch (verb)
                {
                    case "news":
                        _main.OpenInBrowser.Execute(_shownNews[number - 1].Url);
                        break;
                    case "store":
                        _main.ViewStoreItems.Execute(_shownStores[number - 1]);
                        break;
                    case "category":
                        _main.ViewCategoryItems.Execute(_shownCategories[number - 1]);
                        break;
                    case "search":
                        _main.Search.Execute(text);
                        break;
                    case "deal":
                        _items.OpenInBrowser.Execute(_shownItems[number - 1].Url);
                        break;
                    case "favourite":
                        var item = _shownItems[number - 1];
                        item.IsFavorite = !item.IsFavorite;
                        _items.AddToFavorites.Execute(item);
                        Show(_items, "Items");
                        break;
                    case "saved":
                        if (_items != null)
                            _items.FilterToSavedItems = !_items.FilterToSavedItems;
                        else
                            _main.FilterToSavedItems = !_main.FilterToSavedItems;
                        break;
                    case "back":
                        _items = null;
                        _shownItems = null;
                        // As MainPage.xaml.cs does when the page is shown again.
                        _main.FilterToSavedItems = _main.FilterToSavedItems;
                        break;
                    case "background":
                        _main.UpdateInBackgroundEnabled = text == "on";
                        Console.WriteLine("update in background: " + (_main.UpdateInBackgroundEnabled ? "on" : "off"));
                        break;
                    default:
                        Console.WriteLine(Help);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("That tap reaches nothing on this screen: " + e.Message);
            }
        }

        /// <summary>
        /// The screen is drawn once the UI thread's current work is done.
        /// </summary>
        private static void ShowWhenDrawn(object viewModel, string property)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => Show(viewModel, property));
        }

        private static void Show(object viewModel, string property)
        {
            var main = viewModel as IMainViewModel;
            var items = viewModel as IItemViewModel;
            if (property == "ShowProgressBar")
            {
                if (main != null ? main.ShowProgressBar : items.ShowProgressBar)
                    Console.WriteLine("loading...");
            }
            else if (main != null && property == "NewsItems" && main.NewsItems != null)
                Print("news", (_shownNews = main.NewsItems.ToList()).Select(x => x.Name + " (" + x.When + ")\n     " + x.ShortDescription));
            else if (main != null && property == "Stores" && main.Stores != null)
                Print("stores " + main.StoreCountText, (_shownStores = main.Stores.ToList()).Select(x => x.Name));
            else if (main != null && property == "Categories" && main.Categories != null)
                Print("categories", (_shownCategories = main.Categories.ToList()).Select(x => x.Name));
            else if (items != null && property == "Items")
                Print(items.Header + (items.FilterToSavedItems ? " (saved)" : string.Empty), (_shownItems = items.Items.ToList()).Select(Describe));
            else if (items != null && property == "ItemsByPrice")
                Print(items.Header + " by price", items.ItemsByPrice.Select(Describe));
            else if (items != null && property == "ItemsByStore")
                Print(items.Header + " by store", items.ItemsByStore.Select(Describe));
            else if (items != null && property == "ImageSource" && items.IsStore)
                Console.WriteLine("image: " + items.ImageSource);
        }

        private static string Describe(Item item)
        {
            return (item.IsFavorite ? "[x] " : "[ ] ") + item.Name + " | " + item.Price + " | " + (item.Store != null ? item.Store.Name : string.Empty);
        }

        private static void Print(string title, IEnumerable<string> lines)
        {
            Console.WriteLine("== " + title);
            var number = 0;
            foreach (var line in lines)
                Console.WriteLine("  " + ++number + ". " + line);
        }

        /// <summary>
        /// Runs each task that the app has scheduled, each in a process of its own.
        /// </summary>
        private static void RunAgents()
        {
            foreach (var task in ScheduledActionService.GetActions<ScheduledTask>())
            {
                var process = Process.Start(new ProcessStartInfo("dotnet", "\"" + typeof(Program).Assembly.Location + "\" agent " + task.Name) { UseShellExecute = false });
                process.WaitForExit();
            }
        }

        /// <summary>
        /// As the phone does: invokes the agent with the task and ends its run when the agent
        /// calls NotifyComplete, or when the task's time is up; work still under way is cut off.
        /// </summary>
        private static int RunAgent(string name)
        {
            var task = (ScheduledTask)ScheduledActionService.Find(name);
            var timeLimit = task is ResourceIntensiveTask ? TimeSpan.FromMinutes(10) : TimeSpan.FromSeconds(25);
            var completed = new ScheduledAgent().Invoke(task, timeLimit);
            Console.WriteLine("[Phone] agent for " + name + (completed ? " completed" : " was stopped: its time was up"));
            return 0;
        }
    }
}
