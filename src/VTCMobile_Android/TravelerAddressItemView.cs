/*
 * Row view for one traveler address. It inflates traveler_address_item_fragment into itself, shows
 * the address name and full readable address, and forwards taps on the info icon to
 * OnClickCreateOrUpdateImageButton.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Widget;
using Android.Views;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	public class TravelerAddressItemView : FrameLayout
	{
		TextView tvTravelerAddressName;
		TextView tvTravelerAddressFullAddress;
		ImageView ivTravelerAddressInfo;

		public TravelerAddressItemView (Context context) : base (context)
		{
			Initialize ();
		}

		public TravelerAddressItemView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Initialize ();
		}

		public TravelerAddressItemView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			Initialize ();
		}

		void Initialize()
		{
			LayoutInflater inflater = (LayoutInflater)Context.GetSystemService (Context.LayoutInflaterService);
			inflater.Inflate (Resource.Layout.traveler_address_item_fragment, this, true);
			LoadViews ();
		}

		void LoadViews()
		{
			tvTravelerAddressName = FindViewById<TextView> (Resource.Id.tvTravelerAddressName);
			tvTravelerAddressFullAddress = FindViewById<TextView> (Resource.Id.tvTravelerAddressFullAddress);
			ivTravelerAddressInfo = FindViewById<ImageView> (Resource.Id.ivTravelerAddressInfo);
			// The Action is invoked directly, so it must be assigned before the icon is tapped;
			// PersonalAddressesActivity assigns it for each row it creates.
			ivTravelerAddressInfo.Click += (sender, e) => {
				OnClickCreateOrUpdateImageButton();
			};
		}

		void Render()
		{
			// Empty-string defaults keep both labels blank when no address is set.
			string addressName = string.Empty;
			string addressFullAddress = string.Empty;
			if (travelerAddress != null) {
				addressName = travelerAddress.Name;
				addressFullAddress = travelerAddress.ToReadableString (TravelerAddress.AddressFormat.Full);
			}
			tvTravelerAddressName.Text = addressName;
			tvTravelerAddressFullAddress.Text = addressFullAddress;
		}

		TravelerAddress travelerAddress;
		public TravelerAddress TravelerAddress
		{
			get { return travelerAddress; }
			set
			{
				travelerAddress = value;
				// Setting null clears the name and address shown.
				Render();
			}
		}

		/// <summary>
		/// Called when the info icon is tapped; the holder decides what that opens.
		/// </summary>
		public Action OnClickCreateOrUpdateImageButton;
	}
}
