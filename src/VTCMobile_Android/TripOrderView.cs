/*
 * Shows one trip order as a compound Android view: the constructors inflate the TripOrderView
 * layout into this RelativeLayout, cache its child views and run Render once. SetTripOrder stores
 * the order and fills the date, start and end hours, addresses, status badge, passenger and
 * luggage counts, payment icon and promo code texts, using core and Android helpers for the
 * formatting. Public setters can override single fields or hide parts of the view. The promo code
 * row's visibility is never set directly: Render recomputes it from two request flags and whether
 * the stored order's promo code counts as applied, each time a flag or the order changes.
 */
using System;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using VTCMobile_Core;
using static VTCMobile_Core.CoreUtils;
using static VTCMobile_Core.CoreUtils.TripOrders;

namespace VTCMobile_Android
{
    /// <summary>
    /// Each cached child reference may be null when the inflated layout has no view with that id,
    /// so every method checks before touching it.
    /// </summary>
    public class TripOrderView : RelativeLayout
    {
        /// <summary>
        /// The last non-null order passed to SetTripOrder, null until then; the hours helper, the
        /// payment icon and both promo code properties read it from here rather than from a
        /// parameter.
        /// </summary>
        TripOrder TripOrder = null;

        /// <summary>
        /// The view that displays the tag (TripOrderTag). Has a colored
        /// background to render the tag as a eye-catching "badge".
        /// </summary>
        TextView tvTag = null;

        /// <summary>
        /// The view that displays the date of the trip.
        /// </summary>
        TextView tvDate = null;

        /// <summary>
        /// The view that displays the hour of the start of the trip.
        /// </summary>
        TextView tvHourStart = null;

        /// <summary>
        /// The view that displays the hour of the end of the trip.
        /// </summary>
        TextView tvHourEnd = null;

        /// <summary>
        /// The view that displays the address of the start of the trip.
        /// </summary>
        TextView tvAddressStart = null;

        /// <summary>
        /// The view that displays the address of the end of the trip.
        /// </summary>
        TextView tvAddressEnd = null;

        /// <summary>
        /// The container holding the views displaying information about
        /// passengers & luggage.
        /// </summary>
        LinearLayout llayPassengersLuggage = null;
        /// <summary>
        /// A text view that is an extra label to render the number of passengers
        /// on the trip.
        /// </summary>
        TextView tvTripOrderViewPassengersLabel = null;
        /// <summary>
        /// A text view that displays the number of passengers on the trip.
        /// </summary>
        TextView tvPassengers = null;
        /// <summary>
        /// A text view that is an extra label to render the number of items of
        /// luggage on the trip.
        /// </summary>
        TextView tvTripOrderViewLuggageLabel = null;
        /// <summary>
        /// A text view that displays the number of luggage items on the trip.
        /// </summary>
        TextView tvLuggage = null;
       
        /// <summary>
        /// Shows a card or a cash drawable, chosen in SetTripOrder from the order's PaidByCard
        /// value.
        /// </summary>
        ImageView ivPaymentMode = null;

        /// <summary>
        /// Row holding the promo code texts; only Render changes its visibility.
        /// </summary>
        LinearLayout llayPromoCode = null;
        TextView tvPromoCodeCode = null;
        TextView tvPromoCodeValue = null;

        /// <summary>
        /// The three constructors match the ways Android creates a view (from code, from XML, from
        /// XML with a style) and all end in the same Initialize.
        /// </summary>
        public TripOrderView(Context context)
            : base(context)
        {
            Initialize();
        }

        public TripOrderView(Context context, Android.Util.IAttributeSet attrs)
            : base(context, attrs)
        {
            Initialize();
        }

        public TripOrderView(Context context, Android.Util.IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            Initialize();
        }

