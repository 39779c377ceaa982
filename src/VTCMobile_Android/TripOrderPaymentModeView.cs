/*
 * Tag view that shows whether a trip order is paid by card. SetTripOrder stores the order and sets
 * the tag's text and background from its PaidByCard flag; a null order is ignored, so the previous
 * state stays on screen.
 */
using System;

using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using VTCMobile_Core;


namespace VTCMobile_Android
{
    public class TripOrderPaymentModeView : RelativeLayout
    {
        TextView tvPaymentModeTag;
        /// <summary>
        /// Set only by SetTripOrder; the field shares its name with its type.
        /// </summary>
        TripOrder TripOrder;

        // This constructor is used when the class is created programatically
        public TripOrderPaymentModeView(Context context) : base(context)
        {
            Initialize();
        }

        // This constructor is used when the class is created from XML
        public TripOrderPaymentModeView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public TripOrderPaymentModeView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }


        void Initialize()
        {
            // inflate and attach layout
            var inflater = Context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>();
            inflater.Inflate(Resource.Layout.M_C_Widget_TripOrderPaymentModeView, this, true);

            LoadViews();
        }

        void LoadViews()
        {
            tvPaymentModeTag = FindViewById<TextView>(Resource.Id.tvPaymentModeTag);
        }

        public void SetTripOrder(TripOrder order)
        {
            if (order == null)
            {
                return;
            }
            TripOrder = order;

            // If the layout lacks the tag view, the order is still stored but nothing visible
            // changes.
            if (tvPaymentModeTag != null)
            {
                var textResId = 0;
                var backgroundResId = 0;
                // A missing PaidByCard counts as card payment, e.g. null gives the card text and
                // blue background; only an explicit false shows the no-card style.
                var paidByCard = TripOrder.PaidByCard ?? true;
                if (paidByCard)
                {
                    textResId = Resource.String.order_item_card_payment;
                    backgroundResId = Resource.Drawable.pc_accept_button_blue_background_states;
                }
                else
                {
                    textResId = Resource.String.order_item_no_card_payment;
                    backgroundResId = Resource.Drawable.pc_accept_button_background_states;
                }
                tvPaymentModeTag.SetText(textResId);
                tvPaymentModeTag.SetBackgroundResource(backgroundResId);
            }
        }
    }
}
