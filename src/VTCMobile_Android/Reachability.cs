using System;
using Android.App;
using Android.Content;
using Android.Net;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	/// <summary>
	/// Answers from the platform's connectivity, and tells Core of each change that
	/// ConnectionStateReceiver receives.
	/// </summary>
	public class Reachability : IReachability
	{
		public static readonly Reachability Instance = new Reachability();

		public event EventHandler ReachabilityChanged;

		Reachability()
		{
			ConnectionStateReceiver.ConnectivityChange += () => ReachabilityChanged?.Invoke(this, EventArgs.Empty);
		}

		public bool InternetConnectionIsAvailable()
		{
			var connectivityManager = (ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
			return connectivityManager?.ActiveNetworkInfo?.IsConnected ?? false;
		}
	}
}
