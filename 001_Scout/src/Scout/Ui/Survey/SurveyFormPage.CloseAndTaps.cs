/*
 * Closes the survey page and routes its photo and recording taps. Closing clears the work-list
 * values, calls Dismiss, stops audio, itinerary and compass listening, unsubscribes the stop-audio
 * message, then pops the modal page. The photo button's two tap handlers share isDoubleTap and a
 * 350 ms timer, so only one of taking or picking a photo runs.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.AudioRecorder;
using Plugin.Geolocator;
using ReactiveUI;
using Scout.Component;
using Scout.Core.Bus;
using Scout.Core.Compass;
using Xamarin.Essentials;
using Xamarin.Forms;


namespace Scout.Ui.Survey
{
    public partial class SurveyFormPage : BasePage
    {

		async void OnBackButtonClicked()
		{
			await _workListManager.DeleteAllValueElementWorkList();
			Dismiss?.Invoke();
            if(audioManager.IsPlaying) audioManager.StopPlayer();
			StopItinerary();
			CompassTracker.Instance.StopListening();
			MessagingCenter.Unsubscribe<StopAudioMessage>(this, "StopAudioMessage");
			await Navigation.PopModalAsync();
		}

		async Task<int> GetNumberOfWorkListItems()
		{
			try
			{
				// Without a work list id the count is zero, and no query is made.
				if (_workListId == null) return 0;
				return await _workListManager.GetNumberOfValueElementWorkList()
					.SubscribeOn(RxApp.TaskpoolScheduler)
					.ObserveOn(RxApp.MainThreadScheduler);
			}
			catch
			{
				// Any failure of the count query also reports zero.
				return 0;
			}
		}

		async void OnTakePhotoReplacementClicked()
		{
			await TakePhoto(isDestructive: true);
		}

		async void OnPickPhotoReplacementClicked()
		{
			await PickPhoto(isDestructive: true);
		}

		async void OnTakePhotoGalleryReplacementClicked()
		{
			// Passes isDestructive as true only when photoName already holds a photo.
			await TakePhoto(photoName != null);
		}

		async void OnPickPhotoGalleryReplacementClicked()
		{
			await PickPhoto(photoName != null);
		}

		void OnBtnPhotoTapped(object sender, EventArgs e) {
            this.isDoubleTap = false;
            // The delay lets OnBtnPhotoTapped2 set isDoubleTap first, which cancels the take-photo
            // action.
            Device.StartTimer(TimeSpan.FromMilliseconds(350), this.OnTimerClick);
        }

        void OnBtnPhotoTapped2(object sender, EventArgs e) {
            this.isDoubleTap = true;
            Device.BeginInvokeOnMainThread( async () =>
            {
                await PickPhoto(photoName != null);
            });
        }
        private bool OnTimerClick() {
            if(!this.isDoubleTap) {
                Device.BeginInvokeOnMainThread( async () =>
                {
                    await TakePhoto(photoName != null);
                });

            }
            // Returning false makes the timer fire only once.
            return false;
        }


        void OnGrilleWorkListTapped()
		{
			OnGrilleWorkListClicked();
		}

		void OnBtnPlayRecordTapped()
		{
			OnPlayRecordClicked();
		}

		void OnBtnDeleteRecordTapped()
		{
			OnDeleteRecordClicked();
		}

		void OnBackButtonTapped()
		{
			OnBackButtonPressed();
		}
	}
}
