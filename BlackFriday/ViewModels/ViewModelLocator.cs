/*
 * Exposes view models resolved from one static Ninject kernel built from ViewModelNinjectModule.
 * It backs up the AppState singleton to persistent storage whenever the app sends a Closing or
 * Deactivating notification.
 */
namespace BlackFriday.ViewModels
{
	using System.ComponentModel;
	using ChiefSeven.Patterns.Phone.Phone.Data;
	using ChiefSeven.Patterns.Phone.Phone.Events;
	using GalaSoft.MvvmLight.Messaging;
	using Ninject;
	using Ninject.Syntax;

	public class ViewModelLocator
	{
		private PersistentDataStorage _storage;

		public ViewModelLocator()
		{
			// Storage is created only outside the designer.
			if (DesignerProperties.IsInDesignTool == false)
			{
				_storage = new PersistentDataStorage();
			}

			Messenger.Default.Register<NotificationMessage<AppEvents>>(this, message =>
			{
				if (message.Content == AppEvents.Closing || message.Content == AppEvents.Deactivating)
				{
					this._storage.Backup(Container.Get<AppState>(), null);
				}
			});
		}

		public static IKernel Container { get; private set; }

		public IMainViewModel MainViewModel
		{
			get
			{
				// Resolved on every read; with no scope on this binding Ninject's default
				// transient scope yields a new instance each time.
				return Container.Get<IMainViewModel>();
			}
		}

		public IItemViewModel ItemViewModel
		{
			get
			{
				return Container.Get<IItemViewModel>();
			}
		}

		static ViewModelLocator()
		{
			Container = new StandardKernel(new ViewModelNinjectModule());
		}
	}
}
