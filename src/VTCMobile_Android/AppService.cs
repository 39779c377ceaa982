/*
 * Runs as an Android service that allows no binding and only logs its lifecycle. When the task it
 * belongs to is removed and that task was started from the launcher's main entry, it runs the
 * shared exit routine VtcApp.OnAppExit.
 */
using Android.App;
using Android.Content;
using Android.OS;
using System;
using VTCMobile_Core;

namespace VTCMobile_Android
{
    [Service]
    public class AppService : Service
    {
        public override IBinder OnBind(Intent intent)
        {
            Android.Util.Log.Info("AppService", "OnBind");
            // Returning null means no client can bind, so the service can only be started.
            return null;
        }

        public override void OnCreate()
        {
            base.OnCreate();
            Android.Util.Log.Info("AppService", "OnCreate");
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            base.OnTaskRemoved(rootIntent);

        // Without categories the launcher check cannot be made, so nothing is logged or run.
        if (rootIntent == null || rootIntent.Categories == null)
            return;

            Android.Util.Log.Info("AppService", "OnTaskRemoved " + rootIntent.Action);
            foreach (var c in rootIntent.Categories)
                Android.Util.Log.Info("AppService", "OnTaskRemoved " + c);

            // Only a root intent with the MAIN action and the LAUNCHER category counts as the app
            // exiting; any other root intent is just logged.
            if (rootIntent.Action == "android.intent.action.MAIN" && rootIntent.Categories.Contains("android.intent.category.LAUNCHER"))
            {
                Android.Util.Log.Info("AppService", "OnTaskRemoved assuming application has exited");

                Android.Util.Log.Info("AppService", "OnTaskRemoved calling exit code");
                VtcApp.OnAppExit();
            }
        }

    }
}
