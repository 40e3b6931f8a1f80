// Stand-in for the phone's storage (part of the phone platform stand-in): the folder that holds
// the app's isolated storage and the phone's list of scheduled actions. The phone shell and the
// tests choose it; PHONE_STORAGE names it, else a folder under the user's local data.
using System;
using System.IO;

namespace PhoneStandIn
{
    public static class PhoneStorage
    {
        private static string _root = Environment.GetEnvironmentVariable("PHONE_STORAGE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BlackFridayPhone");

        public static string Root
        {
            get { return _root; }
            set { _root = value; }
        }

        /// <summary>
        /// The full path of a file in the app's isolated storage; its folder is created.
        /// </summary>
        public static string IsolatedStorePath(string fileName)
        {
            var folder = Path.Combine(Root, "isostore");
            Directory.CreateDirectory(folder);
            return Path.GetFullPath(Path.Combine(folder, fileName));
        }
    }
}