        /// <summary>
        /// Inflating with attachToRoot true makes the layout's views children of this view, so
        /// FindViewById on this finds them. LoadViews must run before Render because Render reads
        /// llayPromoCode; with both request flags still false, the promo row starts hidden.
        /// </summary>
        void Initialize()
        {
            LayoutInflater inflater = (LayoutInflater)base.Context.GetSystemService(Context.LayoutInflaterService);
            inflater.Inflate(Resource.Layout.TripOrderView, this, true);
            LoadViews();
            Render();
        }

        /// <summary>
        /// FindViewById returns null for an id the inflated layout lacks, which is why the fields
        /// are checked wherever they are used.
        /// </summary>
        void LoadViews()
        {
            tvTag = FindViewById<TextView>(Resource.Id.tripOrderViewTag);
            tvDate = FindViewById<TextView>(Resource.Id.tripOrderViewDate);
            tvHourStart = FindViewById<TextView>(Resource.Id.tripOrderViewHourStart);
            tvHourEnd = FindViewById<TextView>(Resource.Id.tripOrderViewHourEnd);
            tvAddressStart = FindViewById<TextView>(Resource.Id.tripOrderViewAddressStart);
            tvAddressEnd = FindViewById<TextView>(Resource.Id.tripOrderViewAddressEnd);
            tvTripOrderViewPassengersLabel = FindViewById<TextView>(Resource.Id.tripOrderViewPassengersLabel);
            tvPassengers = FindViewById<TextView>(Resource.Id.tripOrderViewPassengers);
            tvTripOrderViewLuggageLabel = FindViewById<TextView>(Resource.Id.tripOrderViewLuggageLabel);
            tvLuggage = FindViewById<TextView>(Resource.Id.tripOrderViewLuggage);
            ivPaymentMode = FindViewById<ImageView>(Resource.Id.tripOrderViewPaymentModeIcon);
            llayPassengersLuggage = FindViewById<LinearLayout>(Resource.Id.tripOrderViewPassengersLuggageLayout);
            tvPromoCodeCode = FindViewById<TextView>(Resource.Id.tripOrderViewPromoCodeCode);
            tvPromoCodeValue = FindViewById<TextView>(Resource.Id.tripOrderViewPromoCodeValue);
            llayPromoCode = FindViewById<LinearLayout>(Resource.Id.tripOrderViewPromoCodeLayout);
        }

        /// <summary>
        /// Example: with PromoCodeVisibleRequested false and PromoCodeVisibleIfAppliedRequested
        /// true, the row shows only when the stored order's promo code counts as applied; with no
        /// stored order the row stays Gone unless PromoCodeVisibleRequested is true.
        /// </summary>
        void Render()
        {
            #region Promo code

            if (llayPromoCode != null)
            {
                bool visible = PromoCodeVisibleRequested || (PromoCodeVisibleIfAppliedRequested && PromoCodeConsideredApplied);
                llayPromoCode.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
            }

            #endregion
        }

        /// <summary>
        /// Gives access to the shared DisplayController instance, which turns a PromoCode into its
        /// code and value texts.
        /// </summary>
        public DisplayController DisplayController
        {
            get
            {
                return DisplayController.Instance;
            }
        }

