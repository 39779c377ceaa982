/*
 * Supplies the navigation drawer rows. For each NavigationItemsEnum entry it inflates
 * NavigationItemView and sets the label and icon that match the item. GetItemAtPosition is the
 * bounds-checked lookup that GetView uses; it returns null instead of throwing.
 */
using Android.Content;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	public class NavigationListAdapter : ArrayAdapter<NavigationItemsEnum>
	{
		private List<NavigationItemsEnum> Items = null;

		/// <summary>
		/// GetView is overridden and inflates its own layout, so the base resource id of -1 is not
		/// used for these rows.
		/// </summary>
		public NavigationListAdapter(Context context, List<NavigationItemsEnum> list) : base(context, -1, list)
		{
			Items = list;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			// A position outside the list gets an empty View instead of a row.
			if (position < 0 || position >= Items.Count)
				return new View(this.Context);

			var item = GetItemAtPosition(position);
			// A new row is inflated on every call; convertView is not reused.
			var view = AndroidUtils.InflateView(this.Context, Resource.Layout.NavigationItemView, parent, false);
			HydrateView(view, item);

			return view;
		}

		private void HydrateView(View view, NavigationItemsEnum? item)
		{
			if (item == null)
				return;

			var image = view?.FindViewById<ImageView>(Resource.Id.navigation_item_imageview);
			var text = view?.FindViewById<TextView>(Resource.Id.navigation_item_textview);

			if (text != null)
			{
				// An item outside these four keeps the layout's default text and image.
				if (item == NavigationItemsEnum.MyAccount)
					text.Text = this.Context.GetString(Resource.String.activity_main_navigationitem_myaccount);

				else if (item == NavigationItemsEnum.MyOrders)
					text.Text = this.Context.GetString(Resource.String.activity_main_navigationitem_myorders);

				else if (item == NavigationItemsEnum.MyPersonalAddresses)
					text.Text = this.Context.GetString(Resource.String.activity_main_navigationitem_mypersonaladdresses);

				else if (item == NavigationItemsEnum.Logout)
					text.Text = this.Context.GetString(Resource.String.activity_main_navigationitem_logout);
			}

			if (image != null)
			{
				if (item == NavigationItemsEnum.MyAccount)
					image.SetImageResource(Resource.Drawable.icon_profilmenu_myprofile);

				else if (item == NavigationItemsEnum.MyOrders)
					image.SetImageResource(Resource.Drawable.icon_profilmenu_myorders);

				else if (item == NavigationItemsEnum.MyPersonalAddresses)
					image.SetImageResource(Resource.Drawable.icon_profilmenu_addresses);

				else if (item == NavigationItemsEnum.Logout)
					image.SetImageResource(Resource.Drawable.icon_profilmenu_logout);
			}
		}

		public NavigationItemsEnum? GetItemAtPosition(int? position)
		{
			if (Items == null)
				return null;

			// Example: with 4 items, position 4 or -1 returns null, and position 3 returns the
			// last item.
			if (position == null || position < 0 || position >= Items.Count)
				return null;

			return Items[position.Value];
		}
	}
}
