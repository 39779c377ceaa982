/*
 * Driver variant of the user account screen; it only swaps the header text for the account-number
 * string.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace VTCMobile_Android
{
	public class DriverMyAccountFragment : UserMyAccountFragment
	{
		public DriverMyAccountFragment()
		{
		}

		protected override string GetHeaderText()
		{
			return GetString(Resource.String.account_number);
		}
	}
}
