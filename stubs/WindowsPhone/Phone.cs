// Stand-in for the Microsoft.Phone members that the app calls: the launchers print one line
// saying what the phone would open, and the Marketplace licence always answers trial (unpaid).
using System;

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public string URL { get; set; }

        public void Show()
        {
            Console.WriteLine("[Phone] The web browser opens " + URL);
        }
    }

    public class MarketplaceDetailTask
    {
        public void Show()
        {
            Console.WriteLine("[Phone] The Marketplace opens this app's details page");
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    public sealed class LicenseInformation
    {
        private readonly bool _isTrial;

        public LicenseInformation()
            : this(true)
        {
        }

        /// <summary>
        /// Only the tests can reach this, to stand for a paid app.
        /// </summary>
        internal LicenseInformation(bool isTrial)
        {
            _isTrial = isTrial;
        }

        public bool IsTrial()
        {
            return _isTrial;
        }
    }
}
