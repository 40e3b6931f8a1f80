/*
 * Shared app state: background updates start enabled; the selection starts null and the saved-only
 * filter off.
 */
namespace BlackFriday.ViewModels
{
    public class AppState
    {
        public AppState()
        {
            UpdateInBackgroundEnabled = true;
        }

        public string SelectedStoreOrCategory { get; set; }

        public bool FilterToSavedItems { get; set; }

        public bool UpdateInBackgroundEnabled { get; set; }
    }
}
