/*
 * Adds a payment view to the shared account screen for travelers and refreshes it along with the
 * base screen. Hydrate skips the payment view until LoadViews has created it.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;

namespace VTCMobile_Android
{
	public class TravelerMyAccountFragment : UserMyAccountFragment
	{
		FrameLayout flayPaymentContainer;
		PaymentView pvPayment;

		public TravelerMyAccountFragment ()
		{
		}
		protected override void LoadViews ()
		{
			base.LoadViews ();

			flayPaymentContainer = View?.FindViewById<FrameLayout> (Resource.Id.flayPaymentContainer);

			// Layouts without this container get no payment view, so pvPayment stays null and
			// Hydrate does nothing more.
			if (flayPaymentContainer != null) {
				pvPayment = new PaymentView (Activity) {
					HostFragment = this
				};

				flayPaymentContainer.AddView (pvPayment);
			}	
		}
		protected override string GetHeaderText ()
		{
			return GetString (Resource.String.txt_my_account);
		}
		protected override void Hydrate ()
		{
			base.Hydrate ();
			if (pvPayment == null) {
				return;
			}

			pvPayment.Hydrate ();
		}
	}
}
