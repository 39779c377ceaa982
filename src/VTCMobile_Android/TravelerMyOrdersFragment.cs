/*
 * Adapts the shared orders screen for travelers by supplying the traveler running-order fragment
 * and the activity type used for order details.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace VTCMobile_Android
{
	public class TravelerMyOrdersFragment : UserMyOrdersFragment
	{
		public TravelerMyOrdersFragment() : base ()
		{
		}

		protected override UserMyOrdersRunningOrderFragment CreateRunningOrderFragment ()
		{
			return new TravelerMyOrdersRunningOrderFragment ();
		}

		protected override Type GetOrderDetailActivityType ()
		{
			return typeof(TravelerOrderDetailActivity);
		}
	}
}
