/*
 * Registers the app's Ninject bindings. The view model interfaces map to design-time or runtime
 * classes depending on IsInDesignTool, and storage and the data provider are singletons. AppState
 * comes from persistent storage, or is created fresh when nothing is stored. Any Action<Exception>
 * resolves to one shared handler that shows a connection error message.
 */
namespace BlackFriday.ViewModels
{
	using System;
	using System.ComponentModel;
	using BlackFriday.Core.Data;
	using BlackFriday.ViewModels.DesignTime;
	using BlackFriday.ViewModels.RunTime;
	using ChiefSeven.Patterns.Phone.Phone.Data;
	using Framework;
	using Ninject;
	using System.Windows;
	using Ninject.Activation;
	using Microsoft.Phone.Scheduler;

	public class ViewModelNinjectModule : Ninject.Modules.NinjectModule
	{
		public override void Load()
		{
			if (DesignerProperties.IsInDesignTool)
			{
				Bind<IMainViewModel>().To<DesignTime.MainViewModel>();
			}
			else
			{
                Bind<IMainViewModel>().To<RunTime.MainViewModel>();
            }

			if (DesignerProperties.IsInDesignTool)
			{
				Bind<IItemViewModel>().To<DesignTime.ItemViewModel>();
			}
			else
			{
				Bind<IItemViewModel>().To<RunTime.ItemViewModel>();
			}

			Bind<IDataStorage>().To<PersistentDataStorage>().InSingletonScope();
			Bind<IDataProvider>().To<DataProvider>().InSingletonScope();
			Bind<BackgroundAgentHelper>().ToSelf();
			// Singleton scope means FromState runs only on the first request, so a restored
			// AppState is shared by later resolutions.
			Bind<AppState>().ToMethod(context => this.FromState(() => new AppState())).InSingletonScope();

			Bind<Action<Exception>>().ToConstant<Action<Exception>>((e) =>
			{
				// BeginInvoke queues the message box on the UI thread whichever thread invokes the
				// action.
				Deployment.Current.Dispatcher.BeginInvoke(() =>
				{
					MessageBox.Show("We were unable to retrieve the requested data.  Please check your internet connection or try again later.");
				});
			});
		}

		/// <summary>
		/// Restores a T from a new PersistentDataStorage and returns it if present. Otherwise it
		/// calls newInstance, so a caller always gets a non-null object when the factory returns
		/// one.
		/// </summary>
		public T FromState<T>(Func<T> newInstance)
			where T : class
		{
			var storage = new PersistentDataStorage();

			T instance = storage.Restore<T>(null);

			if (instance != null)
				return instance;

			return newInstance();
		}
	}
}
