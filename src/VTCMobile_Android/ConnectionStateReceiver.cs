/*
 * Relays each system connectivity-change broadcast to whatever handlers are attached to the static
 * ConnectivityChange event, and does nothing when no handler is attached.
 */
using Android.Content;
using Android.App;
using VTCMobile_Core;
using Android.Net;

namespace VTCMobile_Android
{
	[BroadcastReceiver]
	[IntentFilter(new[] { Android.Net.ConnectivityManager.ConnectivityAction })]
	public class ConnectionStateReceiver : BroadcastReceiver
	{
		public delegate void ConnectivityChangeEvent();
		public static event ConnectivityChangeEvent ConnectivityChange;

		public override void OnReceive(Context context, Intent intent)
		{
			if (ConnectivityChange != null)
				ConnectivityChange();
		}
	}
}
