/*
 * Settings page whose code only loads its XAML; whatever it shows and changes comes from that
 * markup and its bindings.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using BlackFriday.ViewModels;
using Microsoft.Phone.Shell;
using Ninject;
using GalaSoft.MvvmLight.Messaging;

namespace BlackFriday
{
    public partial class Settings : PhoneApplicationPage
    {
        public Settings()
        {
            InitializeComponent();
        }
    }
}