        /// <summary>
        /// A null order is ignored and the view keeps showing the previous order. The order is
        /// stored first because SetOrderHours, the payment icon and the promo code properties read
        /// the field, not the parameter.
        /// </summary>
        public void SetTripOrder(TripOrder order)
        {
            if (order == null) { return; }

            TripOrder = order;

            // Date
            SetDate(CoreUtils.Strings.UcFirst(CoreUtils.Date.FormattedDate(order?.DisplayDate)));

            // Hours
            SetOrderHours();

            // Address fields
            AndroidUtils.TripOrders.FillOrderAddressFields(tvAddressStart, tvAddressEnd, order);

            // Tag
            TripOrderTagEnum tag = TripOrders.GetOrderTag(order);
            // The badge style and text follow the tag that the core helper derives from the order.
            SetTag(tag);

            // Passengers and luggage

            if (tvTripOrderViewPassengersLabel != null)
            {
                // Labels are set from string resources on each call, so they match the current
                // resources even if the layout text differs.
                tvTripOrderViewPassengersLabel.Text = base.Resources.GetString(Resource.String.TripOrderViewPassengersLabelText);
            }

            if (tvPassengers != null)
            {
                // A missing passenger count is shown as "-" rather than left blank.
                tvPassengers.Text = (order?.Passengers?.ToString()) ?? "-";
            }

            if (tvTripOrderViewLuggageLabel != null)
            {
                tvTripOrderViewLuggageLabel.Text = base.Resources.GetString(Resource.String.TripOrderViewLuggageLabelText);
            }

            if (tvLuggage != null)
            {
                tvLuggage.Text = (order?.Luggage?.ToString()) ?? "-";
            }

            // Payment mode icon

            if (ivPaymentMode != null)
            {
                int resPaymentMode = 0;

                // A null PaidByCard counts as card: null or true gives the credit card icon, only
                // false gives the cash icon.
                bool paidByCard = (TripOrder.PaidByCard ?? true);
                if (paidByCard)
                {
                    resPaymentMode = Resource.Drawable.montrer_viewtrippage_iconcreditcard;
                }
                else
                {
                    resPaymentMode = Resource.Drawable.montrer_viewtrippage_iconcash;
                }

                ivPaymentMode.SetImageResource(resPaymentMode);
            }

            // Promo code

            // The promo code row's visibility is recomputed for the new order's applied state.
            Render();

            if (tvPromoCodeCode != null)
            {
                // An empty string is written when the order has no promo code so a previous
                // order's code does not remain on screen.
                string codeText = string.Empty;
                if (PromoCode != null)
                {
                    codeText = DisplayController.PromoCodeCode(PromoCode);
                }

                tvPromoCodeCode.Text = codeText;
            }

            if (tvPromoCodeValue != null)
            {
                string valueText = string.Empty;
                if (PromoCode != null)
                {
                    valueText = DisplayController.PromoCodeValue(PromoCode);
                }

                tvPromoCodeValue.Text = valueText;
            }
        }

        #region Date

        /// <summary>
        /// Public so a caller can replace the date text that SetTripOrder wrote from the order's
        /// display date.
        /// </summary>
        public void SetDate(string dateText)
        {
            if (tvDate != null)
            {
                tvDate.Text = dateText;
            }
        }

        #endregion

        #region Hours

        /// <summary>
        /// Both dates are optional and are passed to the Android helper with the stored order;
        /// SetTripOrder calls this with neither.
        /// </summary>
        public void SetOrderHours(DateTimeOffset? startDate = null,
                                  DateTimeOffset? endDate = null)
        {
            AndroidUtils.TripOrders.FillOrderHours(base.Context, tvHourStart, tvHourEnd,
                                                   TripOrder, startDate, endDate);
        }

        #endregion

        #region Tag

        /// <summary>
        /// Remembers a SetTagVisible(false) so that later SetTag calls keep the badge hidden
        /// whatever the tag.
        /// </summary>
        bool TagIsVisible = true;

