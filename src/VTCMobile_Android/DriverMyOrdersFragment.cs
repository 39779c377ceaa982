/*
 * Driver variant of the orders screen: it reuses the user orders logic but supplies the driver
 * running-order fragment, the driver no-orders hint and the driver detail activity.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace VTCMobile_Android
{
	public class DriverMyOrdersFragment : UserMyOrdersFragment
	{
		public DriverMyOrdersFragment()
		{
		}

		protected override UserMyOrdersRunningOrderFragment CreateRunningOrderFragment()
		{
			return new DriverMyOrdersRunningOrderFragment();
		}

		protected override string GetReservationsHintText()
		{
			return GetString(Resource.String.driver_reservations_no_orders_found);
		}

		protected override Type GetOrderDetailActivityType()
		{
			//set target activity
			return typeof(DriverOrderDetailActivity);
		}
	}
}
