/*
 * Fills a list view with TripOrderView rows built from a TripOrder list, shown in reverse so the
 * last item appears first.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using System.Linq;

namespace VTCMobile_Android
{
    public class TripOrderAdapter : ArrayAdapter<VTCMobile_Core.TripOrder>
    {
        public List<VTCMobile_Core.TripOrder> Items;

        /// <summary>
        /// GetView builds each row itself, so no row layout resource is passed to the base.
        /// </summary>
        public TripOrderAdapter(Context context, List<VTCMobile_Core.TripOrder> list) :
            base(context, -1, list)
        {
            Items = list;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (position < 0 || position >= Items.Count)
                return new View(Context);

            // Each call creates a new TripOrderView.
            var oView = new TripOrderView(Context);
            var order = this.GetItemAtPosition(position);

            oView.SetTripOrder(order);
            oView.SetPassengersLuggageVisible(false);

            return oView;
        }

        /// <summary>
        /// Because of reverse ordering we need to take into account when clicking on item
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public VTCMobile_Core.TripOrder GetItemAtPosition(int position)
        {
            if (Items == null)
                return null;

            if ((position < 0) || (position >= Items.Count))
                return null;

            // Maps a display position back to the list. With 3 items, position 0 returns Items[2]
            // and position 2 returns Items[0].
            return Items[Items.Count - 1 - position];
        }
    }
}
