using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Data;
using BlackFriday.Core.Entities;
using BlackFridaySite;
using GalaSoft.MvvmLight.Messaging;
using PhoneStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlackFriday.Tests
{
    /// <summary>
    /// Each test runs on a new phone: empty storage, a new messenger, the app's requests sent to
    /// the deals site stand-in through the proxy setting, and what the phone prints in Output.
    /// </summary>
    public abstract class PhoneTest
    {
        private static readonly SiteServer _site = new SiteServer(Path.Combine(AppContext.BaseDirectory, "site.xml"), 0);
        private readonly StringWriter _output = new StringWriter();

        protected PhoneTest()
        {
            PhoneStorage.Root = Path.Combine(Path.GetTempPath(), "BlackFridayTests", Guid.NewGuid().ToString("N"));
            Messenger.Reset();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + _site.Port);
            Console.SetOut(TextWriter.Synchronized(_output));
        }

        protected string Output
        {
            get { return _output.ToString(); }
        }

        /// <summary>
        /// From now on no request reaches a site: nothing listens at the proxy's port.
        /// </summary>
        protected static void TakeSiteDown()
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
        }

        /// <summary>
        /// The phone starts again: what the last run left in storage is all that a new process
        /// finds there.
        /// </summary>
        protected static void Restart()
        {
            var root = PhoneStorage.Root;
            PhoneStorage.Root = root + "-restarted";
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                var copy = PhoneStorage.Root + file.Substring(root.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        protected static T Await<T>(Action<Action<T>> start)
        {
            var answer = new TaskCompletionSource<T>();
            start(x => answer.TrySetResult(x));
            Assert.True(answer.Task.Wait(TimeSpan.FromSeconds(10)), "no answer came");
            return answer.Task.Result;
        }

        protected static Store GetStore(IDataProvider provider, string name)
        {
            return Await<IEnumerable<Store>>(provider.GetStores).Single(x => x.Name == name);
        }

        protected static List<Item> GetItems(IDataProvider provider, Store store)
        {
            return Await<IEnumerable<Item>>(x => provider.GetItems(store, x)).ToList();
        }

        protected static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(20);
            }
        }
    }
}
