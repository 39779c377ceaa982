/*
 * Base fragment for the running-order card that exposes a parameterless event so the hosting
 * screen can open the order detail.
 */
using Android.OS;
using Android.Views;
using Android.Support.V4.App;

namespace VTCMobile_Android
{
	public class UserMyOrdersRunningOrderFragment : VtcFragment
	{
		public UserMyOrdersRunningOrderFragment()
		{
		}

		public delegate void RunningOrderDetailRequestedEvent();
		public event RunningOrderDetailRequestedEvent RunningOrderDetailRequested;
		protected void OpenRunningOrderDetail()
		{
			// With no subscribers, the request is silently dropped.
			if (RunningOrderDetailRequested == null)
				return;

			RunningOrderDetailRequested();
		}
	}
}
