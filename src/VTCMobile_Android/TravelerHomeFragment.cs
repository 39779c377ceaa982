/*
 * Runs the traveler's home screen, which has two modes chosen by whether the current user has a
 * running order. With no running order, the user saves a start point and then an end point on the
 * map. A route is fetched, then an estimate with vehicle options, and an order is submitted from
 * the summary. With a running order, the screen shows that trip and, while the driver is coming or
 * waiting, the driver. CurrentTripInputFlowState (PointsInput, Routing, Loading, Summary, None)
 * steps the input flow, and most taps are ignored while it is Loading. Saved points, route
 * results, date, passengers, luggage, vehicle and promo code feed the estimate request, the
 * summary and the final order; async callbacks return through RunOnUiThread and map calls wait on
 * fragMap.WhenReady.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    /// <summary>
    /// Implements IOrderDateSelectDialogFragment so the date dialog opened by PickDate reports back
    /// through SelectedNow and SelectedDate.
    /// </summary>
    public class TravelerHomeFragment : UserHomeFragment, IOrderDateSelectDialogFragment
    {
        /// <summary>
        /// ShowMyOrders is raised when the running-order hint card is tapped and after an order is
        /// created successfully; both call sites skip it when nobody has subscribed.
        /// </summary>
        public delegate void OrderCreatedEvent();
        public event OrderCreatedEvent ShowMyOrders;

        #region Fields
        /// <summary>
        /// Cursor image fixed over the map, placed by ApplyMapPadding at the centre of the visible
        /// map area; its drawable follows the active end point and tapping it resets the active
        /// input.
        /// </summary>
        private ImageView ivCursor;

        /// <summary>
        /// The two address inputs share this fragment and the map (set in InitUI) and report
        /// placemark availability back through PlacemarkAvailabilityChanged.
        /// </summary>
        private AddressInputView aivStartInput;
        private AddressInputView aivEndInput;
        private CardView cardInputHint;
        private TextView tvInputHint;
        private Button btnInputSave;

        /// <summary>
        /// Card shown only in running-order mode; tapping it raises ShowMyOrders.
        /// </summary>
        private CardView cardRunningOrderHint;

        private ProgressBar pbProgress;
        /// <summary>
        /// Step 1 buttons (cancel/next) are shown while a route is displayed; step 2 buttons
        /// (back/submit) are shown together with the order summary.
        /// </summary>
        private LinearLayout llayButtonsStep1;
        private LinearLayout llayButtonsStep2;
        private Button btnCancel;
        private Button btnNext;
        private Button btnBack;
        private Button btnSubmit;

        private ScrollView svOrderSummary;
        private ImageView ivSummaryAddressStartPicto;
        private ImageView ivSummaryAddressEndPicto;
        private TextView tvSummaryAddressStart;
        private TextView tvSummaryAddressEnd;

        private LinearLayout llaySummaryAddressStart;
        private LinearLayout llaySummaryAddressEnd;
        private TextView tvTravelerHomePassengersLabel;
        private TextView tvSummaryPassengers;
        private TextView tvTravelerHomeLuggageLabel;
        private TextView tvSummaryLuggage;
        private TextView tvSummaryDate;
        private EditText etPromoCodeCode;
        private TextView tvPromoCodeValue;
        private ImageView ivPromoCodeDelete;
        private Button btnPromoCodeSave;
        private LinearLayout llaySummaryPassengers;
        private LinearLayout llaySummaryLuggage;
        private CardView cardSummaryDate;
        private TextView tvSummaryEstimatedPriceLabel;
        private TextView tvSummaryEstimatedPriceLabelForfait;
        private TextView tvSummaryEstimatedDuration;
        private TextView tvSummaryEstimatedDistance;
        private TextView tvSummaryEstimatedPrice;
        private TextView tvSummaryEstimatedPriceBeforeDiscount;
        private TextView tvSummaryEstimatedTollPrice;
        private TextView tvSummaryEstimatedPriceForfaitBasePrice;
        private TextView tvSummaryEstimatedPriceForfaitExtraPrice;
        /// <summary>
        /// Not looked up in LoadViews: InitVehicles inflates a fresh pager into flaySummaryVehicles
        /// each time the summary is hydrated and assigns it here.
        /// </summary>
        private ViewPager vpSummaryVehicles;
        private FrameLayout flaySummaryVehicles;
        private TextView tvSummaryVehicle;
        private ImageView ivSummaryVehiclePrevious;
        private ImageView ivSummaryVehicleNext;

        /// <summary>
        /// True while the point-input interface is set up; SetupInterfaceOnInput and
        /// ClearInterfaceOnInput skip their work when this already matches, unless forced.
        /// </summary>
        private bool InterfaceIsSetupOnInput = false;
        /// <summary>
        /// Which input currently edits its point from the map; kept in step with
        /// ActiveEndPointInput by SetActiveEndPoint, and None once both points are saved.
        /// </summary>
        private TripEndPointTypeEnum ActiveEndPointType = TripEndPointTypeEnum.None;
        private AddressInputView ActiveEndPointInput = null;
        /// <summary>
        /// Last requested map interactivity; it only changes the hint, cursor and active input
        /// while the flow is in PointsInput.
        /// </summary>
        private bool MapInteractivityEnabled = false;

        /// <summary>
        /// True while the running-order interface is set up, so repeated order updates don't redraw
        /// the trip each time.
        /// </summary>
        private bool InterfaceIsSetupOnOrder = false;
        /// <summary>
        /// Tracks whether the driver marker was shown on the previous SetupInterfaceOnOrder call,
        /// so the camera is refit only when the driver first appears.
        /// </summary>
        private bool DriverIsVisible = false;

        /// <summary>
        /// Starts as PointsInput because that is the enum's first member, before InitInputFlow sets
        /// it explicitly.
        /// </summary>
        private TripInputFlowEnum CurrentTripInputFlowState;
        /// <summary>
        /// Placemarks and places copied from the inputs when saved; a non-null SavedEndPoint
        /// decides whether saving the start also triggers routing.
        /// </summary>
        private Placemark SavedStartPoint;
        private Placemark SavedEndPoint;
        private Place SavedStartPlace;
        private Place SavedEndPlace;
        /// <summary>
        /// Filled by GetTripGeometry from the routing call; distance and duration must be non-null
        /// before an estimate can be requested.
        /// </summary>
        private string TripGeometry;
        private int? TripDistance;
        private TimeSpan? TripDuration;
        /// <summary>
        /// Passed to the estimate request and to the order as the toll estimate; the summary
        /// formats it as the toll price line.
        /// </summary>
        private double? TripFare;
        /// <summary>
        /// Last estimate result; cleared when a new end point is saved and replaced on each
        /// successful RefreshOrderSummary.
        /// </summary>
        private TripEstimatedDataResult TripEstimatedData;
        /// <summary>
        /// Starts at 1 and is set to the picked list index plus one, so it is never below 1 from
        /// the picker.
        /// </summary>
        private int TripPassengers = 1;
        /// <summary>
        /// Starts at 0 and takes the picked index directly, since the luggage list begins with a
        /// zero entry.
        /// </summary>
        private int TripLuggage;
        /// <summary>
        /// Vehicle under the pager; it survives pager rebuilds so InitVehicles can restore the same
        /// item, and SubmitOrder needs it non-null.
        /// </summary>
        private TripEstimatedDataResult.ResultItem TripVehicle;
        /// <summary>
        /// Null means an on-demand ride ("now"); otherwise the reservation time sent with the
        /// estimate and the order.
        /// </summary>
        private DateTime? TripSelectedDate;
        /// <summary>
        /// Code as typed or as returned by a valid estimate; it is only sent with the order when
        /// TripSelectedPromoCodeApplied is true for the selected vehicle.
        /// </summary>
        private string TripSelectedPromoCode;
        private bool TripSelectedPromoCodeApplied;

        /// <summary>
        /// Initial shows neither promo button, InputInProgress shows the save button and InputDone
        /// shows the delete icon, as rendered by RenderPromoCode.
        /// </summary>
        private PromoCodeUIStateEnum PromoCodeUIState;
        /// <summary>
        /// While true, RenderPromoCode leaves the promo text field alone so the user's typing isn't
        /// overwritten.
        /// </summary>
        private bool PromoCodeEditingInProgress;
        /// <summary>
        /// Set just before RenderPromoCode writes the field so the resulting TextChanged event is
        /// consumed instead of being taken as user editing.
        /// </summary>
        private bool PromoCodeEditingProgrammatically;
        /// <summary>
        /// Promo code confirmed valid by the last estimate; its value text is shown only while this
        /// is non-null.
        /// </summary>
        private PromoCode ActivePromoCode;
        #endregion

        #region Activity lifecycle
        public TravelerHomeFragment() : base() { }

        /// <summary>
        /// Sets the layout resource, then defers to the base class to create the view.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Layout = Resource.Layout.FragmentTravelerHome;
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        /// <summary>
        /// Forces both interface setups to rerun whatever their flags say, since the views have
        /// just been created.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            ConfigureAfterOrderChanged(true);
        }

        /// <summary>
        /// Resetting the flag makes the next view's first driver sighting refit the map camera
        /// again.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            DriverIsVisible = false;
        }
        #endregion

        #region Views
        /// <summary>
        /// Each lookup uses View?. so a missing root view leaves the fields null; every later use
        /// checks for null before touching them.
        /// </summary>
        protected override void LoadViews()
        {
            // Map
            fragMap = FindFragmentById<VtcMapFragment>(Resource.Id.fragTravelerHomeMap);

            // Input step
            ivCursor = View?.FindViewById<ImageView>(Resource.Id.ivTravelerHomeCursor);

            aivStartInput = View?.FindViewById<AddressInputView>(Resource.Id.aivTravelerHomeStart);
            aivEndInput = View?.FindViewById<AddressInputView>(Resource.Id.aivTravelerHomeEnd);

            cardInputHint = View?.FindViewById<CardView>(Resource.Id.cardTravelerHomeInputHint);
            tvInputHint = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeInputHint);
            btnInputSave = View?.FindViewById<Button>(Resource.Id.btnTravelerHomeInputHint);

            // Running order step
            cardRunningOrderHint = View?.FindViewById<CardView>(Resource.Id.cardTravelerHomeRunningOrderHint);

            // Buttons and transition
            pbProgress = View?.FindViewById<ProgressBar>(Resource.Id.pbTravelerHomeProgress);

            llayButtonsStep1 = View?.FindViewById<LinearLayout>(Resource.Id.llayTravelerHomeButtonsStep1);
            llayButtonsStep2 = View?.FindViewById<LinearLayout>(Resource.Id.llayTravelerHomeButtonsStep2);
            btnCancel = View?.FindViewById<Button>(Resource.Id.btnTravelerHomeCancel);
            btnNext = View?.FindViewById<Button>(Resource.Id.btnTravelerHomeNext);
            btnBack = View?.FindViewById<Button>(Resource.Id.btnTravelerHomeBack);
            btnSubmit = View?.FindViewById<Button>(Resource.Id.btnTravelerHomeSubmit);

            svOrderSummary = View?.FindViewById<ScrollView>(Resource.Id.svTravelerHomeOrderSummary);
            ivSummaryAddressStartPicto = View?.FindViewById<ImageView>(Resource.Id.ivTravelerHomeAddressStartPicto);
            ivSummaryAddressEndPicto = View?.FindViewById<ImageView>(Resource.Id.ivTravelerHomeAddressEndPicto);
            tvSummaryAddressStart = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeAddressStart);
            tvSummaryAddressEnd = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeAddressEnd);

            llaySummaryAddressStart = View?.FindViewById<LinearLayout>(Resource.Id.llayTravelerHomeAddressStart);
            llaySummaryAddressEnd = View?.FindViewById<LinearLayout>(Resource.Id.llayTravelerHomeAddressEnd);
            tvTravelerHomePassengersLabel = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomePassengersLabel);
            tvSummaryPassengers = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomePassengers);
            tvTravelerHomeLuggageLabel = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeLuggageLabel);
            tvSummaryLuggage = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeLuggage);
            tvSummaryDate = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeDateValue);
            etPromoCodeCode = View?.FindViewById<EditText>(Resource.Id.etTravelerHomePromoCode);
            tvPromoCodeValue = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomePromoCodeValue);
            ivPromoCodeDelete = View?.FindViewById<ImageView>(Resource.Id.ivTravelerHomePromoCodeDelete);
            btnPromoCodeSave = View?.FindViewById<Button>(Resource.Id.btnTravelerHomePromoCodeSave);
            llaySummaryPassengers = View?.FindViewById<LinearLayout>(Resource.Id.llayTravelerHomePassengers);
            llaySummaryLuggage = View?.FindViewById<LinearLayout>(Resource.Id.llayTravelerHomeLuggage);
            cardSummaryDate = View?.FindViewById<CardView>(Resource.Id.cardTravelerHomeDate);
            tvSummaryEstimatedPriceLabel = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedPriceLabel);
            tvSummaryEstimatedPriceLabelForfait = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedPriceLabelForfait);
            tvSummaryEstimatedDuration = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedDuration);
            tvSummaryEstimatedDistance = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedDistance);
            tvSummaryEstimatedPrice = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedPrice);
            tvSummaryEstimatedPriceBeforeDiscount = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedPriceBeforeDiscount);
            tvSummaryEstimatedTollPrice = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedTollPrice);
            tvSummaryEstimatedPriceForfaitBasePrice = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedPriceForfaitBasePrice);
            tvSummaryEstimatedPriceForfaitExtraPrice = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeEstimatedPriceForfaitExtraPrice);
            flaySummaryVehicles = View?.FindViewById<FrameLayout>(Resource.Id.flayTravelerHomeVehicles);
            tvSummaryVehicle = View?.FindViewById<TextView>(Resource.Id.tvTravelerHomeVehicle);
            ivSummaryVehiclePrevious = View?.FindViewById<ImageView>(Resource.Id.ivTravelerHomeVehiclePrevious);
            ivSummaryVehicleNext = View?.FindViewById<ImageView>(Resource.Id.ivTravelerHomeVehicleNext);
        }
        #endregion

        #region UI
        /// <summary>
        /// Wires the inputs to the shared map and this fragment and subscribes every click, focus
        /// and text handler; each field is skipped if LoadViews left it null.
        /// </summary>
        protected override void InitUI()
        {
            base.InitUI();

            if (aivStartInput != null)
            {
                aivStartInput.Fragment = this;
                aivStartInput.Map = fragMap;
                aivStartInput.EndPointType = TripEndPointTypeEnum.Start;
                aivStartInput.PlacemarkAvailabilityChanged += OnStartInputPlacemarkAvailabilityChanged;
                aivStartInput.Click += OnStartInputClick;
            }
            if (aivEndInput != null)
            {
                aivEndInput.Fragment = this;
                aivEndInput.Map = fragMap;
                aivEndInput.EndPointType = TripEndPointTypeEnum.End;
                aivEndInput.PlacemarkAvailabilityChanged += OnEndInputPlacemarkAvailabilityChanged;
                aivEndInput.Click += OnEndInputClick;
            }
            if (ivCursor != null) ivCursor.Click += OnInputResetClick;
            if (btnInputSave != null) btnInputSave.Click += OnInputSaveClick;
            if (cardRunningOrderHint != null) cardRunningOrderHint.Click += OnRunningOrderHintClick;
            if (btnCancel != null) btnCancel.Click += OnCancelClick;
            if (btnNext != null) btnNext.Click += OnNextClick;
            if (btnBack != null) btnBack.Click += OnBackClick;
            if (btnSubmit != null) btnSubmit.Click += OnSubmitClick;
            if (llaySummaryAddressStart != null) llaySummaryAddressStart.Click += OnSummaryAddressStartClick;
            if (llaySummaryAddressEnd != null) llaySummaryAddressEnd.Click += OnSummaryAddressEndClick;
            if (llaySummaryPassengers != null) llaySummaryPassengers.Click += OnSummaryPassengersClick;
            if (llaySummaryLuggage != null) llaySummaryLuggage.Click += OnSummaryLuggageClick;
            if (cardSummaryDate != null) cardSummaryDate.Click += OnSummaryDateClick;
            if (etPromoCodeCode != null)
            {
                etPromoCodeCode.FocusChange += OnPromoCodeFocusChange;
                etPromoCodeCode.TextChanged += OnPromoCodeTextChanged;
            }
            if (btnPromoCodeSave != null) btnPromoCodeSave.Click += OnPromoCodeSaveClick;
            if (ivPromoCodeDelete != null) ivPromoCodeDelete.Click += OnPromoCodeDeleteClick;
            if (ivSummaryVehiclePrevious != null) ivSummaryVehiclePrevious.Click += OnVehiclePreviousClick;
            if (ivSummaryVehicleNext != null) ivSummaryVehicleNext.Click += OnVehicleNextClick;
        }
        #endregion

        #region Events
        /// <summary>
        /// The save button follows the start input's availability, and map interactivity is turned
        /// on, which in PointsInput shows the hint and cursor.
        /// </summary>
        private void OnStartInputPlacemarkAvailabilityChanged(bool available)
        {
            if (btnInputSave != null) btnInputSave.Enabled = available;
            SetMapInteractivityEnabled();
        }

        private void OnStartInputClick(object sender, EventArgs e)
        {
            OnStartInputTap();
        }

        /// <summary>
        /// Same as the start handler but for the end input: the save button follows availability
        /// and map interactivity is turned on.
        /// </summary>
        private void OnEndInputPlacemarkAvailabilityChanged(bool available)
        {
            if (btnInputSave != null) btnInputSave.Enabled = available;
            SetMapInteractivityEnabled();
        }

        private void OnEndInputClick(object sender, EventArgs e)
        {
            OnEndInputTap();
        }

        /// <summary>
        /// Clears the active input and has it re-read its position from the map; does nothing when
        /// no input is active.
        /// </summary>
        private void OnInputResetClick(object sender, EventArgs e)
        {
            if (ActiveEndPointInput == null) return;
            ActiveEndPointInput.Clear();
            ActiveEndPointInput.UpdatePositionFromMap();
        }

        /// <summary>
        /// Saves whichever end point is active; see SavePoint.
        /// </summary>
        private void OnInputSaveClick(object sender, EventArgs e)
        {
            SavePoint();
        }

        /// <summary>
        /// Only raises the event when a handler is attached.
        /// </summary>
        private void OnRunningOrderHintClick(object sender, EventArgs e)
        {
            if (ShowMyOrders == null) return;
            ShowMyOrders();
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            Cancel();
        }

        private void OnNextClick(object sender, EventArgs e)
        {
            GotoOrderSummary();
        }

        private void OnBackClick(object sender, EventArgs e)
        {
            BackToRouting();
        }

        private void OnSubmitClick(object sender, EventArgs e)
        {
            Submit();
        }

        /// <summary>
        /// Tapping an address in the summary goes back to editing that point, leaving the summary.
        /// </summary>
        private void OnSummaryAddressStartClick(object sender, EventArgs e)
        {
            OnStartInputTap();
        }

        private void OnSummaryAddressEndClick(object sender, EventArgs e)
        {
            OnEndInputTap();
        }

        private void OnSummaryPassengersClick(object sender, EventArgs e)
        {
            PickPassengers();
        }

        private void OnSummaryLuggageClick(object sender, EventArgs e)
        {
            PickLuggage();
        }

        private void OnSummaryDateClick(object sender, EventArgs e)
        {
            PickDate();
        }

        /// <summary>
        /// Only reacts in the summary step: focusing the promo field starts editing, and losing
        /// focus saves the code just as the save button does.
        /// </summary>
        void OnPromoCodeFocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (CurrentTripInputFlowState == TripInputFlowEnum.Summary)
            {
                if (etPromoCodeCode.IsFocused)
                {
                    ActionPromoCodeEditingBegin();
                }
                else
                {
                    ActionPromoCodeEditingEnd();
                }
            }
        }

        /// <summary>
        /// RenderPromoCode sets the flag before writing the text, so the first change after it only
        /// clears the flag. Any other change, which is user typing, switches the promo UI into
        /// editing.
        /// </summary>
        void OnPromoCodeTextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            if (CurrentTripInputFlowState == TripInputFlowEnum.Summary)
            {
                if (PromoCodeEditingProgrammatically)
                {
                    PromoCodeEditingProgrammatically = false;
                }
                else
                {
                    ActionPromoCodeEditingBegin();
                }
            }
        }

        void OnPromoCodeSaveClick(object sender, EventArgs e)
        {
            ActionPromoCodeSave();
        }

        void OnPromoCodeDeleteClick(object sender, EventArgs e)
        {
            ActionPromoCodeDelete();
        }

        void OnVehiclePreviousClick(object sender, EventArgs e)
        {
            PreviousVehicle();
        }

        void OnVehicleNextClick(object sender, EventArgs e)
        {
            NextVehicle();
        }
        #endregion

        #region Actions
        /// <summary>
        /// Goes back to editing the start point from any state except Loading. The end input stays
        /// visible only if an end point was already saved. The saved start is restored into its
        /// input and passed to SetOnTarget, and map interactivity is turned on only when a saved
        /// start exists.
        /// </summary>
        void OnStartInputTap()
        {
            if (CurrentTripInputFlowState == TripInputFlowEnum.Loading) return;

            CurrentTripInputFlowState = TripInputFlowEnum.PointsInput;
            SetActiveEndPoint(TripEndPointTypeEnum.Start);

            SetProgressVisible(false);
            SetButtonsStep1Visible(false);
            SetOrderSummaryVisible(false);

            // Visible start input is the only field that is set up unconditionally; the end
            // field's visibility depends on whether an end point exists.
            SetEndPointInputVisible(TripEndPointTypeEnum.Start, true);
            SetEndPointInputVisible(TripEndPointTypeEnum.End, (SavedEndPoint != null));

            if (SavedStartPoint != null)
            {
                if (aivStartInput != null)
                {
                    aivStartInput.SetPlacemark(SavedStartPoint);
                    aivStartInput.Place = SavedStartPlace;
                    aivStartInput.SetOnTarget(SavedStartPoint);
                }
                SetMapInteractivityEnabled();
            }
            if (SavedEndPoint != null)
            {
                if (aivEndInput != null)
                {
                    aivEndInput.SetPlacemark(SavedEndPoint);
                    aivEndInput.Place = SavedEndPlace;
                }
            }
        }

        /// <summary>
        /// Mirror of OnStartInputTap for the end point, except both inputs are always shown and
        /// SetOnTarget and map interactivity apply to the saved end point.
        /// </summary>
        void OnEndInputTap()
        {
            if (CurrentTripInputFlowState == TripInputFlowEnum.Loading) return;

            CurrentTripInputFlowState = TripInputFlowEnum.PointsInput;
            SetActiveEndPoint(TripEndPointTypeEnum.End);

            SetProgressVisible(false);
            SetButtonsStep1Visible(false);
            SetOrderSummaryVisible(false);

            SetEndPointInputVisible(TripEndPointTypeEnum.Start, true);
            SetEndPointInputVisible(TripEndPointTypeEnum.End, true);

            if (SavedStartPoint != null)
            {
                if (aivStartInput != null)
                {
                    aivStartInput.SetPlacemark(SavedStartPoint);
                    aivStartInput.Place = SavedStartPlace;
                }
            }
            if (SavedEndPoint != null)
            {
                if (aivEndInput != null)
                {
                    aivEndInput.SetPlacemark(SavedEndPoint);
                    aivEndInput.Place = SavedEndPlace;
                    aivEndInput.SetOnTarget(SavedEndPoint);
                }
                SetMapInteractivityEnabled();
            }
        }

        /// <summary>
        /// Ignored while Loading; with no active end point (None) nothing is saved.
        /// </summary>
        private void SavePoint()
        {
            if (CurrentTripInputFlowState == TripInputFlowEnum.Loading) return;

            if (ActiveEndPointType == TripEndPointTypeEnum.Start)
            {
                SaveStartPoint();
            }
            else if (ActiveEndPointType == TripEndPointTypeEnum.End)
            {
                SaveEndPoint();
            }
        }

        /// <summary>
        /// Clears the map and forces the input setup, which also wipes saved points and route data
        /// through InitInputFlow. It then clears both inputs and leaves their active mode.
        /// </summary>
        void Cancel()
        {
            if (CurrentTripInputFlowState == TripInputFlowEnum.Loading) return;

            fragMap?.WhenReady(delegate
            {
                if (fragMap == null) return;
                fragMap.Clear();
            });

            SetupInterfaceOnInput(true);

            ResetEndPointInputs();
        }

        /// <summary>
        /// Returns from the summary to the route view without refetching the route, since
        /// TripGeometry and the drawn route are still there.
        /// </summary>
        void BackToRouting()
        {
            if (CurrentTripInputFlowState == TripInputFlowEnum.Loading) return;

            CurrentTripInputFlowState = TripInputFlowEnum.Routing;

            SetOrderSummaryVisible(false);
            SetInputHintVisible(false);
            SetProgressVisible(false);
            SetButtonsStep1Visible();

            SetEndPointInputVisible(TripEndPointTypeEnum.Start);
            SetEndPointInputVisible(TripEndPointTypeEnum.End);
        }

        /// <summary>
        /// One entry per allowed passenger count, starting at 1. For example, PassengersMax 3 gives
        /// entries for 1, 2 and 3, with the singular string used only for 1. If TripEstimatedData
        /// is null, the lifted comparison with null is false and the list is empty.
        /// </summary>
        void PickPassengers()
        {
            List<string> items = new List<string>();
            for (int i = 0; i < TripEstimatedData?.PassengersMax; i++)
            {
                items.Add((i + 1).ToString() + " " + GetString(i + 1 > 1 ? Resource.String.passenger_plural : Resource.String.passenger_singular));
            }
            // The picked index is zero-based, hence which + 1; the update runs on the main
            // activity's UI thread before re-hydrating the summary.
            AndroidUtils.ListAlert(Activity, null, items, (which) =>
            {
                MainActivity.Instance.RunOnUiThread(() =>
                {
                    TripPassengers = which + 1;
                    HydrateOrderSummary();
                });
            });
        }

        /// <summary>
        /// LuggageMax + 1 entries so zero is offered first. For example, LuggageMax 2 gives the
        /// luggage_0 string, "1" with the singular string and "2" with the plural, and the picked
        /// index equals the luggage count.
        /// </summary>
        void PickLuggage()
        {
            List<string> items = new List<string>();
            for (int i = 0; i < TripEstimatedData?.LuggageMax + 1; i++)
            {
                items.Add(i == 0 ? GetString(Resource.String.luggage_0) : i.ToString() + " " + GetString(i > 1 ? Resource.String.luggage_plural : Resource.String.luggage_singular));
            }
            AndroidUtils.ListAlert(Activity, null, items, (which) =>
            {
                MainActivity.Instance.RunOnUiThread(() =>
                {
                    TripLuggage = which;
                    HydrateOrderSummary();
                });
            });
        }

        /// <summary>
        /// Editing mode shows the save button and stops RenderPromoCode from overwriting the field.
        /// </summary>
        void ActionPromoCodeEditingBegin()
        {
            PromoCodeUIState = PromoCodeUIStateEnum.InputInProgress;
            PromoCodeEditingInProgress = true;
            RenderPromoCode();
        }

        /// <summary>
        /// Leaving the field commits the code the same way the save button does.
        /// </summary>
        void ActionPromoCodeEditingEnd()
        {
            ActionPromoCodeSave();
        }

        /// <summary>
        /// Normalises the typed text through InputController, stores it and sets the UI state. A
        /// non-blank code goes to InputDone; a blank one stays in InputInProgress and drops the
        /// active promo. It then refetches the estimate with the new code, and
        /// ProcessReceivedPromoCode decides validity when the result arrives.
        /// </summary>
        public void ActionPromoCodeSave()
        {
            string promoCodeCode = null;
            if (etPromoCodeCode != null)
            {
                promoCodeCode = InputController.PromoCodeCode(etPromoCodeCode.Text);
            }
            TripSelectedPromoCode = promoCodeCode;
            if (!string.IsNullOrWhiteSpace(promoCodeCode))
            {
                PromoCodeUIState = PromoCodeUIStateEnum.InputDone;
            }
            else
            {
                PromoCodeUIState = PromoCodeUIStateEnum.InputInProgress;
                ActivePromoCode = null;
            }
            PromoCodeEditingInProgress = false;
            RenderPromoCode();
            RefreshOrderSummary();
            AndroidUtils.HideKeyboard(Activity);
        }

        /// <summary>
        /// Drops both the typed and the confirmed code, returns to InputInProgress and refetches
        /// the estimate without a code.
        /// </summary>
        public void ActionPromoCodeDelete()
        {
            TripSelectedPromoCode = null;
            ActivePromoCode = null;
            PromoCodeUIState = PromoCodeUIStateEnum.InputInProgress;
            RenderPromoCode();
            RefreshOrderSummary();
        }

        /// <summary>
        /// The dialog starts from the current date (null for now) and calls back SelectedNow or
        /// SelectedDate on this fragment.
        /// </summary>
        void PickDate()
        {
            OrderDateSelectDialogFragment dialog = new OrderDateSelectDialogFragment();
            dialog.Delegate = this;
            dialog.SelectedDateTime = TripSelectedDate;
            dialog.Show(this.FragmentManager, string.Empty);
        }

        /// <summary>
        /// Steps back one vehicle when not already on the first page, then updates the prices for
        /// the new item.
        /// </summary>
        void PreviousVehicle()
        {
            if (vpSummaryVehicles != null && vpSummaryVehicles.CurrentItem > 0)
            {
                vpSummaryVehicles.CurrentItem -= 1;
                OnVehicleSelected();
            }
        }

        /// <summary>
        /// Steps forward only while the current page is below the last; with 3 vehicles, positions
        /// 0 and 1 can advance but 2 cannot.
        /// </summary>
        void NextVehicle()
        {
            if (vpSummaryVehicles != null && this.VehicleAdapter != null && vpSummaryVehicles.CurrentItem < this.VehicleAdapter.Count - 1)
            {
                vpSummaryVehicles.CurrentItem += 1;
                OnVehicleSelected();
            }
        }

        /// <summary>
        /// Refuses to place a second order while one is running. Otherwise it checks payment:
        /// stored payment information goes straight to confirmation. A company that requires a
        /// credit card opens the payment dialog first. In every other case the user gets an alert
        /// with two choices, one leading to confirmation and the other to the payment dialog.
        /// </summary>
        void Submit()
        {
            TripOrder userRunningOrder = TripOrders.GetCurrentUserRunningOrder();
            if (userRunningOrder != null)
            {
                AndroidUtils.Alert(Activity, null, Resource.String.cant_place_two_orders, null);
                return;
            }

            // Shows the final confirmation; only its OK action submits the order.
            Action next = () =>
            {
                AndroidUtils.OkCancelAlert(Activity, Resource.String.place_order_confirm_alert_title, Resource.String.place_order_confirm_alert_text, Resource.String.place_order_confirm_alert_ok, Resource.String.place_order_confirm_alert_nok, () =>
                {
                    SubmitOrder();
                });
            };
            // After the payment dialog completes, the order proceeds only if the user now has
            // payment information; otherwise nothing more happens.
            Action change = () =>
            {
                TravelerPaymentChangeFragment dialog = new TravelerPaymentChangeFragment();
                dialog.PaymentChangeComplete += () =>
                {
                    VtcUser currentUser = User.GetCurrentUser();
                    VtcUser.PaymentInformation currentUserPayment = currentUser?.GetPaymentInformation();
                    if (currentUserPayment != null)
                    {
                        next();
                    }
                };
                dialog.Show(FragmentManager, string.Empty);
            };

            VtcUser.PaymentInformation currentUserPaymentInfo = User.GetCurrentUser()?.GetPaymentInformation();
            if (currentUserPaymentInfo != null)
            {
                next();
            }
            else if (DataManager.TCompanyRequiresCreditCard)
            {
                change();
            }
            else
            {
                AndroidUtils.OkCancelAlert(Activity, GetString(Resource.String.travelerHome_placeOrder_paymentAlert_title), GetString(Resource.String.travelerHome_placeOrder_paymentAlert_text), GetString(Resource.String.travelerHome_placeOrder_paymentAlert_now), GetString(Resource.String.travelerHome_placeOrder_paymentAlert_later), next, change);
            }
        }
        #endregion

        #region Fragment implementation
        /// <summary>
        /// Back navigation within the input flow. In PointsInput, the start input re-opens start
        /// editing, and the end input goes back to the start when no end is saved yet, or re-opens
        /// end editing otherwise. Routing re-opens end editing and Summary goes back to Routing.
        /// Loading and None ignore the press.
        /// </summary>
        public override void BackPressed()
        {
            if (CurrentTripInputFlowState == TripInputFlowEnum.PointsInput)
            {
                if (ActiveEndPointType == TripEndPointTypeEnum.Start)
                {
                    OnStartInputTap();
                }
                else if (ActiveEndPointType == TripEndPointTypeEnum.End)
                {
                    if (SavedEndPoint == null)
                    {
                        OnStartInputTap();
                    }
                    else
                    {
                        OnEndInputTap();
                    }
                }
            }
            else if (CurrentTripInputFlowState == TripInputFlowEnum.Routing)
            {
                OnEndInputTap();
            }
            else if (CurrentTripInputFlowState == TripInputFlowEnum.Summary)
            {
                BackToRouting();
            }
        }

        /// <summary>
        /// Choosing now clears the reservation date, then the summary is redrawn and reloaded so
        /// the estimate is refetched without a date.
        /// </summary>
        public void SelectedNow(OrderDateSelectDialogFragment dialog)
        {
            TripSelectedDate = null;
            HydrateOrderSummary();
            GotoOrderSummary();
        }

        /// <summary>
        /// The chosen date is stored, then the summary is redrawn and reloaded so prices reflect
        /// the reservation time.
        /// </summary>
        public void SelectedDate(OrderDateSelectDialogFragment dialog, DateTime date)
        {
            TripSelectedDate = date;
            HydrateOrderSummary();
            GotoOrderSummary();
        }

        public DisplayController DisplayController => DisplayController.Instance;

        public InputController InputController => InputController.Instance;

        /// <summary>
        /// Forwards activity results to the active address input; when no input is active they are
        /// dropped.
        /// </summary>
        public override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (ActiveEndPointInput == null) return;
            ActiveEndPointInput.OnActivityResult(requestCode, resultCode, data);
        }
        #endregion

        #region Update presentation
        /// <summary>
        /// Selects how UpdateMapPadding computes the top and bottom map insets.
        /// </summary>
        enum MapPaddingMode
        {
            Input,
            RunningOrder,
            Default,
        }

        enum PromoCodeUIStateEnum
        {
            Initial,
            InputInProgress,
            InputDone,
        }

        /// <summary>
        /// Input flow states; Loading blocks most taps until an async route, estimate or order
        /// request finishes.
        /// </summary>
        enum TripInputFlowEnum
        {
            PointsInput,
            Routing,
            Summary,
            Loading,
            None,
        }

        /// <summary>
        /// Point input takes precedence over the running-order mode when both flags are set; with
        /// neither set, default padding is used.
        /// </summary>
        protected override void UpdateMapPadding()
        {
            if (InterfaceIsSetupOnInput)
            {
                UpdateMapPadding(MapPaddingMode.Input);
            }
            else if (InterfaceIsSetupOnOrder)
            {
                UpdateMapPadding(MapPaddingMode.RunningOrder);
            }
            else
            {
                UpdateMapPadding(MapPaddingMode.Default);
            }
        }

        /// <summary>
        /// Measures overlays to keep the map's visible area clear of them. The top inset is the
        /// bottom edge of the end input in Input mode and 0 otherwise, plus 50 in every mode. The
        /// bottom inset is 0 in Default mode; otherwise it is the largest distance from the root's
        /// bottom to the top of the hint card, step 1 buttons or progress bar.
        /// </summary>
        void UpdateMapPadding(MapPaddingMode mode)
        {
            ViewGroup rootView = (ViewGroup)this.View;

            int[] outerLocation = new int[2];

            int mapPaddingTop = 0;
            int mapPaddingBottom = 0;

            if (mode == MapPaddingMode.RunningOrder || mode == MapPaddingMode.Default)
            {
                mapPaddingTop = 0;
            }
            else
            {
                AddressInputView endInputView = aivEndInput;
                if (endInputView != null && rootView != null)
                {
                    // Example: an end input at y 200 that is 120 tall gives a top inset of 320,
                    // which becomes 370 after the extra 50.
                    AndroidUtils.GetViewLocationInAncestor(endInputView, rootView, outerLocation);
                    mapPaddingTop = outerLocation[1] + (endInputView != null ? endInputView.Height : 0);
                }
            }
            mapPaddingTop += 50;

            if (mode == MapPaddingMode.Default)
            {
                mapPaddingBottom = 0;
            }
            else
            {
                List<View> bottomViews = new List<View>();
                bottomViews.Add(cardInputHint);
                bottomViews.Add(llayButtonsStep1);
                bottomViews.Add(pbProgress);

                // Only null views are skipped, so invisible views still count because they keep
                // their layout position. Example: root height 1800 with tops at 1500, 1600 and
                // 1650 gives candidates 300, 200 and 150, and the bottom inset is 300.
                foreach (View view in bottomViews)
                {
                    if (view == null) continue;
                    AndroidUtils.GetViewLocationInAncestor(view, rootView, outerLocation);
                    int viewBottomPaddingCandidate = (rootView != null ? rootView.Height : 0) - outerLocation[1];
                    if (viewBottomPaddingCandidate > mapPaddingBottom) mapPaddingBottom = viewBottomPaddingCandidate;
                }
            }

            ApplyMapPadding(mapPaddingTop, mapPaddingBottom);
        }

        /// <summary>
        /// Padding is applied once the map is ready. In input mode the cursor is moved to the
        /// middle of the unpadded area, raised by 90% of its height. Example: top 370, bottom 300,
        /// parent 1800 gives 370 + 565 - 90 = 845 for a 100-pixel cursor (the halving uses integer
        /// division).
        /// </summary>
        void ApplyMapPadding(int mapPaddingTop, int mapPaddingBottom)
        {
            fragMap?.WhenReady(() =>
            {
                if (fragMap == null) return;
                fragMap.SetPadding(0, mapPaddingTop, 0, mapPaddingBottom);
            });

            if (InterfaceIsSetupOnInput)
            {
                // Center cursor on visible map area
                if (ivCursor != null)
                {
                    View ivParent = ivCursor.Parent as View;
                    if (ivParent != null)
                    {
                        ivCursor.SetY(mapPaddingTop + ((ivParent.Height - mapPaddingTop - mapPaddingBottom) / 2) - ivCursor.Height * 0.9F);
                    }
                }
            }
        }

        /// <summary>
        /// Waits ms milliseconds (100 by default) on a task continuation, then switches to the UI
        /// thread, because view measurement and map calls must run there.
        /// </summary>
        void UpdateMapPaddingWithDelay(MapPaddingMode mode, int ms = 100)
        {
            Task.Delay(ms).ContinueWith(task =>
            {
                base.Activity.RunOnUiThread(() =>
                {
                    UpdateMapPadding(mode);
                });
            });
        }

        /// <summary>
        /// Chooses the mode from the current user's running order: none means tear down the order
        /// view and set up input, otherwise the reverse. Without force, an interface already set up
        /// is kept as is, so an ongoing input isn't wiped.
        /// </summary>
        protected override void ConfigureAfterOrderChanged(bool force = false)
        {
            TripOrder userRunningOrder = TripOrders.GetCurrentUserRunningOrder();
            if (userRunningOrder == null)
            {
                ClearInterfaceOnOrder(force);
                SetupInterfaceOnInput(force);
            }
            else
            {
                ClearInterfaceOnInput(force);
                SetupInterfaceOnOrder(force);
            }
        }

        /// <summary>
        /// Hides every input-step view and clears the active end point; skipped when input isn't
        /// set up unless forced.
        /// </summary>
        void ClearInterfaceOnInput(bool force = false)
        {
            if (InterfaceIsSetupOnInput || force)
            {
                SetActiveEndPoint(TripEndPointTypeEnum.None);
                SetEndPointInputVisible(TripEndPointTypeEnum.Start, false);
                SetEndPointInputVisible(TripEndPointTypeEnum.End, false);
                SetInputCursorVisible(false);
                SetInputHintVisible(false);
                SetProgressVisible(false);
                SetButtonsStep1Visible(false);
                SetOrderSummaryVisible(false);
                InterfaceIsSetupOnInput = false;
            }
        }

        /// <summary>
        /// Starts a fresh trip input: start active and visible, all overlays hidden, and saved trip
        /// data reset by InitInputFlow. Map interactivity stays off until an input reports
        /// placemark availability. The padding update is delayed so it measures the views after
        /// they change.
        /// </summary>
        void SetupInterfaceOnInput(bool force = false)
        {
            if (InterfaceIsSetupOnInput == false || force)
            {
                SetActiveEndPoint(TripEndPointTypeEnum.Start);
                SetEndPointInputVisible(TripEndPointTypeEnum.Start, true);
                SetEndPointInputVisible(TripEndPointTypeEnum.End, false);

                SetInputCursorVisible(false);
                SetInputHintVisible(false);
                SetProgressVisible(false);
                SetButtonsStep1Visible(false);
                SetOrderSummaryVisible(false);

                InitInputFlow();

                SetMapInteractivityEnabled(false);

                UpdateMapPaddingWithDelay(MapPaddingMode.Input);

                InterfaceIsSetupOnInput = true;
            }
        }

        /// <summary>
        /// Updates the inputs, cursor image and hint text first and records the type last, so all
        /// three follow the same choice.
        /// </summary>
        void SetActiveEndPoint(TripEndPointTypeEnum activeEndPointType)
        {
            SetActiveEndPointInput(activeEndPointType);
            SetCursorEndPointType(activeEndPointType);
            SetInputHintEndPoint(activeEndPointType);

            ActiveEndPointType = activeEndPointType;
        }

        /// <summary>
        /// None shows a transparent image so the cursor draws nothing without changing its
        /// visibility.
        /// </summary>
        void SetCursorEndPointType(TripEndPointTypeEnum type)
        {
            if (ivCursor != null)
            {
                if (type == TripEndPointTypeEnum.Start)
                {
                    ivCursor.SetImageResource(Resource.Drawable.traveler_input_cursor_start);
                }
                else if (type == TripEndPointTypeEnum.End)
                {
                    ivCursor.SetImageResource(Resource.Drawable.traveler_input_cursor_end);
                }
                else
                {
                    ivCursor.SetImageResource(Android.Resource.Color.Transparent);
                }
            }
        }

        /// <summary>
        /// Only the matching input is marked active; None deactivates both and clears
        /// ActiveEndPointInput, so reset and activity results become no-ops.
        /// </summary>
        void SetActiveEndPointInput(TripEndPointTypeEnum activeEndPointType)
        {
            if (aivStartInput != null) aivStartInput.Active = (activeEndPointType == TripEndPointTypeEnum.Start);
            if (aivEndInput != null) aivEndInput.Active = (activeEndPointType == TripEndPointTypeEnum.End);

            if (activeEndPointType == TripEndPointTypeEnum.Start)
            {
                ActiveEndPointInput = aivStartInput;
            }
            else if (activeEndPointType == TripEndPointTypeEnum.End)
            {
                ActiveEndPointInput = aivEndInput;
            }
            else
            {
                ActiveEndPointInput = null;
            }
        }

        /// <summary>
        /// Uses Invisible rather than Gone, so the inputs keep their layout space and position
        /// measurements stay valid.
        /// </summary>
        void SetEndPointInputVisible(TripEndPointTypeEnum endPointType, bool visible = true)
        {
            if (endPointType == TripEndPointTypeEnum.Start)
            {
                if (aivStartInput != null) aivStartInput.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
            }
            if (endPointType == TripEndPointTypeEnum.End)
            {
                if (aivEndInput != null) aivEndInput.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
            }
        }

        void SetInputCursorVisible(bool visible = true)
        {
            if (ivCursor != null) ivCursor.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
        }

        /// <summary>
        /// Any type other than Start, including None, gets the end-point hint text.
        /// </summary>
        void SetInputHintEndPoint(TripEndPointTypeEnum endPointType)
        {
            if (tvInputHint != null) tvInputHint.Text = (endPointType == TripEndPointTypeEnum.Start) ? GetString(Resource.String.travelerHome_inputHint_start) : GetString(Resource.String.travelerHome_inputHint_end);
        }

        void SetInputHintVisible(bool visible = true)
        {
            if (cardInputHint != null) cardInputHint.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
        }

        /// <summary>
        /// The value is always stored, but hint, cursor, active mode and input activity change only
        /// in PointsInput; in other states the call has no visible effect.
        /// </summary>
        void SetMapInteractivityEnabled(bool enabled = true)
        {
            MapInteractivityEnabled = enabled;
            if (CurrentTripInputFlowState == TripInputFlowEnum.PointsInput)
            {
                SetInputHintVisible(MapInteractivityEnabled);
                SetInputCursorVisible(MapInteractivityEnabled);
                ActiveEndPointInput?.SetActiveModeEnabled(MapInteractivityEnabled);

                if (ActiveEndPointInput != null) ActiveEndPointInput.Active = MapInteractivityEnabled;
            }
        }

        void SetProgressVisible(bool visible = true)
        {
            if (pbProgress != null) pbProgress.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
        }

        void SetButtonsStep1Visible(bool visible = true)
        {
            if (llayButtonsStep1 != null) llayButtonsStep1.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
        }

        /// <summary>
        /// Clears both inputs and leaves active mode; used by Cancel and after an order is created.
        /// </summary>
        void ResetEndPointInputs()
        {
            if (aivStartInput != null)
            {
                aivStartInput.Clear();
                aivStartInput.DisableActiveMode();
            }

            if (aivEndInput != null)
            {
                aivEndInput.Clear();
                aivEndInput.DisableActiveMode();
            }
        }

        /// <summary>
        /// Clears the map drawing and hides the running-order card; skipped when the order view
        /// isn't set up unless forced.
        /// </summary>
        protected void ClearInterfaceOnOrder(bool force = false)
        {
            if (InterfaceIsSetupOnOrder || force)
            {
                fragMap?.WhenReady(delegate
                {
                    if (fragMap == null) return;
                    fragMap.Clear();
                });

                SetRunningOrderVisible(false);
                InterfaceIsSetupOnOrder = false;
            }
        }

        /// <summary>
        /// With no running order, it only resets DriverIsVisible. Otherwise the trip is drawn and
        /// framed once, or again when forced. On every call the driver is shown or hidden depending
        /// on whether they are coming or waiting, and the camera is refit when the driver goes from
        /// hidden to shown.
        /// </summary>
        protected void SetupInterfaceOnOrder(bool force = false)
        {
            TripOrder order = TripOrders.GetCurrentUserRunningOrder();
            if (order == null)
            {
                DriverIsVisible = false;
                return;
            }

            if (InterfaceIsSetupOnOrder == false || force)
            {
                fragMap?.WhenReady(delegate
                {
                    if (fragMap == null) return;
                    fragMap.ShowTrip(order);
                    fragMap.MakeEverythingVisible();
                });

                SetRunningOrderVisible();
                UpdateMapPaddingWithDelay(MapPaddingMode.RunningOrder);

                InterfaceIsSetupOnOrder = true;
            }

            // Driver tracking runs on each call, outside the setup guard, so order updates can
            // show or hide the driver.
            if (fragMap != null)
            {
                bool driverWasVisible = DriverIsVisible;
                if (CoreUtils.TripOrders.OrderIsDriverComingOrWaiting(order))
                {
                    fragMap?.WhenReady(delegate
                    {
                        if (fragMap == null) return;
                        fragMap.ShowDriver(order.Driver);
                    });
                    DriverIsVisible = true;
                }
                else
                {
                    fragMap?.WhenReady(delegate
                    {
                        if (fragMap == null) return;
                        fragMap.HideDriver();
                    });
                    DriverIsVisible = false;
                }
                // Comparing with the previous value refits the camera only on the hidden-to-shown
                // transition, not on every update while the driver stays visible.
                if (DriverIsVisible && driverWasVisible == false) {
                    fragMap?.WhenReady(delegate
                    {
                        if (fragMap == null) return;
                        fragMap.MakeEverythingVisible();
                    });
                }
            }
        }

        void SetRunningOrderVisible(bool visible = true)
        {
            if (cardRunningOrderHint != null) cardRunningOrderHint.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
        }
        #endregion

        #region Input flow
        /// <summary>
        /// Clears saved points and all route data and resets the date for a new trip. Passengers,
        /// luggage, vehicle and promo code fields are left unchanged.
        /// </summary>
        void InitInputFlow()
        {
            SavedStartPoint = null;
            SavedStartPlace = null;
            SavedEndPoint = null;
            SavedEndPlace = null;
            TripGeometry = null;
            TripDistance = null;
            TripDuration = null;
            TripFare = null;
            InitTripSelectedDate();

            CurrentTripInputFlowState = TripInputFlowEnum.PointsInput;
        }

        /// <summary>
        /// Companies that accept real-time orders start with "now" (null); others start with the
        /// default reservation date from VtcApp.
        /// </summary>
        void InitTripSelectedDate()
        {
            if (VtcApp.GetTCompanyAcceptsRealTimeOrders())
            {
                TripSelectedDate = null;
            }
            else
            {
                TripSelectedDate = VtcApp.GetDefaultReservationDate();
            }
        }
        /// <summary>
        /// Needs an available placemark on the start input, otherwise it does nothing. The start is
        /// copied, marked on the map and both inputs are shown. If no end is saved yet, the end
        /// becomes active so the user picks it next. Otherwise no input stays active and routing
        /// starts at once.
        /// </summary>
        void SaveStartPoint()
        {
            if (aivStartInput == null) return;
            if (!aivStartInput.PlacemarkAvailable) return;
            SavedStartPoint = aivStartInput.Placemark;
            SavedStartPlace = aivStartInput.Place;

            fragMap?.WhenReady(delegate
            {
                if (fragMap == null) return;
                fragMap.ShowTripEndPoint(TripEndPoint.Start, SavedStartPoint.Latitude, SavedStartPoint.Longitude);
            });

            SetEndPointInputVisible(TripEndPointTypeEnum.End, true);
            SetEndPointInputVisible(TripEndPointTypeEnum.Start, true);
            if (SavedEndPoint == null)
            {
                SetActiveEndPoint(TripEndPointTypeEnum.End);
            }
            else
            {
                SetActiveEndPoint(TripEndPointTypeEnum.None);
            }
            SetMapInteractivityEnabled(false);

            if (SavedEndPoint != null) OnEndPointSaved();
        }

        /// <summary>
        /// Needs an available end placemark. It copies it, marks it on the map, deactivates both
        /// inputs and always starts routing, so the start point must already be saved for
        /// GetTripGeometry to succeed.
        /// </summary>
        void SaveEndPoint()
        {
            if (aivEndInput == null) return;
            if (!aivEndInput.PlacemarkAvailable) return;
            SavedEndPoint = aivEndInput.Placemark;
            SavedEndPlace = aivEndInput.Place;

            fragMap?.WhenReady(delegate
            {
                if (fragMap == null) return;
                fragMap.ShowTripEndPoint(TripEndPoint.End, SavedEndPoint.Latitude, SavedEndPoint.Longitude);
            });

            SetActiveEndPoint(TripEndPointTypeEnum.None);
            SetEndPointInputVisible(TripEndPointTypeEnum.End, true);
            SetEndPointInputVisible(TripEndPointTypeEnum.Start, true);
            SetMapInteractivityEnabled(false);

            OnEndPointSaved();
        }
    
        /// <summary>
        /// Switches to Loading, which blocks taps, and frames both points. It drops any previous
        /// estimate and fetches the route. Success moves to Routing with the route drawn; failure
        /// returns to end-point editing with a network or generic alert.
        /// </summary>
        void OnEndPointSaved()
        {
            // Show "loading" state
            CurrentTripInputFlowState = TripInputFlowEnum.Loading;
            SetButtonsStep1Visible(false);
            SetInputHintVisible(false);
            SetProgressVisible();
            fragMap?.WhenReady(delegate
            {
                if (fragMap == null) return;
                fragMap.MakeTripEndPointsVisible();
            });

            TripEstimatedData = null;

            // Get route from API
            GetTripGeometry(() =>
            {
                Activity?.RunOnUiThread(() =>
                {
                    SetProgressVisible(false);
                    OnTripRoutingReady();
                });
            },
            (error) => {
                Activity?.RunOnUiThread(() =>
                {
                    SetProgressVisible(false);
                    // The state is set to PointsInput before OnEndInputTap, because that method
                    // returns early while the state is Loading.
                    CurrentTripInputFlowState = TripInputFlowEnum.PointsInput;
                    OnEndInputTap();
                    if (error == OperationError.NoNetwork)
                    {
                        AndroidUtils.Alert(Activity, Resource.String.no_network_alert_title, Resource.String.travelerHome_error_endPointSaved_noNetwork, null);
                    }
                    else
                    {
                        AndroidUtils.Alert(Activity, null, Resource.String.travelerHome_error_endPointSaved_unspecified, null);
                    }
                });
            });
        }

        /// <summary>
        /// Shows the step 1 buttons and draws and frames the fetched route; TripGeometry must
        /// already be set by GetTripGeometry.
        /// </summary>
        void OnTripRoutingReady()
        {
            CurrentTripInputFlowState = TripInputFlowEnum.Routing;
            SetButtonsStep1Visible();
            fragMap?.WhenReady(delegate
            {
                if (fragMap == null) return;
                fragMap.ShowTripRoute(TripGeometry);
                fragMap.MakeTripVisible();
            });
        }

        /// <summary>
        /// Shows progress in Loading and refetches the estimate. Only on success is the summary
        /// shown, the promo UI rendered and both address inputs hidden; failures are handled inside
        /// RefreshOrderSummary.
        /// </summary>
        void GotoOrderSummary()
        {
            CurrentTripInputFlowState = TripInputFlowEnum.Loading;
            SetButtonsStep1Visible(false);
            SetInputHintVisible(false);
            SetProgressVisible();
            RefreshOrderSummary(() =>
            {
                CurrentTripInputFlowState = TripInputFlowEnum.Summary;
                RenderPromoCode();
                SetProgressVisible(false);
                SetOrderSummaryVisible();
                SetInputHintVisible(false);
                SetEndPointInputVisible(TripEndPointTypeEnum.Start, false);
                SetEndPointInputVisible(TripEndPointTypeEnum.End, false);
            });
        }

        /// <summary>
        /// Refetches the estimate with the current date and promo code. onDone runs only on
        /// success; errors re-show the step-one buttons and alert, and a flow left Loading by
        /// GotoOrderSummary returns to Routing.
        /// </summary>
        void RefreshOrderSummary(Action onDone = null)
        {
            // The result is stored before OnEstimatedDataReady runs, because hydration and promo
            // processing read TripEstimatedData.
            GetTripEstimatedData
            (
                (results) =>
                {
                    Activity?.RunOnUiThread(() =>
                    {
                        TripEstimatedData = results;
                        OnEstimatedDataReady();
                        if (onDone != null) onDone();
                    });
                },
                (error) =>
                {
                    Activity?.RunOnUiThread(() =>
                    {
                        if (CurrentTripInputFlowState == TripInputFlowEnum.Loading) CurrentTripInputFlowState = TripInputFlowEnum.Routing;
                        SetProgressVisible(false);
                        SetButtonsStep1Visible();
                        if (error == OperationError.NoNetwork)
                        {
                            AndroidUtils.Alert(Activity, Resource.String.no_network_alert_title, Resource.String.travelerHome_error_gotoOrder_noNetwork, null);
                        }
                        else
                        {
                            AndroidUtils.Alert(Activity, null, Resource.String.travelerHome_error_gotoOrder_unspecified, null);
                        }
                    });
                }
            );
        }

        /// <summary>
        /// Hydrates first so the vehicle pager and prices exist, then applies the promo code
        /// outcome from the same result.
        /// </summary>
        void OnEstimatedDataReady()
        {
            HydrateOrderSummary();
            ProcessReceivedPromoCode(TripEstimatedData);
        }

        /// <summary>
        /// Fails with Unspecified before any network call if either point or any of its coordinates
        /// is null. On success the route fields are written before onSuccess, so callers can read
        /// them; callers move back to the UI thread themselves.
        /// </summary>
        void GetTripGeometry(Action onSuccess, Action<OperationError> onError)
        {
            if (SavedStartPoint == null || SavedStartPoint.Latitude == null || SavedStartPoint.Longitude == null || SavedEndPoint == null || SavedEndPoint.Latitude == null || SavedEndPoint.Longitude == null)
            {
                if (onError != null) onError(OperationError.Unspecified);
                return;
            }

            VtcApp.GetRouting
            (
                SavedStartPoint.Latitude.Value,
                SavedStartPoint.Longitude.Value,
                SavedEndPoint.Latitude.Value,
                SavedEndPoint.Longitude.Value,
                (geometry, distance, duration, fare) =>
                {
                    TripGeometry = geometry;
                    TripDistance = distance;
                    TripDuration = duration;
                    TripFare = fare;
                    if (onSuccess != null) onSuccess();
                },
                (err) =>
                {
                    if (onError != null) onError(err);
                }
            );
        }

        /// <summary>
        /// Fails with Unspecified when distance or duration is missing. The request carries the
        /// date and promo code, so changing either one needs a new estimate.
        /// </summary>
        void GetTripEstimatedData(Action<TripEstimatedDataResult> onSuccess, Action<OperationError> onError)
        {
            if (TripDistance == null || TripDuration == null)
            {
                if (onError != null) onError(OperationError.Unspecified);
                return;
            }

            VtcApp.GetTripEstimatedInfos
            (
                TripDistance.Value,
                TripDuration.Value,
                TripFare,
                SavedStartPoint,
                SavedEndPoint,
                SavedStartPlace,
                SavedEndPlace,
                TripSelectedDate,
                TripSelectedPromoCode,
                (res) =>
                {
                    if (onSuccess != null) onSuccess(res);
                },
                (err) =>
                {
                    if (onError != null) onError(err);
                }
            );
        }
        #endregion

        #region Order summary
        /// <summary>
        /// The summary uses Gone so it takes no space when hidden; the step 2 buttons always follow
        /// it.
        /// </summary>
        void SetOrderSummaryVisible(bool visible = true)
        {
            if (svOrderSummary != null) svOrderSummary.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
            SetButtonsStep2Visible(visible);
        }

        void SetButtonsStep2Visible(bool visible = true)
        {
            if (llayButtonsStep2 != null) llayButtonsStep2.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
        }

        /// <summary>
        /// Refills every summary field from the saved trip state: pictos from the places, addresses
        /// from the placemarks, duration, distance, passengers, luggage and date. It then rebuilds
        /// the vehicle pager and sets the toll line. It is rerun after every picker change, so the
        /// vehicle list is filtered again.
        /// </summary>
        void HydrateOrderSummary()
        {
            if (ivSummaryAddressStartPicto != null)
            {
                int pictoId = AndroidUtils.GetDrawableResourceForPlacePicto(SavedStartPlace, AndroidUtils.PlacePictoTypeEnum.Display, TripEndPointTypeEnum.Start);
                ivSummaryAddressStartPicto.SetImageResource(pictoId);
            }

            if (ivSummaryAddressEndPicto != null)
            {
                int pictoId = AndroidUtils.GetDrawableResourceForPlacePicto(SavedEndPlace, AndroidUtils.PlacePictoTypeEnum.Display, TripEndPointTypeEnum.End);
                ivSummaryAddressEndPicto.SetImageResource(pictoId);
            }

            if (tvSummaryAddressStart != null)
            {
                tvSummaryAddressStart.Text = CoreUtils.TripOrders.GetDisplayableOrderAddress(SavedStartPoint);
            }

            if (tvSummaryAddressEnd != null)
            {
                tvSummaryAddressEnd.Text = CoreUtils.TripOrders.GetDisplayableOrderAddress(SavedEndPoint);
            }

            if (tvSummaryEstimatedDuration != null)
            {
                tvSummaryEstimatedDuration.Text = CoreUtils.FormattedDuration(TripDuration);
            }

            if (tvSummaryEstimatedDistance != null)
            {
                tvSummaryEstimatedDistance.Text = CoreUtils.FormattedDistance(TripDistance);
            }

            if (tvTravelerHomePassengersLabel != null) tvTravelerHomePassengersLabel.Text = GetString(Resource.String.passengers);
            if (tvSummaryPassengers != null) tvSummaryPassengers.Text = TripPassengers.ToString();

            if (tvTravelerHomeLuggageLabel != null) tvTravelerHomeLuggageLabel.Text = GetString(Resource.String.luggage);
            if (tvSummaryLuggage != null) tvSummaryLuggage.Text = TripLuggage.ToString();

            // A null date shows the on-demand string; otherwise the date is converted to local
            // time and formatted with the "ddd dd MMM yyyy, HH:mm" pattern.
            if (tvSummaryDate != null) tvSummaryDate.Text = (TripSelectedDate != null ? CoreUtils.Strings.UcFirst(CoreUtils.Date.FormattedDateTime((DateTimeOffset?)TripSelectedDate.Value.ToLocalTime(), "ddd dd MMM yyyy, HH:mm")) : GetString(Resource.String.on_demand));

            InitVehicles();

            if (tvSummaryEstimatedTollPrice != null)
            {
                string formatedTollPrice = CoreUtils.FormattedPrice(TripFare, true);
                // A blank formatted fare means there is nothing to show, so the "no toll" string
                // is used instead.
                if (!string.IsNullOrWhiteSpace(formatedTollPrice))
                {
                    tvSummaryEstimatedTollPrice.Text = GetString(Resource.String.travelerHome_tripPropositions_tollPrice, formatedTollPrice);
                }
                else
                {
                    tvSummaryEstimatedTollPrice.Text = GetString(Resource.String.travelerHome_tripPropositions_tollPrice_none);
                }
            }
        }

        /// <summary>
        /// Adapter for the current pager; replaced on each InitVehicles and read by NextVehicle and
        /// OnVehicleSelected.
        /// </summary>
        private VehicleAdapter VehicleAdapter;

        /// <summary>
        /// Needs an estimate, the vehicle container and a VtcActivity host, otherwise it does
        /// nothing. Items without a category, or too small for the chosen luggage or passengers,
        /// are dropped. For example, 3 passengers and 2 bags exclude a category with 4 seats but a
        /// 1-bag limit.
        /// </summary>
        void InitVehicles()
        {
            if (TripEstimatedData == null) return;
            if (flaySummaryVehicles == null) return;

            VtcActivity hostActivity = base.Activity as VtcActivity;
            if (hostActivity == null) return;

            List<TripEstimatedDataResult.ResultItem> itemsToShow = new List<TripEstimatedDataResult.ResultItem>();
            // Hide vehicles whose capacity is not enough for selected passengers and luggages
            foreach (TripEstimatedDataResult.ResultItem item in TripEstimatedData.ResultItems)
            {
                if (item == null) continue;
                if (item.VehicleCategory == null) continue;
                if (item.VehicleCategory.MaximumLuggage < TripLuggage) continue;
                if (item.VehicleCategory.MaximumPassengers < TripPassengers) continue;
                itemsToShow.Add(item);
            }

            // The container is emptied and the pager layout inflated anew each time, so a new
            // pager and adapter replace the old ones.
            flaySummaryVehicles.RemoveAllViews();
            AndroidUtils.InflateView(base.Activity, Resource.Layout.ViewTripEstimatedDataResultItems, flaySummaryVehicles, true);
            vpSummaryVehicles = flaySummaryVehicles.FindViewById<ViewPager>(Resource.Id.vpTripEstimatedData);
            if (vpSummaryVehicles == null) return;

            this.VehicleAdapter = new VehicleAdapter(hostActivity.SupportFragmentManager, itemsToShow);
            vpSummaryVehicles.Adapter = this.VehicleAdapter;
            // Each rebuilt pager gets its own page-selected handler, so swipes update TripVehicle
            // and the prices.
            vpSummaryVehicles.PageSelected += (sender, e) =>
            {
                OnVehicleSelected();
            };
            // The previously chosen vehicle's position is restored, falling back to 0, and prices
            // are updated explicitly for that starting page.
            vpSummaryVehicles.CurrentItem = this.VehicleAdapter?.GetPositionOfItem(TripVehicle) ?? 0;
            OnVehicleSelected();
        }

        /// <summary>
        /// Reads the vehicle at the current page, records whether the promo code applies to it and
        /// fills name and prices. The struck-through price is shown only when the promo applied and
        /// a base price exists. The plain or flat-rate price label is chosen by whether the vehicle
        /// has a flat-rate price.
        /// </summary>
        void OnVehicleSelected()
        {
            if (vpSummaryVehicles == null) return;
            if (this.VehicleAdapter == null) return;
            TripVehicle = this.VehicleAdapter.GetItemAtPosition(vpSummaryVehicles.CurrentItem);
            TripSelectedPromoCodeApplied = TripVehicle?.PriceDetails?.PricePromoCode?.Applied ?? false;

            if (tvSummaryVehicle != null) tvSummaryVehicle.Text = TripVehicle?.VehicleCategory?.Name;
            if (tvSummaryEstimatedPriceBeforeDiscount != null)
            {
                string beforeDiscountText = string.Empty;
                if (TripSelectedPromoCodeApplied)
                {
                    double? priceBeforeDiscount = TripVehicle?.PriceDetails?.PricePromoCode?.PriceBase;
                    if (priceBeforeDiscount != null)
                    {
                        beforeDiscountText = CoreUtils.FormattedPrice(priceBeforeDiscount, true);
                    }
                }
                AndroidUtils.StrikeThroughTextView(tvSummaryEstimatedPriceBeforeDiscount);
                tvSummaryEstimatedPriceBeforeDiscount.Text = beforeDiscountText;
            }
            if (tvSummaryEstimatedPrice != null) tvSummaryEstimatedPrice.Text = CoreUtils.FormattedPrice(TripVehicle?.PriceDetails?.PriceTotal, true);

            TripEstimatedDataResult.PriceForfaitClass priceForfait = TripVehicle?.PriceDetails?.PriceForfait;
            double? priceExtra = priceForfait?.PriceExtra;

            if (tvSummaryEstimatedPriceLabel != null) tvSummaryEstimatedPriceLabel.Visibility = priceForfait == null ? ViewStates.Visible : ViewStates.Gone;
            if (tvSummaryEstimatedPriceLabelForfait != null) tvSummaryEstimatedPriceLabelForfait.Visibility = priceForfait != null ? ViewStates.Visible : ViewStates.Gone;
            if (tvSummaryEstimatedPriceForfaitBasePrice != null)
            {
                // Base and extra lines appear only when the extra is non-zero; a null or zero
                // extra hides both.
                tvSummaryEstimatedPriceForfaitBasePrice.Visibility = (priceExtra ?? 0) != 0 ? ViewStates.Visible : ViewStates.Gone;
                tvSummaryEstimatedPriceForfaitBasePrice.Text = GetString(Resource.String.travelerHome_tripPropositions_forfait_price_base, CoreUtils.FormattedPrice(priceForfait?.PriceBase, true));
            }
            if (tvSummaryEstimatedPriceForfaitExtraPrice != null)
            {
                tvSummaryEstimatedPriceForfaitExtraPrice.Visibility = (priceExtra ?? 0) != 0 ? ViewStates.Visible : ViewStates.Gone;
                tvSummaryEstimatedPriceForfaitExtraPrice.Text = GetString(Resource.String.travelerHome_tripPropositions_forfait_price_extra, CoreUtils.FormattedPrice(priceForfait?.PriceExtra, true));
            }
        }

        /// <summary>
        /// Writes the selected code into the field unless the user is editing, flagging the write
        /// so OnPromoCodeTextChanged ignores it. It shows the value text only for a confirmed code
        /// and toggles the save and delete buttons from PromoCodeUIState.
        /// </summary>
        void RenderPromoCode()
        {
            if (etPromoCodeCode != null)
            {
                if (PromoCodeEditingInProgress == false)
                {
                    PromoCodeEditingProgrammatically = true;
                    etPromoCodeCode.Text = DisplayController.PromoCodeCode(TripSelectedPromoCode);
                }
            }

            if (tvPromoCodeValue != null)
            {
                bool visible = (ActivePromoCode != null);
                tvPromoCodeValue.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
                if (visible)
                {
                    tvPromoCodeValue.Text = DisplayController.PromoCodeValue(ActivePromoCode);
                }
                else
                {
                    tvPromoCodeValue.Text = null;
                }
            }

            if (btnPromoCodeSave != null)
            {
                bool visible = (PromoCodeUIState == PromoCodeUIStateEnum.InputInProgress);
                btnPromoCodeSave.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
            }

            if (ivPromoCodeDelete != null)
            {
                bool visible = (PromoCodeUIState == PromoCodeUIStateEnum.InputDone);
                ivPromoCodeDelete.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
            }
        }

        /// <summary>
        /// With no promo code in the result, any confirmed code is dropped. A valid code becomes
        /// active and its code replaces the selected one. An invalid code is dropped and an alert
        /// refocuses the input when closed. A null validity flag leaves the active code as it was.
        /// </summary>
        void ProcessReceivedPromoCode(TripEstimatedDataResult results)
        {
            bool hasPromoCode = !(results?.PromoCode == null);
            if (hasPromoCode == false)
            {
                ActivePromoCode = null;
            }

            if (hasPromoCode)
            {
                bool? isValid = results?.PromoCodeValid;

                if (isValid.HasValue)
                {
                    if (isValid.GetValueOrDefault() == true && isValid.HasValue == true)
                    {
                        ActivePromoCode = results?.PromoCode;
                        TripSelectedPromoCode = ActivePromoCode?.Code;
                    }
                }

                if (isValid.HasValue)
                {
                    if (isValid.GetValueOrDefault() == false && isValid.HasValue == true)
                    {
                        ActivePromoCode = null;
                        AndroidUtils.Alert(Activity, Resource.String.travelerHome_promoCodeError_title, Resource.String.travelerHome_promoCodeError_text, () =>
                        {
                            AndroidUtils.FocusInput(base.Activity, etPromoCodeCode);
                        });
                    }
                }
            }

            RenderPromoCode();
        }

        /// <summary>
        /// Needs both points, a vehicle, a duration and a distance, otherwise it shows a generic
        /// error. It builds the order from the saved trip state and sends it with the promo code
        /// only when that code applies to the selected vehicle.
        /// </summary>
        void SubmitOrder()
        {
            if (SavedStartPoint == null || SavedEndPoint == null || TripVehicle == null || TripDuration == null || TripDistance == null)
            {
                AndroidUtils.Alert(Activity, null, Resource.String.travelerHome_error_orderSubmission_unspecified, null);
                return;
            }

            // Address parts and coordinates are copied field by field from the saved placemarks;
            // StartDateReserved stays null for an on-demand ride.
            TripOrder order = new TripOrder()
            {
                StartAddressLabel = SavedStartPoint.Label,
                StartAddressNumber = SavedStartPoint.Number,
                StartAddressRoad = SavedStartPoint.Road,
                StartAddressPostCode = SavedStartPoint.PostCode,
                StartAddressCity = SavedStartPoint.City,
                StartAddressCountry = SavedStartPoint.Country,
                StartLatitude = SavedStartPoint.Latitude,
                StartLongitude = SavedStartPoint.Longitude,
                StartPlace = SavedStartPlace,

                EndAddressLabel = SavedEndPoint.Label,
                EndAddressNumber = SavedEndPoint.Number,
                EndAddressRoad = SavedEndPoint.Road,
                EndAddressPostCode = SavedEndPoint.PostCode,
                EndAddressCity = SavedEndPoint.City,
                EndAddressCountry = SavedEndPoint.Country,
                EndLatitude = SavedEndPoint.Latitude,
                EndLongitude = SavedEndPoint.Longitude,
                EndPlace = SavedEndPlace,

                Geometry = TripGeometry,
                DistanceEstimated = TripDistance,
                DurationEstimated = TripDuration,
                PriceTotalEstimated = TripVehicle.PriceDetails?.PriceTotal,
                PriceTollEstimated = TripFare,
                RequestedVehicleCategory = TripVehicle.VehicleCategory,
                Passengers = TripPassengers,
                Luggage = TripLuggage,
                StartDateReserved = (TripSelectedDate != null ? (DateTimeOffset?)TripSelectedDate.Value : null)
            };

            // Loading blocks taps on the input flow while the creation request is in progress.
            CurrentTripInputFlowState = TripInputFlowEnum.Loading;
            ProgressDialog progressDialog = AndroidUtils.ShowProgressDialog(Activity, null, Resource.String.creatingOrder);

            // A code that the estimate did not apply to the selected vehicle is not sent.
            string promoCodeCode = ((TripSelectedPromoCode != null && TripSelectedPromoCodeApplied) ? TripSelectedPromoCode : null);
            VtcApp.UserTraveler.RequestOrderCreation
            (
                order,
                promoCodeCode,
                () =>
                {
                    // On success the progress dialog closes, subscribers are told to show orders
                    // and the inputs and promo state are reset; the flow ends in None until the
                    // interface is set up again.
                    Activity?.RunOnUiThread(() =>
                    {
                        progressDialog.Hide();
                        this.ShowMyOrders?.Invoke();
                        ResetEndPointInputs();

                        CurrentTripInputFlowState = TripInputFlowEnum.None;
                        PromoCodeEditingInProgress = false;
                        TripSelectedPromoCode = null;
                        ActivePromoCode = null;
                        PromoCodeUIState = PromoCodeUIStateEnum.Initial;
                    });
                },
                (error) =>
                {
                    // On failure the flow returns to Summary so the user can retry. Network errors
                    // and minimum-reservation-delay errors get their own alerts, and any other
                    // error gets a generic one.
                    Activity?.RunOnUiThread(() =>
                    {
                        CurrentTripInputFlowState = TripInputFlowEnum.Summary;
                        progressDialog.Hide();
                        if (error == OperationError.NoNetwork)
                        {
                            AndroidUtils.Alert(Activity, Resource.String.no_network_alert_title, Resource.String.travelerHome_error_orderSubmission_noNetwork, null);
                        }
                        else if (error == OperationError.DelayMinimumReservationViolation)
                        {
                            AndroidUtils.Alert(Activity, Resource.String.travelerHome_error_orderSubmission_preBookingAllowance_title, Resource.String.travelerHome_error_orderSubmission_preBookingAllowance_text, null);
                        }
                        else
                        {
                            AndroidUtils.Alert(Activity, null, Resource.String.travelerHome_error_orderSubmission_unspecified, null);
                        }
                    });
                }
            );
        }
        #endregion
    }
}
