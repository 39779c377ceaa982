/*
 * Starts the app as its launcher splash screen. On creation it sets up location tracking,
 * notification sounds, push registration, the background service and a crash hook, then starts the
 * core app and opens the home screen. It also serves as the core's location provider through a
 * Google API client, which starts fused location updates on connect and signals readiness to
 * waiting callers. A static Instance points to the newest splash. The push token is stored when it
 * arrives and posted to the API on receipt and again at each user login.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Media;
using Android.Provider;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Analytics;
using UriSys = System.Uri;
using Android.Gms.Maps;
using Android.Gms.Location;
using Android.Locations;
using Android.Runtime;
using System.Json;

namespace VTCMobile_Android
{
	[Activity (MainLauncher = true, Label = "@string/appName", Icon = "@mipmap/icon", NoHistory = true, Theme="@style/ThemeSplash")]
	public class MainActivity : VtcActivity, VTCMobile_Core.IVtcLocationProvider, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener, Android.Gms.Location.ILocationListener
	{
		/// <summary>
		/// InitLocationService builds the client from this field, so the constructor must set it
		/// before OnCreate runs.
		/// </summary>
		public static MainActivity Instance = null;
		/// <summary>
		/// Only OnConnected sets this, and nothing here clears it, even on suspension or failure.
		/// </summary>
		public bool LocationServiceIsReady;
		GoogleApiClient GoogleApiClient;
		string GcmRegistrationToken;
		public delegate void LocationServiceReadyEvent();
		public event LocationServiceReadyEvent LocationServiceReady;
		global::Android.Gms.Analytics.Tracker GAITracker;
		MediaPlayer DriverOrderPropositionSoundMediaPlayer = null;

		public MainActivity() 
		{
			// A splash launched again in the same process takes over from the previous one, whose
			// location client and login handler are released.
			if (Instance != null) {
				Instance.GoogleApiClient?.Disconnect();
				VTCMobile_Core.VtcApp.Session.UserLoggedIn -= Instance.OnUserLoggedIn;
			}
			Instance = this;
		}


		#region Activity
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			ApplicationInit ();

			ApplicationStart();
		}
		#endregion


		#region Init
		void ApplicationInit()
		{
			// Removing before adding keeps a single subscription even if this runs twice on the
			// same instance.
			VTCMobile_Core.VtcApp.Session.UserLoggedIn -= OnUserLoggedIn;
			VTCMobile_Core.VtcApp.Session.UserLoggedIn += OnUserLoggedIn;

			//LocationService
			InitLocationService ();

			//VtcApp
			VTCMobile_Core.VtcApp.Init (
				Reachability.Instance,
				this,
				() =>
				{ 
				},
				new VTCMobile_Core.CredentialsStorage (),
				System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal),
			    System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal));

			//Notifications
			InitNotificationSound ();
			InitDriverOrderPropositionSound ();

			//GCM
			InitGcmNotifications ();



			//AppService
			this.StartService (new Intent (this, typeof(AppService)));


			//UnhandledExceptionRaiser
			AndroidEnvironment.UnhandledExceptionRaiser -= OnUnhandledException;
			AndroidEnvironment.UnhandledExceptionRaiser += OnUnhandledException;

			// Called last, after Init and after the sound actions have been registered with the
			// core.
			VTCMobile_Core.VtcApp.Start ();
		}
		static void OnUnhandledException(object sender, RaiseThrowableEventArgs e)
		{
			// Handled is not set, so the exception still propagates after the core's exit
			// handling.
			VTCMobile_Core.VtcApp.OnAppExit();
		}
		#endregion
		#region VtcApp.Session
		void OnUserLoggedIn()
		{
			PostGcmRegistrationToken();
		}
		#endregion
		#region ApplicationStart
		void ApplicationStart()
		{
			// Because the activity has NoHistory set, the splash leaves the back stack once the
			// home screen starts.
			StartActivity(typeof(HomeActivity));
		}
		#endregion


		#region IVtcLocationProvider implementation & Location Service

		void InitLocationService()
		{
			GoogleApiClient = new GoogleApiClient.Builder (MainActivity.Instance, this, this)
				.AddConnectionCallbacks(this)
				.AddOnConnectionFailedListener(this)
				.AddApi(LocationServices.API)
				.Build();

			GoogleApiClient.Connect ();
		}
		public void OnConnected (Android.OS.Bundle connectionHint)
		{
			LocationRequest request = new LocationRequest ();
			// Updates come about every 1000 ms, or as often as every 100 ms, at high accuracy.
			// OnLocationChanged ignores them, so readers call GetLastUserLocation, which returns
			// the fused provider's latest fix.
			request.SetFastestInterval (100);
			request.SetInterval (1000);
			request.SetPriority (LocationRequest.PriorityHighAccuracy);
			LocationServices.FusedLocationApi.RequestLocationUpdates(GoogleApiClient, request, this);

			LocationServiceIsReady = true;

			// Runs every action registered through ExecuteWhenLocationServiceIsReady. These
			// subscriptions are never removed, so a later reconnect runs them again.
			LocationServiceReady?.Invoke ();
		}
		public void OnConnectionSuspended (int cause){}
		public void OnConnectionFailed (Android.Gms.Common.ConnectionResult result){}
		public void OnLocationChanged (Android.Locations.Location location){}
		public void ExecuteWhenLocationServiceIsReady(Action action)
		{
			if (action == null) {
				return;
			}

			// When the service is already ready, the action runs now and is still subscribed, so
			// any later OnConnected runs it again.
			if (LocationServiceIsReady) {
				action ();
			}

			LocationServiceReady += action.Invoke;
		}

		public VTCMobile_Core.VtcLocation GetLastUserLocation()
		{
			// The result is null before any fix exists, and the method then returns null instead
			// of a location.
			global::Android.Locations.Location location = LocationServices.FusedLocationApi.GetLastLocation (GoogleApiClient);
			if (location == null) {
				return null;
			}

			return new VTCMobile_Core.VtcLocation {
				Latitude = location.Latitude,
				Longitude = location.Longitude,
			};
		}
		#endregion


		#region GCM
		public void GotGcmRegistrationToken(string token)
		{
			GcmRegistrationToken = token;
			// Posting here covers a token that arrives after login, and OnUserLoggedIn covers one
			// that arrives before.
			PostGcmRegistrationToken ();
		}
		public void ReceivedRemoteNotification(string type, JsonValue data = null)
		{
			VTCMobile_Core.VtcApp.ReceivedRemoteNotification (type, data);
		}
		void InitGcmNotifications()
		{
			RegisterForRemoteNotifications ();
		}
		void PostGcmRegistrationToken()
		{
			if (GcmRegistrationToken == null) {
				return;
			}
			// Both callbacks are empty, so success or failure is not reported and nothing retries.
			VTCMobile_Core.VtcAPI.SetGCMRegistrationId (GcmRegistrationToken, (requestId) => {
			}, (requestId, statusCode, errorCode) => {
			});
		}
		void RegisterForRemoteNotifications()
		{
			// Any failed check or registration is logged and swallowed, so startup continues
			// without push notifications.
			try {
				global::Gcm.Client.GcmClient.CheckDevice(this);
				global::Gcm.Client.GcmClient.CheckManifest(this);
				global::Gcm.Client.GcmClient.Register(this, GcmBroadcastReceiver.SENDER_IDS);
			} catch (Exception ex) {
				System.Console.WriteLine ("MainActivity.RegisterForRemoteNotifications ERROR " + ex.Message);
			}
		}
		#endregion


		#region GAI
		public Tracker GetGAITracker()
		{
			// The tracker is created on first use and then reused for every later hit.
			if (GAITracker == null)
			{
				Android.Gms.Analytics.GoogleAnalytics analytics = Android.Gms.Analytics.GoogleAnalytics.GetInstance(this);
				GAITracker = analytics.NewTracker("UA-XXXXXXXX-X");
			}

			return GAITracker;
		}

		public void SendGoogleAnalyticsScreenViewHit(string screenName)
		{
			Tracker gaiTracker = GetGAITracker();

			gaiTracker.SetScreenName(screenName);
			gaiTracker.Send(new Android.Gms.Analytics.HitBuilders.ScreenViewBuilder().Build());
		}

		public bool IsGooglePlayServicesAvailable()
		{
			int queryResult = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
			// A resolvable result shows the platform's dialog and returns false. An unresolvable
			// one returns false without a dialog.
			if (queryResult != ConnectionResult.Success)
			{
				if (GoogleApiAvailability.Instance.IsUserResolvableError(queryResult))
				{
					// Show error dialog to let user debug google play services
					GoogleApiAvailability.Instance.GetErrorDialog(this, queryResult, 0)?.Show();
				}
				return false;
			}
			return true;
		}
		#endregion


		#region Notification Sounds
		void InitNotificationSound()
		{
			VTCMobile_Core.VtcApp.SetPlayNotificationSoundAction (()=> {
				PlayNotificationSound();
			});
		}
		public void PlayNotificationSound ()
		{
			Ringtone ringtone = RingtoneManager.GetRingtone(this, Settings.System.DefaultNotificationUri);
			ringtone.Play();
		}


		void InitDriverOrderPropositionSound()
		{
			VTCMobile_Core.VtcApp.SetPlayDriverOrderPropositionSoundAction (()=> {
				
				// Both names are null, so the check below fails and the default notification sound
				// plays. A missing resource, which gives id 0, falls back the same way.
				string soundFileName = null;
				string soundFileType = null;
				if (!string.IsNullOrWhiteSpace (soundFileName) && !string.IsNullOrWhiteSpace (soundFileType)) {
					int resId = this.Resources.GetIdentifier(soundFileName, soundFileType, this.PackageName);
					if (resId != 0) {
						// The previous player is released before it is replaced, so at most one
						// player is held.
						DriverOrderPropositionSoundMediaPlayer?.Release();
						DriverOrderPropositionSoundMediaPlayer = MediaPlayer.Create (this, resId);
						DriverOrderPropositionSoundMediaPlayer?.Start ();
						return;
					} 
				} 
				PlayNotificationSound();
			});
			VTCMobile_Core.VtcApp.SetStopDriverOrderPropositionSoundAction (()=> {
				// This stops only the resource player, not the ringtone used by the fallback.
				DriverOrderPropositionSoundMediaPlayer?.Stop ();
			});
		}
		#endregion
	}
}
