/*
 * Lets a traveler validate an order by hand. It shows the traveler's own validation code and asks,
 * in a ValidationCodeInputFragment, for the driver's code. The order is loaded once in Init from
 * the "order_id" extra. When the dialog reports a correct code, a manual validation request is
 * sent. The static OperationComplete event is then raised and the screen closes.
 */
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;

namespace VTCMobile_Android
{
    [Activity (Label = "@string/activityLabelTravelerOrderValidationManual", Icon = "@mipmap/icon", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ParentActivity = typeof(TravelerMainActivity))]
    public class TravelerValidationManualActivity : VtcActivity
    {
        public delegate void OperationCompleteEvent();
        /// <summary>
        /// Static, so listeners need no reference to this activity and stay attached until they
        /// remove themselves.
        /// </summary>
        public static event OperationCompleteEvent OperationComplete;

        TextView tvTravelerCode;
        Button btnDriverCode;

        protected override void OnCreate (Bundle bundle)
        {
            this.UsesVtcActionBar = true;
            this.Layout = Resource.Layout.TravelerValidationManual;
            
            base.OnCreate (bundle);
        }

        protected override void LoadViews()
        {
            base.LoadViews();

            this.tvTravelerCode = this.FindViewById<TextView>(Resource.Id.tvTravelerCode);
            this.btnDriverCode = this.FindViewById<Button>(Resource.Id.btnDriverCode);
        }

        protected override void InitUI()
        {
            base.InitUI();

            if (btnDriverCode != null)
            {
                btnDriverCode.Click += (sender, e) => InputDriverCode();
            }
        }

        protected override void Init()
        {
            base.Init();
            SetupOrder();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            OnBackPressed();
            return true;
        }

        void InputDriverCode()
        {
            // Without an order there is no code to check against, so the tap does nothing; the
            // dialog compares the input against the driver's code.
            if (Order == null)
                return;
            var codeDialog = new ValidationCodeInputFragment(Order.ValidationCodeDriver);
            codeDialog.CodeInputEnded += delegate (bool codeCorrect)
            {
                // The dialog reports on every dismissal, so a cancelled or wrong entry arrives as
                // false and leaves the screen open.
                if (codeCorrect)
                {
                    // The request takes no callbacks and the screen closes right away without
                    // waiting for its result.
                    VtcApp.TripOrders.RequestTravelerManualValidation(Order);
                    Done();
                }
            };

            codeDialog.Show(this.FragmentManager, string.Empty);
        }

        #region Setup data

        TripOrder Order = null;

        void GetOrder()
        {
            // Same lookup as the detail screen: a null id without extras, 0 when the key is
            // absent.
            this.Order = VtcApp.TripOrders.GetOrderWithId(this.Intent?.Extras?.GetInt("order_id"));
        }

        void SetupOrder()
        {
            GetOrder();

            // An unknown order leaves the code view empty; the input dialog then refuses to open.
            if (Order == null)
                return;

            if (tvTravelerCode != null)
                tvTravelerCode.Text = Order.ValidationCode;
        }
        
        #endregion

        void Done()
        {
            OperationComplete?.Invoke();
            Finish();
        }
    }
}
