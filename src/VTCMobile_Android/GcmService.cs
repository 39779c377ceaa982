/*
 * Handles GCM callbacks. A registration token is passed to the running MainActivity, while
 * unregistration and errors are ignored. Each message from the expected sender is parsed into a
 * type, a data JSON value and a meta JSON value carrying a localization key and a sound. If the
 * app is not in the foreground, a local notification that opens LauncherActivity is raised; if the
 * app is running, the type and data also go to MainActivity, so one message can do both.
 */
using System;
using System.Json;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Gcm.Client;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	[Service]
	public class GcmService : GcmServiceBase
	{
		public GcmService() : base(GcmBroadcastReceiver.SENDER_IDS)
		{
		}

		protected override void OnRegistered(Context context, string registrationId)
		{
			// With no running MainActivity, the token is dropped.
			if (MainActivity.Instance == null)
				return;

			MainActivity.Instance.GotGcmRegistrationToken(registrationId);
		}

		protected override void OnUnRegistered(Context context, string registrationId)
		{
		}

		protected override void OnError(Context context, string errorId)
		{
		}

		protected override void OnMessage(Context context, Intent intent)
		{
			Android.Util.Log.Info("GcmService", "OnMessage");
			if (intent == null || intent.Extras == null)
				return;

			var from = intent.Extras.GetString("from");
			if (from != "YOUR_GCM_SENDER_ID")
				return;

			var appIsRunning = MainActivity.Instance != null;
			var appIsActive = appIsRunning && VtcActivity.AppIsActive();
			// Each flag is false whenever MainActivity.Instance is null.
			var userIsConnected = appIsRunning && VtcApp.Session.IsConnected();


			Android.Util.Log.Info("GcmService", "appIsRunning    : " + (appIsRunning ? "Y" : "N"));
			Android.Util.Log.Info("GcmService", "appIsActive     : " + (appIsActive ? "Y" : "N"));
			Android.Util.Log.Info("GcmService", "userIsConnected : " + (userIsConnected ? "Y" : "N"));

			string vtcType = null;
			JsonValue data = null;
			JsonValue meta = null;
			string alertLocKey = null;
			string sound = null;

			// A failure at any step leaves that field and every later one null. For example, with
			// no "meta" extra, vtcType and data are set but alertLocKey and sound stay null, so no
			// notification is raised, yet the data still reaches a running app.
			try
			{
				vtcType = intent.Extras.GetString("type");
				data = JsonValue.Parse(intent.Extras.GetString("data"));
				meta = JsonValue.Parse(intent.Extras.GetString("meta"));
				alertLocKey = (string)meta["alertLocKey"];
				sound = (string)meta["sound"];
			}
			catch (Exception ex)
			{
				Android.Util.Log.Info("GcmService", "ERROR parsing data : " + ex?.Message);
				Android.Util.Log.Info("GcmService", ex?.StackTrace);
			}

			if (!appIsActive)
			{
				var localIntent = new Intent(this, typeof(LauncherActivity));
				localIntent.AddFlags(ActivityFlags.ClearTop);
				// ClearTop reuses an existing LauncherActivity instead of stacking a new one, and
				// OneShot lets the pending intent fire only once.
				PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, localIntent, PendingIntentFlags.OneShot);

				Android.Util.Log.Info("GcmService", "sending local notification");
				TriggerNotification(vtcType, alertLocKey, sound, pendingIntent);
				Android.Util.Log.Info("GcmService", "sent local notification");
			}

			if (appIsRunning)
			{
				Android.Util.Log.Info("GcmService", "sending data to app");
				// Instance is checked again because it can become null after appIsRunning was
				// computed.
				if (MainActivity.Instance != null)
					MainActivity.Instance.ReceivedRemoteNotification(vtcType, data);

				Android.Util.Log.Info("GcmService", "sent data to app");
			}
		}

		private void TriggerNotification(string vtctype, string alertLocKey, string sound, PendingIntent intent)
		{
			// The key must name a string resource: an empty key, an unknown name (GetIdentifier
			// returns 0) or blank text all mean no notification.
			if (string.IsNullOrWhiteSpace(alertLocKey))
				return;

			var resId = this.Resources.GetIdentifier(alertLocKey, "string", this.PackageName);
			if (resId == 0)
				return;

			var text = GetString(resId);
			if (string.IsNullOrWhiteSpace(text))
				return;

			TriggerNotification(text, sound, intent);
		}

		private void TriggerNotification(string text, string sound, PendingIntent intent)
		{
			// build notification
			var builder = new Android.App.Notification.Builder(this)
			                                          .SetSmallIcon(Resource.Mipmap.icon)
			                                          .SetContentTitle(text)
			                                          .SetAutoCancel(true)
			                                          .SetPriority((int)NotificationPriority.Max)
			                                          .SetContentIntent(intent);

			// A null sound leaves the notification silent. "default", or a name with no matching
			// raw resource, falls back to NotificationDefaults.All. Any other value is looked up
			// as a raw resource by file name without extension, so "ding.mp3" looks for raw
			// "ding".
			if (sound != null)
			{
				var useDefaultSound = true;
				if (sound != "default")
				{
					var soundFileName = System.IO.Path.GetFileNameWithoutExtension(sound);
					var resSoundId = this.Resources.GetIdentifier(soundFileName, "raw", this.PackageName);
					if (resSoundId != 0)
					{
						var soundUri = Android.Net.Uri.Parse("android.resource://" + this.PackageName + "/" + resSoundId);

						builder.SetSound(soundUri);

						useDefaultSound = false;
					}
				}

				if (useDefaultSound)
					builder.SetDefaults(NotificationDefaults.All);
			}

			var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
			// The id is always 0, so each new notification replaces the previous one.
			notificationManager.Notify(0, builder.Build());
		}
	}
}
