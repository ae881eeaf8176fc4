/*
 * Foreground Android service that keeps ItineraryTracker recording the user's position during a
 * visit. Callers build intents with Prepare, which carries the itinerary and tour ids as extras,
 * or with PrepareToStopService. OnCreate makes sure the notification channel exists.
 * OnStartCommand either stops the service, or shows the ongoing notification and starts the
 * tracker. OnDestroy stops the tracker and removes the notification.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Scout.Core.Itinerary;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;

namespace Scout.Droid.Services
{
    [Service]
    public class ItineraryService : Service
    {
        /// <summary>
        /// Extra keys shared by Prepare and OnStartCommand; tracking starts only when both ids are
        /// present.
        /// </summary>
        const string EXTRA_ITINERARY_ID = "ItineraryService.EXTRA_ITINERARY_ID";
        const string EXTRA_TOUR_ID = "ItineraryService.EXTRA_TOUR_ID";

        const string ACTION_STOP = "ItineraryService.ACTION_STOP";

        /// <summary>
        /// This id ties StartForeground to the notification that StopForeground removes.
        /// </summary>
        const int NOTIFICATION_ID = 111;
        /// <summary>
        /// Used both to create the channel and to build the notification, so the two always match.
        /// </summary>
        const string NOTIFICATION_CHANNEL_ID = "Scout";
        const string NOTIFICATION_CHANNEL_NAME = "Itinerary";

        public static Intent Prepare(Context context, string itineraryId, string tourId)
        {
            return new Intent(context, typeof(ItineraryService))
                .PutExtra(EXTRA_ITINERARY_ID, itineraryId)
                .PutExtra(EXTRA_TOUR_ID, tourId);
        }

        public static Intent PrepareToStopService(Context context)
        {
            return new Intent(context, typeof(ItineraryService)).SetAction(ACTION_STOP);
        }

        /// <summary>
        /// SetOngoing keeps the user from dismissing the notification while the service is in the
        /// foreground.
        /// </summary>
        NotificationCompat.Builder ForegroundNotificationBuilder(Context context)
        {
            return new NotificationCompat.Builder(context, NOTIFICATION_CHANNEL_ID)
                .SetColor(ResourcesCompat.GetColor(context.Resources, Resource.Color.colorPrimary, context.Theme))
                .SetSmallIcon(Resource.Drawable.ic_notification)
                .SetContentTitle("Itinéraire de la visite")
                .SetContentText("SCOUT enregistre actuellement votre position...")
                .SetOngoing(true);
        }

        public override void OnCreate()
        {
            base.OnCreate();

            NotificationManager notificationManager =
                (NotificationManager)GetSystemService(NotificationService);

            // Notification channels exist only from Android 8 (API 26); the null check creates the
            // channel once and leaves an existing one, with any user changes, as it is.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O
                && notificationManager.GetNotificationChannel(NOTIFICATION_CHANNEL_ID) == null)
            {
                NotificationChannel notificationChannel = new NotificationChannel(
                    NOTIFICATION_CHANNEL_ID,
                    NOTIFICATION_CHANNEL_NAME,
                    NotificationImportance.Default)
                {
                    Description = string.Empty,
                    LightColor = (int)Color.White,
                };
                notificationChannel.EnableLights(true);
                notificationChannel.EnableVibration(false);

                notificationManager.CreateNotificationChannel(notificationChannel);
            }
        }

        public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
        {
            // A stop intent ends the service through StopSelf, which leads to OnDestroy.
            if (intent?.Action == ACTION_STOP)
            {
                Android.Util.Log.Debug("SERVICE", "Stop ItineraryService");
                StopSelf();
            }
            else
            {
                // After a sticky restart the system may pass a null intent; both ids are then
                // null, and the service neither goes foreground nor starts tracking.
                string? itineraryId = intent?.GetStringExtra(EXTRA_ITINERARY_ID);
                if (itineraryId != null)
                {
                    string? tourId = intent?.GetStringExtra(EXTRA_TOUR_ID);
                    if (tourId != null)
                    {
                        Android.Util.Log.Debug("SERVICE", "Start ItineraryService");
                        StartForeground(
                            NOTIFICATION_ID,  
                            ForegroundNotificationBuilder(Application.Context).Build());

                        ItineraryTracker.Instance.StartListening(itineraryId, tourId);
                    }
                }
            }

            // Sticky asks the system to recreate the service if it is killed.
            return StartCommandResult.Sticky;
        }

        public override void OnDestroy()
        {
            Android.Util.Log.Debug("SERVICE", "OnDestroy ItineraryService");

            // Recording stops before the notification that announces it is removed.
            ItineraryTracker.Instance.StopListening();

            StopForeground(true);
            StopSelf();

            base.OnDestroy();
        }

        /// <summary>
        /// Returning null means clients cannot bind; the service is only started and stopped
        /// through intents.
        /// </summary>
        public override IBinder? OnBind(Intent? intent)
        {
            return null;
        }
    }
}
