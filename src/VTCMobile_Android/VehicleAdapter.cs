/*
 * Supplies a pager with one VehicleFragment per estimated vehicle item, built on demand from the
 * Items list. Count, GetItemAtPosition and GetPositionOfItem treat a null list as empty. Lookups
 * outside the list give null instead of throwing.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    // A [`FragmentStatePagerAdapter`](http://developer.android.com/reference/android/support/v4/app/FragmentStatePagerAdapter.html) implementation
    // that manages a collection of estimated vtc vehicles
    public class VehicleAdapter : FragmentStatePagerAdapter
    {
        // list of VTC vehicles
        public List<TripEstimatedDataResult.ResultItem> Items;

        public VehicleAdapter (FragmentManager fm, List<TripEstimatedDataResult.ResultItem> items) : base(fm)
        {
            this.Items = items;
        }

        public override int Count {
            get {
                // A null list counts as zero pages.
                return this.Items?.Count ?? 0;
            }
        }

        public override Fragment GetItem (int position)
        {
            // Builds a new fragment on each call. Because the position is bounds-checked, an
            // invalid one yields a fragment with a null Vehicle.
            return new VehicleFragment() {
                Vehicle = this.GetItemAtPosition(position)
            };
        }

        public TripEstimatedDataResult.ResultItem GetItemAtPosition(int position)
        {
            if (this.Items == null)
            {
                return null;
            }

            if (position < 0 || position >= this.Items.Count)
            {
                return null;
            }

            return this.Items[position];
        }

        public int? GetPositionOfItem(TripEstimatedDataResult.ResultItem item)
        {
            if (this.Items == null)
            {
                return null;
            }

            // IndexOf compares with the item type's default equality; its -1 for "not found"
            // becomes null.
            int index = this.Items.IndexOf(item);
            return index != -1 ? index : ((int?) null);
        }
    }
}
