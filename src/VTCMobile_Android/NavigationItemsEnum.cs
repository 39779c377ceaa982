/*
 * Navigation entries numbered from zero in declaration order, MyAccount 0 through Logout 3.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace VTCMobile_Android
{
	public enum NavigationItemsEnum
	{
		MyAccount=0,
		MyOrders,
		MyPersonalAddresses,
		Logout
	}
}
