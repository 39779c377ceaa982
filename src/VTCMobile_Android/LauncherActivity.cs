/*
 * Decides at startup whether the main screen must be launched: if a MainActivity instance already
 * exists, this screen just closes, and otherwise it starts MainActivity. Because the activity is
 * declared NoHistory, it does not stay on the back stack once the user leaves it.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Graphics;
using System;
using Java.IO;
using Java.Lang;
using Console = System.Console;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	/// <summary>
	/// SingleTask launch mode and the "melbevikprive" scheme filter let browser links start the app
	/// through this screen.
	/// </summary>
	[Activity(Label = "@string/appName", Icon = "@mipmap/icon", Theme="@style/ThemeSplash", LaunchMode=Android.Content.PM.LaunchMode.SingleTask, NoHistory=true)]
	[IntentFilter(new []{"android.intent.action.VIEW"}, Categories=new[]{"android.intent.category.DEFAULT", "android.intent.category.BROWSABLE"}, DataScheme="melbevikprive")]
	public class LauncherActivity : Activity
	{

		#region Constructors

		public LauncherActivity()
		{
		}

		#endregion
			
		#region Lifecycle

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			Android.Util.Log.Info("LauncherActivity", "OnCreate");


            // A non-null MainActivity.Instance is the only test used; when it is set, finishing
            // here keeps a second MainActivity from being started on top of the running one.
            var appIsRunning = !(MainActivity.Instance == null);
            Android.Util.Log.Info("LauncherActivity", "appIsRunning = " + appIsRunning);
			if(appIsRunning){
				Finish();
			}
			else{
				StartActivity(typeof(MainActivity));
			}
		}

		#endregion
	}
}
