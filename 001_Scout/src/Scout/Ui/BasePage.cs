/*
 * Base page whose subclasses add subscriptions to a shared disposable set, which is emptied each
 * time the page disappears.
 */
using System.Reactive.Disposables;
using Xamarin.Forms;

namespace Scout.Ui
{
    public class BasePage : ContentPage
    {
        protected readonly CompositeDisposable disposables = new CompositeDisposable();
        public BasePage()
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Clear disposes the held items but keeps the set usable, so subscriptions can be
            // added again on the next appearance.
            this.disposables.Clear();
            base.OnDisappearing();
        }
    }
}