        /// <summary>
        /// Each known tag picks one of four badge backgrounds (default, error, hero, success) and
        /// its own string; for example Cancelled gives the error background with the cancelled
        /// text. The badge is shown only when the tag is not None and TagIsVisible is true,
        /// otherwise it is set to Gone.
        /// </summary>
        public void SetTag(TripOrderTagEnum tag)
        {
            if (tvTag == null) { return; }

            int tagTextResource = 0;
            int tagBackgroundResource = 0;

            if (tag == TripOrderTagEnum.PaymentPending)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderPaymentPending;
            }
            else if (tag == TripOrderTagEnum.NoPayment)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagerrorbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderNoPayment;
            }
            else if (tag == TripOrderTagEnum.PaymentInProgress)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderPaymentInProgress;
            }
            else if (tag == TripOrderTagEnum.PaymentFailed)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagerrorbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderPaymentFailed;
            }
            else if (tag == TripOrderTagEnum.ValidatedByDriver)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagherobg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderValidatedByDriver;
            }
            else if (tag == TripOrderTagEnum.ValidatedManually)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagherobg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderValidatedManually;
            }
            else if (tag == TripOrderTagEnum.Complete)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagsuccessbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderComplete;
            }
            else if (tag == TripOrderTagEnum.Contested)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagerrorbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderContested;
            }
            else if (tag == TripOrderTagEnum.Cancelled)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagerrorbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderCancelled;
            }
            else if (tag == TripOrderTagEnum.DriverPending)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderPending;
            }
            else if (tag == TripOrderTagEnum.DriverComing)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagherobg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderDriverComing;
            }
            else if (tag == TripOrderTagEnum.DriverWaiting)
            {
                tagBackgroundResource = Resource.Drawable.tripordertagbg_montrer_hc;
                tagTextResource = Resource.String.ClientString_TripOrderDriverWaiting;
            }

            // Set color of background and text depending on tag
            // Hide the tag when empty
            if (tag != TripOrderTagEnum.None && TagIsVisible)
            {
                tvTag.Visibility = ViewStates.Visible;
                tvTag.SetText(tagTextResource);
                tvTag.SetBackgroundResource(tagBackgroundResource);
            }
            else
            {
                tvTag.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Changes only visibility; the date text set earlier stays in place for when the date is
        /// shown again.
        /// </summary>
        public void SetDateVisible(bool visible = true)
        {
            if (tvDate != null)
            {
                tvDate.Visibility = (visible ? ViewStates.Visible : ViewStates.Gone);
            }
        }

        /// <summary>
        /// Visibility changes at once, even when the current tag is None; the stored flag then
        /// governs every later SetTag call.
        /// </summary>
        public void SetTagVisible(bool visible = true)
        {
            if (tvTag != null)
            {
                tvTag.Visibility = (visible ? ViewStates.Visible : ViewStates.Gone);
            }

            TagIsVisible = visible;
        }

        #endregion

        #region Passengers and luggage

        /// <summary>
        /// Hides or shows the whole passengers and luggage block, labels included.
        /// </summary>
        public void SetPassengersLuggageVisible(bool visible = true)
        {
            if (llayPassengersLuggage != null)
            {
                llayPassengersLuggage.Visibility = (visible ? ViewStates.Visible : ViewStates.Gone);
            }
        }

        #endregion

        #region Promo code

        /// <summary>
        /// Null when no order is stored or the stored order has no promo code.
        /// </summary>
        PromoCode PromoCode
        {
            get
            {
                return TripOrder?.PromoCode;
            }
        }

        /// <summary>
        /// Delegates the applied decision to the core rule for the stored order and is read fresh
        /// on each Render.
        /// </summary>
        bool PromoCodeConsideredApplied
        {
            get
            {
                return TripOrders.PromoCodeConsideredApplied(TripOrder);
            }
        }

        /// <summary>
        /// Request to show the promo row whether or not the code is applied.
        /// </summary>
        bool PromoCodeVisibleRequested = false;

        /// <summary>
        /// Sets the option to show the promo code (if there is one in the order).
        /// </summary>
        /// <param name="visible">If set to <c>true</c> visible.</param>
        public void SetPromoCodeVisible(bool visible = true)
        {
            // Render runs right away so the change shows without a new call to SetTripOrder.
            PromoCodeVisibleRequested = visible;
            Render();
        }

        /// <summary>
        /// Request to show the promo row only while the order's promo code counts as applied.
        /// </summary>
        bool PromoCodeVisibleIfAppliedRequested = false;

        /// <summary>
        /// Sets the promo code visible if it is applied.
        /// </summary>
        /// <param name="visible">If set to <c>true</c> visible.</param>
        public void SetPromoCodeVisibleIfApplied(bool visible = true)
        {
            PromoCodeVisibleIfAppliedRequested = visible;
            Render();
        }

        #endregion
    }
}
