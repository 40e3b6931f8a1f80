// Stand-in for the maker's helper library ChiefSeven.Patterns, which no registry serves: the
// members that the app calls, a base view model that navigates through the messenger, two
// collection helpers, a store for objects in the app's isolated storage and the app's
// lifetime events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using PhoneStandIn;

namespace ChiefSeven.Patterns.Phone.Phone.ViewModels
{
    public class BaseViewModel : ViewModelBase
    {
        /// <summary>
        /// Sends the Uri through the default messenger; the main page turns it into navigation.
        /// </summary>
        public void NavigateTo(Uri uri)
        {
            Messenger.Default.Send(uri);
        }
    }
}

namespace ChiefSeven.Patterns.Collections
{
    public static class EnumerableExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}

namespace ChiefSeven.Patterns.Phone.Phone.Events
{
    public enum AppEvents
    {
        Launching,
        Activating,
        Deactivating,
        Closing
    }
}

namespace ChiefSeven.Patterns.Phone.Phone.Data
{
    public interface IDataStorage
    {
        void Backup(object value, string key);

        T Restore<T>(string key) where T : class;
    }

    /// <summary>
    /// Keeps each object as an XML file of the app's isolated storage, named by its key, or by
    /// its type when the key is null.
    /// </summary>
    public class PersistentDataStorage : IDataStorage
    {
        public void Backup(object value, string key)
        {
            using (var stream = File.Create(PhoneStorage.IsolatedStorePath((key ?? value.GetType().FullName) + ".xml")))
                new XmlSerializer(value.GetType()).Serialize(stream, value);
        }

        public T Restore<T>(string key) where T : class
        {
            var path = PhoneStorage.IsolatedStorePath((key ?? typeof(T).FullName) + ".xml");
            if (!File.Exists(path))
                return null;
            using (var stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
