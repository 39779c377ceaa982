/*
 * Drives the driver's home screen: an availability toggle, the map with the running trip, an info
 * panel that switches between trip and traveler details, and two buttons that step the running
 * order back and forth through its statuses. Each time the order changes, SetupRunningOrder shows
 * or clears the trip and SetupOrderStatus reacts to the new status. That reaction sets the button
 * labels, the wait counter, the screen-on flag, distance measurement, routing prompts and the
 * validation screen. Requests to the server run asynchronously, and their callbacks go back to the
 * UI thread through Activity.RunOnUiThread. Availability, the current UI status and the booking
 * mode live in fields that these callbacks and handlers share.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;
using System.Timers;
using Android.Provider;
using Android.Net;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Util;
using Android.Support.V7.Widget;

namespace VTCMobile_Android
{
	public class DriverHomeFragment : UserHomeFragment
	{
		/// <summary>
		/// Which detail panel is in the order info container; Undefined until a panel has been
		/// chosen or has resumed.
		/// </summary>
		enum OrderInfoTypeEnum { Trip, Traveler, Undefined };
		/// <summary>
		/// Screen-side view of the order status. Every value but Undefined and Validation maps one
		/// to one onto a TripOrderStatusEnum.
		/// </summary>
		enum UIOrderStatusEnum
		{
			Undefined,
			NotStarted, // Trajet à venir affecté
			Coming,
			Waiting,
			TripStarted,
			TripFinished,
			Validation // Ecran de validation de la course en cours
			}
		/// <summary>
		/// Booking is set by the OnStartBooking handler, and OnResume then routes to the trip end
		/// point; OnStopBooking sets it back to Unknown.
		/// </summary>
		enum TripMode { Full, Booking, Unknown }
		enum RoutingSolutionEnum { Waze, Google, Other };

		private LinearLayout llayAvailabilityButtons;
		private Button btnTurnAvailable;
		private Button btnTurnUnavailable;
		private LinearLayout llayRunningOrderContainer;
		private FrameLayout flayOrderInfosContainer;
		private Button btnOrderStatusCurrent;
		private Button btnOrderStatusNext;
		private CardView cardWaitCounter;
		private TextView tvWaitCounterStartDate;
		private TextView tvWaitCounterTimeLabel;
		private TextView tvWaitCounterTime;
		private Button btnTravelerMissing;
		private ImageView btnTravelerMissingAlias;

		/// <summary>
		/// Last availability confirmed by the server; it stays Indeterminate until a
		/// RequestAvailabilityChange call succeeds.
		/// </summary>
		private UserDriver.AvailabilityEnum DriverAvailability = UserDriver.AvailabilityEnum.Indeterminate;
		/// <summary>
		/// True once the map shows the running trip and its container is visible, so the map setup
		/// runs once per running order.
		/// </summary>
		private bool RunningOrderIsSetup;
		private OrderInfoTypeEnum CurrentOrderInfoType = OrderInfoTypeEnum.Undefined;
		private DriverOrderInfoTripFragment fragOrderInfoTrip;
		private DriverOrderInfoTravelerFragment fragOrderInfoTraveler;
		/// <summary>
		/// Forward order of the statuses, used by GetNextStatus and GetPreviousStatus; it is built
		/// in Init and must exist before either runs.
		/// </summary>
		private List<UIOrderStatusEnum> OrderedUIOrderStatus;
		/// <summary>
		/// Status the screen was last configured for; SetupOrderStatus compares with it so that its
		/// side effects run only on a real change.
		/// </summary>
		private UIOrderStatusEnum CurrentUIStatus;
		/// <summary>
		/// Created on first entry into Waiting and then reused, so its measured time is still
		/// readable after leaving that status.
		/// </summary>
		private TimeCounter WaitTimeCounter;
		private Timer WaitTimeCounterTimer;
		private TripMode tripMode = TripMode.Unknown;

		public DriverHomeFragment() {}
		
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// Set before the base call so the driver layout is in place when the base runs.
			Layout = Resource.Layout.driver_home;
			return base.OnCreateView(inflater, container, savedInstanceState);
		}
		
		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			// State fields outlive the view, so they are reset here to make a recreated view set
			// itself up again from scratch.
			RunningOrderIsSetup = false;
			CurrentUIStatus = UIOrderStatusEnum.Undefined;
			CurrentOrderInfoType = OrderInfoTypeEnum.Undefined;
			SetHasOptionsMenu(true);
			base.OnActivityCreated(savedInstanceState);
		}

		public override void OnResume()
		{
			base.OnResume();
			
			// While a booking is under way, coming back to this screen offers routing to the
			// trip's end point again.
			if (tripMode.Equals(TripMode.Booking)) {
				Activity?.RunOnUiThread(() => {
					StartRoutingToTripEndPoint();
				});	
			}
		}
		
		public override void OnDestroy()
		{
			// Stop tracking location and measuring distance, and the wait ticker, which
			// SetupOrderStatus starts again when the fragment is shown anew.
			UserDriver.StopLocationTracking();
			UserDriver.StopDistanceMeasurement();
			WaitTimeCounterTimer?.Stop();
			// The booking handlers stay on while another screen is shown, since a reservation is
			// started from there; they are removed once the activity itself finishes.
			if (Activity?.IsFinishing == true) {
				VTCMobile_Core.VtcApp.OnStartBooking -= OnStartBooking;
				VTCMobile_Core.VtcApp.OnStopBooking -= OnStopBooking;
			}
			base.OnDestroy();
		}
		
		protected override void LoadViews()
		{
			fragMap = FindFragmentById<VtcMapFragment>(Resource.Id.frag_map);
			// Every lookup may yield null when the view is missing, and the rest of the class
			// checks each view before using it.
			llayAvailabilityButtons = View?.FindViewById<LinearLayout>(Resource.Id.home_availability_container);
			btnTurnAvailable = View?.FindViewById<Button>(Resource.Id.home_btn_available);
			btnTurnUnavailable = View?.FindViewById<Button>(Resource.Id.home_btn_unavailable);
			llayRunningOrderContainer = View?.FindViewById<LinearLayout>(Resource.Id.home_runningorder_container);
			flayOrderInfosContainer = View?.FindViewById<FrameLayout>(Resource.Id.home_order_infos_container);
			btnOrderStatusCurrent = View?.FindViewById<Button>(Resource.Id.home_orderstatus_current_btn);
			btnOrderStatusNext = View?.FindViewById<Button>(Resource.Id.home_orderstatus_next_btn);
			cardWaitCounter = View?.FindViewById<CardView>(Resource.Id.card_waitcounter);
			tvWaitCounterStartDate = View?.FindViewById<TextView>(Resource.Id.waitcounter_startdate_tv);
			tvWaitCounterTimeLabel = View?.FindViewById<TextView>(Resource.Id.waitcounter_time_label_tv);
			tvWaitCounterTime = View?.FindViewById<TextView>(Resource.Id.waitcounter_time_tv);
			btnTravelerMissing = View?.FindViewById<Button>(Resource.Id.home_btn_traveler_missing);
			btnTravelerMissingAlias = View?.FindViewById<ImageView>(Resource.Id.btn_waitentimer_alias);
		}
		
		protected override void InitUI()
		{
			base.InitUI();
			
			// Tapping a trip marker on the map offers navigation to that point.
			if (fragMap != null) {
				fragMap.TripStartMarkerClicked += TripStartMarkerClicked;
				fragMap.TripEndMarkerClicked += TripEndMarkerClicked;
			}
			if (btnTurnAvailable != null) {
				btnTurnAvailable.Click += (object sender, EventArgs e) => { TurnAvailable(); };
			}
			if (btnTurnUnavailable != null) {
				btnTurnUnavailable.Click += (object sender, EventArgs e) => { TurnUnavailable(); };
			}
			if (btnOrderStatusCurrent != null) {
				// The left button shows the current status and steps back; the right one shows the
				// next status and steps forward.
				btnOrderStatusCurrent.Click += (object sender, EventArgs e) => { ChangeOrderStatusPrevious(); };
			}
			if (btnOrderStatusNext != null) {
				btnOrderStatusNext.Click += (object sender, EventArgs e) => { ChangeOrderStatusNext(); };
			}
			if (btnTravelerMissing != null) {
				btnTravelerMissing.Click += (object sender, EventArgs e) => { TravelerMissing(); };
			}
			// An image button and a regular button both lead to the same traveler-missing
			// confirmation.
			if (btnTravelerMissingAlias != null) {
				btnTravelerMissingAlias.Click += (object sender, EventArgs e) => { TravelerMissing(); };
			}
		}
		
		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			inflater.Inflate(Resource.Menu.menu_fragment_driverhome, menu);
			base.OnCreateOptionsMenu(menu, inflater);
		}
		
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Resource.Id.dm_show_trip) { ShowTrip(); }
			else if (item.ItemId == Resource.Id.dm_show_location) { ShowMyPosition(); }
			// Always handed on to the base, so the base can still handle its own menu items.
			return base.OnOptionsItemSelected(item);
		}
		
		protected override void Init()
		{
			// Without Google Play Services, the order and availability panels are hidden and the
			// rest of the setup, base.Init included, is skipped.
			if (MainActivity.Instance != null && !MainActivity.Instance.IsGooglePlayServicesAvailable()) {
				if (flayOrderInfosContainer != null) flayOrderInfosContainer.Visibility = ViewStates.Gone;
				if (llayAvailabilityButtons != null) llayAvailabilityButtons.Visibility = ViewStates.Gone;
				if (llayRunningOrderContainer != null) llayRunningOrderContainer.Visibility = ViewStates.Gone;
				return;
			}
			
			if (DriverAvailability == UserDriver.AvailabilityEnum.Indeterminate) {
				// Will start location tracking on success
				ChangeAvailability(UserDriver.AvailabilityEnum.Available);
			}
			// These use DriverAvailability as it stands now; the success callback of the request
			// applies the server's state again when it arrives.
			ApplyAvailabilityState(DriverAvailability);
			OnAvailabilityChanged();
			
			// Must run before any status navigation, since GetNextStatus and GetPreviousStatus
			// index into this list.
			InitOrderStatusList();
			
			base.Init();
		}
		
		protected override void SubscribeEvents()
		{
			base.SubscribeEvents();
			// Removing before adding keeps at most one subscription per handler, even if
			// SubscribeEvents runs more than once.
			VTCMobile_Core.VtcApp.InternetConnectionLost -= OnLostNetwork;
			VTCMobile_Core.VtcApp.InternetConnectionLost += OnLostNetwork;
			VTCMobile_Core.VtcApp.OnStartBooking -= OnStartBooking;
			VTCMobile_Core.VtcApp.OnStartBooking += OnStartBooking;
			VTCMobile_Core.VtcApp.OnStopBooking -= OnStopBooking;
			VTCMobile_Core.VtcApp.OnStopBooking += OnStopBooking;
		}
		
		protected override void UnsubscribeEvents()
		{
			base.UnsubscribeEvents();
			// Only the network handler is removed here; the booking handlers are removed in
			// OnDestroy.
			VTCMobile_Core.VtcApp.InternetConnectionLost -= OnLostNetwork;
		}
		
		private void ShowMyPosition()
		{
			if (fragMap == null) { return; }
			// WhenReady defers the camera move until the map can take it.
			fragMap.WhenReady(() => {
				fragMap?.MakeMyLocationVisible(true);
			});
		}
		
		private void ShowTrip()
		{
			if (fragMap == null) { return; }
			fragMap.WhenReady(() => {
				fragMap?.MakeTripVisible(true);
			});
		}
		
		private void TripStartMarkerClicked()
		{
			StartRoutingToTripStartPoint();
		}
		
		private void TripEndMarkerClicked()
		{
			StartRoutingToTripEndPoint();
		}
		
		private void TurnAvailable()
		{
			ChangeAvailability(UserDriver.AvailabilityEnum.Available);
		}
		
		private void TurnUnavailable()
		{
			// Going unavailable needs a Yes/No confirmation, while going available is requested at
			// once.
			AndroidUtils.OkCancelAlert(Activity, Resource.String.Global_Information, Resource.String.home_turnunavailable_alert_message, Resource.String.Global_Yes, Resource.String.Global_No, () => {
				ChangeAvailability(UserDriver.AvailabilityEnum.Unavailable);
			}, null);
		}

		private void ChangeOrderStatusPrevious()
		{
			// Stepping back from NotStarted gives Undefined, which maps to an Undefined order
			// status that ChangeOrderStatus ignores, so nothing happens.
			UIOrderStatusEnum currentStatus = CurrentUIStatus;
			UIOrderStatusEnum statusBefore = GetPreviousStatus(currentStatus);
			TripOrders.TripOrderStatusEnum orderStatusPrevious = MapUIStatusToOrderStatus(statusBefore);
			Action onConfirm = () => {
				ChangeOrderStatus(orderStatusPrevious);
			};
			// Going back from Waiting, TripStarted or TripFinished asks for confirmation first;
			// from Coming the step back is requested directly.
			if (currentStatus == UIOrderStatusEnum.Waiting) {
				AndroidUtils.OkCancelAlert(Activity, Resource.String.home_waittripendtimer_back_alert_title, Resource.String.home_waittripendtimer_back_alert_message, Resource.String.home_orderstatus_back_alert_confirm, Resource.String.home_orderstatus_back_alert_cancel, onConfirm, null);
			} else if (currentStatus == UIOrderStatusEnum.TripStarted) {
				AndroidUtils.OkCancelAlert(Activity, Resource.String.home_triptimer_back_alert_title, Resource.String.home_triptimer_back_alert_message, Resource.String.home_orderstatus_back_alert_confirm, Resource.String.home_orderstatus_back_alert_cancel, onConfirm, null);
			} else if (currentStatus == UIOrderStatusEnum.TripFinished) {
				AndroidUtils.OkCancelAlert(Activity, Resource.String.home_tripfinished_back_alert_title, Resource.String.home_tripfinished_back_alert_message, Resource.String.home_orderstatus_back_alert_confirm, Resource.String.home_orderstatus_back_alert_cancel, onConfirm, null);
			} else {
				onConfirm?.Invoke();
			}
		}
		
		private void ChangeOrderStatusNext()
		{
			UIOrderStatusEnum currentStatus = CurrentUIStatus;
			// From TripFinished the next status is Validation, which maps to an Undefined order
			// status, so only the validation screen opens and ChangeOrderStatus returns without a
			// request.
			UIOrderStatusEnum statusAfter = GetNextStatus(currentStatus);
			// Special case for "TripFinished"
			if (statusAfter == UIOrderStatusEnum.Validation) {
				OpenValidationScreen();
			}
			TripOrders.TripOrderStatusEnum orderStatusNext = MapUIStatusToOrderStatus(statusAfter);
			ChangeOrderStatus(orderStatusNext);
		}

		private void TravelerMissing()
		{
			AndroidUtils.OkCancelAlert(Activity, Resource.String.driver_waittripendtimer_missing_confirm_alert_title, Resource.String.driver_waittripendtimer_missing_confirm_alert_message, Resource.String.driver_waittripendtimer_missing_confirm_alert_yes, Resource.String.driver_waittripendtimer_missing_confirm_alert_no, TravelerMissingConfirmed, null);
		}
		
		protected override void UpdateMapPadding()
		{
			// Map padding keeps the trip clear of the overlays: the top clears the availability
			// buttons, and the bottom clears the order info panel while the running order
			// container is visible.
			LinearLayout llayCircles = llayAvailabilityButtons;
			FrameLayout llayOrderInfo = (llayRunningOrderContainer != null && llayRunningOrderContainer.Visibility == ViewStates.Visible) ? flayOrderInfosContainer : null;
			
			ViewGroup mapAncestor = (ViewGroup) View;
			int[] coords = new int[2];
			int mapPaddingTop = 0;
			int mapPaddingBottom = 0;
			if (mapAncestor != null) {
				// top = height of top menu
				if (llayCircles != null && llayCircles.Visibility == ViewStates.Visible) {
					AndroidUtils.GetViewLocationInAncestor(llayCircles, mapAncestor, coords);
					// Example: buttons at y = 40 with a height of 120 give a top padding of 40 +
					// 120 + 50 = 210.
					mapPaddingTop = coords[1] + (llayCircles != null ? llayCircles.Height : 0) + 50;
				}
				// bottom = height of bottom menu
				if (llayOrderInfo != null && llayOrderInfo.Visibility == ViewStates.Visible) {
					AndroidUtils.GetViewLocationInAncestor(llayOrderInfo, mapAncestor, coords);
					// Example: a root 1800 high with the info panel at y = 1400 gives a bottom
					// padding of 400, the height the panel covers.
					mapPaddingBottom = (mapAncestor != null ? mapAncestor.Height : 0) - coords[1];
				}
			}
			
			fragMap?.WhenReady(() => {
				fragMap?.SetPadding(0, mapPaddingTop, 0, mapPaddingBottom);
			});
		}

		protected override void ConfigureAfterOrderChanged(bool force = false)
		{
			// The force flag is not used; every order change rebuilds from the current running
			// order.
			SetupRunningOrder();
		}
		
		#region availability
		
		private void ChangeAvailability(UserDriver.AvailabilityEnum newAvailability)
		{
			// Both buttons stay disabled while the request is pending. On success the state the
			// server returns is applied. On failure the last known DriverAvailability is restored,
			// or, before any is known, the unavailable state, so the driver can try again.
			ApplyAvailabilityState(UserDriver.AvailabilityEnum.Indeterminate);
			UserDriver.RequestAvailabilityChange(
				newAvailability,
				(int requestId, UserDriver.AvailabilityEnum updatedAvailability) => {
					// The server's answer is stored first, then the buttons and location tracking
					// follow it.
					Activity?.RunOnUiThread(() => {
						DriverAvailability = updatedAvailability;
						ApplyAvailabilityState(DriverAvailability);
						OnAvailabilityChanged();
					});
				},
				(int requestId, OperationError error) => {
					Activity?.RunOnUiThread(() => {
						ApplyAvailabilityState(DriverAvailability == UserDriver.AvailabilityEnum.Indeterminate ? UserDriver.AvailabilityEnum.Unavailable : DriverAvailability);
						if (error == OperationError.NoNetwork) {
							AndroidUtils.Alert(Activity, Resource.String.network_issue_title, Resource.String.network_issue_changeavailability, null);
						} else {
							AndroidUtils.Alert(Activity, null, Resource.String.repeating_issue_message, null);
						}
					});
				}
			);
		}
		
		private void ApplyAvailabilityState(UserDriver.AvailabilityEnum state)
		{
			if (btnTurnAvailable != null) {
				// Example: Available disables this button and enables the other; Unavailable does
				// the reverse; Indeterminate disables both.
				btnTurnAvailable.Enabled = state != UserDriver.AvailabilityEnum.Available && state != UserDriver.AvailabilityEnum.Indeterminate;
			}
			if (btnTurnUnavailable != null) {
				btnTurnUnavailable.Enabled = state != UserDriver.AvailabilityEnum.Unavailable && state != UserDriver.AvailabilityEnum.Indeterminate;
			}
		}
		
		private void OnAvailabilityChanged()
		{
			// Start / stop location tracking
			if (DriverAvailability == UserDriver.AvailabilityEnum.Available) {
				UserDriver.StartLocationTracking();
			} else {
				UserDriver.StopLocationTracking();
			}
		}
		
		#endregion
		
		#region UpdatesToCurrentOrderTools
		
		private void ClearRunningOrder(bool force = false)
		{
			// Does nothing unless a trip is shown, unless force is set; force clears the map and
			// hides the container whatever the flag says.
			if (RunningOrderIsSetup || force) {
				fragMap?.WhenReady(() =>
				                  {
				                  	fragMap?.Clear();
				                  });
				if (llayRunningOrderContainer != null) { llayRunningOrderContainer.Visibility = ViewStates.Gone; }
				UpdateMapPadding();
				RunningOrderIsSetup = false;
			}
		}
		
		private void SetupRunningOrder()
		{
			TripOrder order = TripOrders.GetCurrentUserRunningOrder();
			// Check that the trip is still valid
			if (order == null) {
				// Forced so the map and container are cleared even when RunningOrderIsSetup is
				// already false.
				ClearRunningOrder(force:true);
				return;
			}
			
			// UI setup
			if (!RunningOrderIsSetup) {
				// The map is drawn and framed once per running order; later calls only refresh the
				// panel, the status and the padding.
				if (llayRunningOrderContainer != null) { llayRunningOrderContainer.Visibility = ViewStates.Visible; }
				fragMap?.WhenReady(() =>
				                  {
				                  	fragMap?.ShowTrip(order);
				                  	fragMap?.MakeEverythingVisible(true);
				                  });
				RunningOrderIsSetup = true;
			}
			
			// Each order change brings the trip panel back, even when the traveler panel was
			// showing.
			SetCurrentOrderInfo(OrderInfoTypeEnum.Trip);
			SetupOrderStatus();
			
			UpdateMapPadding();
		}
		
		private DriverOrderInfoTripFragment GetOrderInfoTripFragment()
		{
			// Each panel is created and wired once, then reused, so its handlers are never
			// attached twice.
			if (fragOrderInfoTrip == null) {
				fragOrderInfoTrip = new DriverOrderInfoTripFragment();
				fragOrderInfoTrip.NavigationItemClicked += OnOrderInfoNavigationItemClicked;
				// The type is set when the panel actually resumes, so CurrentOrderInfoType follows
				// what is on screen and not just what was asked for.
				fragOrderInfoTrip.FragmentResumed += () => { CurrentOrderInfoType = OrderInfoTypeEnum.Trip; UpdateMapPadding(); };
				RegisterFragment(fragOrderInfoTrip);
			}
			return fragOrderInfoTrip;
		}
		
		private DriverOrderInfoTravelerFragment GetOrderInfoTravelerFragment()
		{
			if (fragOrderInfoTraveler == null) {
				fragOrderInfoTraveler = new DriverOrderInfoTravelerFragment();
				fragOrderInfoTraveler.NavigationItemClicked += OnOrderInfoNavigationItemClicked;
				fragOrderInfoTraveler.FragmentResumed += () => { CurrentOrderInfoType = OrderInfoTypeEnum.Traveler; UpdateMapPadding(); };
				RegisterFragment(fragOrderInfoTraveler);
			}
			return fragOrderInfoTraveler;
		}
		
		private void OnOrderInfoNavigationItemClicked()
		{
			ChangeOrderInfo();
		}
		
		private void ChangeOrderInfo()
		{
			// Trip switches to Traveler; Traveler or Undefined switches to Trip.
			if (CurrentOrderInfoType == OrderInfoTypeEnum.Trip) {
				SetCurrentOrderInfo(OrderInfoTypeEnum.Traveler);
			} else {
				SetCurrentOrderInfo(OrderInfoTypeEnum.Trip);
			}
		}
		
		private void SetCurrentOrderInfo(OrderInfoTypeEnum type)
		{
			// A fragment transaction committed after the activity has saved its state raises an
			// exception on Android, so the switch is skipped then.
			if (Activity != null && Activity is VtcActivity && (Activity as VtcActivity).OnSaveInstanceStateCalled) { return; }
			
			Android.App.Fragment fragment = null;
			if (type == OrderInfoTypeEnum.Trip) {
				fragment = GetOrderInfoTripFragment();
			} else {
				fragment = GetOrderInfoTravelerFragment();
			}
			// If fragment isn't already set
			if (fragment?.View?.Parent == null) {
				FragmentManager fm = FragmentManager;
				FragmentTransaction ft = fm.BeginTransaction();
				ft.Replace(Resource.Id.home_order_infos_container, fragment);
				ft.SetTransition(FragmentTransit.FragmentFade);
				ft.Commit();
				// The delay gives the new panel time to fade in and be laid out, so the padding is
				// measured against its real position and not a height of zero.
				Task.Delay(1500).ContinueWith((Task task) => {
					Activity?.RunOnUiThread(() => {
						UpdateMapPadding();
					});
				});
			}
		}
		
		private void ChangeOrderStatus(TripOrders.TripOrderStatusEnum status)
		{
			// Without a running order there is nothing to change.
			TripOrder runningOrder = TripOrders.GetCurrentUserRunningOrder();
			if (runningOrder == null) {
				return;
			}

			TripOrders.TripOrderStatusEnum orderStatus = TripOrders.ParseOrderStatus(runningOrder);
			// Undefined targets and requests for the status the order already has are dropped
			// without a server call.
			if (TripOrders.TripOrderStatusEnum.Undefined == status || status == orderStatus) {
				// Nothing to do
				return;
			}
			
			// The buttons stay disabled until the request answers, which prevents a second step
			// while one is pending. Labels are not changed here; they follow when SetupOrderStatus
			// sees the new status.
			SetStatusButtonsEnabled(false);
			TripOrders.RequestRunningOrderStatusChange(status,
			                                          () => {
			                                          	Activity?.RunOnUiThread(() => { SetStatusButtonsEnabled(); });
			                                          }, (OperationError err) => {
			                                          	Activity?.RunOnUiThread(() => {
			                                          		SetStatusButtonsEnabled();
			                                          		AndroidUtils.Alert(Activity, null, Resource.String.msg_change_orderstatus_failed, null);
			                                          	});
			                                          });
		}
		
		private void InitOrderStatusList()
		{
			// The index order defines the flow: NotStarted 0, Coming 1, Waiting 2, TripStarted 3,
			// TripFinished 4, Validation 5.
			OrderedUIOrderStatus = new List<UIOrderStatusEnum>();
			OrderedUIOrderStatus.Add(UIOrderStatusEnum.NotStarted);
			OrderedUIOrderStatus.Add(UIOrderStatusEnum.Coming);
			OrderedUIOrderStatus.Add(UIOrderStatusEnum.Waiting);
			OrderedUIOrderStatus.Add(UIOrderStatusEnum.TripStarted);
			OrderedUIOrderStatus.Add(UIOrderStatusEnum.TripFinished);
			OrderedUIOrderStatus.Add(UIOrderStatusEnum.Validation);
		}
		
		private void SetupOrderStatus()
		{
			TripOrder runningOrder = TripOrders.GetCurrentUserRunningOrder();
			if (runningOrder == null) { return; }

			TripOrders.TripOrderStatusEnum orderStatus = TripOrders.ParseOrderStatus(runningOrder);
			UIOrderStatusEnum uiStatus = MapOrderStatusToUIStatus(orderStatus);
			
			// Repeated order updates with the same status leave the screen and its side effects
			// alone.
			if (uiStatus == CurrentUIStatus) {
				return;
			}
			
			// The old status is kept so the checks below can react to specific transitions only.
			UIOrderStatusEnum previousStatus = CurrentUIStatus;
			CurrentUIStatus = uiStatus;
			
			ConfigureOrderStatusButtons(CurrentUIStatus);
			ConfigureWaitCounter(CurrentUIStatus);

			// The screen stays on while the driver is heading to the pickup, waiting or driving,
			// and may turn off in every other status.
			if (CurrentUIStatus == UIOrderStatusEnum.Coming || CurrentUIStatus == UIOrderStatusEnum.Waiting || CurrentUIStatus == UIOrderStatusEnum.TripStarted) {
				Activity?.Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
			} else {
				Activity?.Window?.ClearFlags(WindowManagerFlags.KeepScreenOn);
			}
			
			// After OnActivityCreated the old status is Undefined, so an order already in Coming
			// does not start routing again when the screen is rebuilt.
			if (CurrentUIStatus == UIOrderStatusEnum.Coming && previousStatus == UIOrderStatusEnum.NotStarted) {
				StartRoutingToTripStartPoint();
			}
			
			if (CurrentUIStatus == UIOrderStatusEnum.TripStarted && previousStatus == UIOrderStatusEnum.Waiting) {
				StartRoutingToTripEndPoint();
			}
			
			// The distance is reset only when the trip starts from Waiting; re-entering
			// TripStarted from another status resumes it without a reset.
			if (CurrentUIStatus == UIOrderStatusEnum.TripStarted && previousStatus == UIOrderStatusEnum.Waiting) {
				UserDriver.ResetDistanceMeasurement();
			}
			// Distance is measured only during TripStarted and stopped in every other status.
			if (CurrentUIStatus == UIOrderStatusEnum.TripStarted) {
				UserDriver.ResumeDistanceMeasurement();
			} else {
				UserDriver.StopDistanceMeasurement();
			}

			// The trip is finished and the validation screen opened only on the forward step from
			// TripStarted.
			if (CurrentUIStatus == UIOrderStatusEnum.TripFinished && previousStatus == UIOrderStatusEnum.TripStarted) {
				UserDriver.FinishRunningTrip();
				OpenValidationScreen();
			}
		}
		
		private void ConfigureOrderStatusButtons(UIOrderStatusEnum status)
		{
			UIOrderStatusEnum currentUIStatus = status;
			// For TripFinished, the next label is the validation label.
			UIOrderStatusEnum nextUIStatus = GetNextStatus(currentUIStatus);
			
			string currentStatusLabel = GetLabelForStatus(currentUIStatus);
			string nextStatusLabel = GetLabelForStatus(nextUIStatus);
			
			if (btnOrderStatusCurrent != null) {
				btnOrderStatusCurrent.Text = currentStatusLabel.ToUpper();
				// A drawable id of 0 means no icon, so NotStarted, which cannot step back, gets no
				// back arrow.
				btnOrderStatusCurrent.SetCompoundDrawablesWithIntrinsicBounds(currentUIStatus != UIOrderStatusEnum.NotStarted ? Resource.Drawable.bt_back : 0, 0, 0, 0);
			}
			if (btnOrderStatusNext != null) {
				btnOrderStatusNext.Text = nextStatusLabel.ToUpper();
			}
		}
		
		/// <summary>
		/// Called with no argument, it re-enables both buttons.
		/// </summary>
		private void SetStatusButtonsEnabled(bool enabled = true)
		{
			if (btnOrderStatusCurrent != null) {
				btnOrderStatusCurrent.Enabled = enabled;
			}
			if (btnOrderStatusNext != null) {
				btnOrderStatusNext.Enabled = enabled;
			}
		}
		
		private UIOrderStatusEnum GetNextStatus(UIOrderStatusEnum status)
		{
			// Example: Waiting at index 2 gives TripStarted. Validation at index 5 has no next
			// entry, and Undefined is not in the list (index -1); both give Undefined.
			int index = OrderedUIOrderStatus.IndexOf(status);
			if (index != -1) {
				int nextIndex = index + 1;
				if (nextIndex >= 0 && nextIndex < OrderedUIOrderStatus.Count) {
					return OrderedUIOrderStatus[nextIndex];
				}
			}
			return UIOrderStatusEnum.Undefined;
		}
		
		private UIOrderStatusEnum GetPreviousStatus(UIOrderStatusEnum status)
		{
			// Example: Coming at index 1 gives NotStarted. NotStarted at index 0 and Undefined
			// both give Undefined.
			int index = OrderedUIOrderStatus.IndexOf(status);
			if (index != -1) {
				int prevIndex = index - 1;
				if (prevIndex >= 0 && prevIndex < OrderedUIOrderStatus.Count) {
					return OrderedUIOrderStatus[prevIndex];
				}
			}
			return UIOrderStatusEnum.Undefined;
		}
		
		private string GetLabelForStatus(UIOrderStatusEnum status)
		{
			switch(status) {
				case UIOrderStatusEnum.NotStarted:
					return GetString(Resource.String.driver_orderstatus_notstarted);
				case UIOrderStatusEnum.Coming:
					return GetString(Resource.String.driver_orderstatus_coming);
				case UIOrderStatusEnum.Waiting:
					return GetString(Resource.String.driver_orderstatus_waiting);
				case UIOrderStatusEnum.TripStarted:
					return GetString(Resource.String.driver_orderstatus_tripstarted);
				case UIOrderStatusEnum.TripFinished:
					return GetString(Resource.String.driver_orderstatus_tripfinished);
				case UIOrderStatusEnum.Validation:
					return GetString(Resource.String.driver_orderstatus_validation);
				default:
					// Undefined has no label and returns null.
					return null;
			}
		}
		
		private UIOrderStatusEnum MapOrderStatusToUIStatus(TripOrders.TripOrderStatusEnum status)
		{
			// Order statuses with no screen status, Validation included, map to Undefined.
			switch(status) {
				case TripOrders.TripOrderStatusEnum.DriverAffected:
					return UIOrderStatusEnum.NotStarted;
				case TripOrders.TripOrderStatusEnum.DriverComing:
					return UIOrderStatusEnum.Coming;
				case TripOrders.TripOrderStatusEnum.DriverWaiting:
					return UIOrderStatusEnum.Waiting;
				case TripOrders.TripOrderStatusEnum.TripStarted:
					return UIOrderStatusEnum.TripStarted;
				case TripOrders.TripOrderStatusEnum.TripFinished:
					return UIOrderStatusEnum.TripFinished;
				default:
					return UIOrderStatusEnum.Undefined;
			}
		}
		
		private TripOrders.TripOrderStatusEnum MapUIStatusToOrderStatus(UIOrderStatusEnum status)
		{
			// Validation and Undefined both map to the Undefined order status, which
			// ChangeOrderStatus ignores.
			switch(status) {
				case UIOrderStatusEnum.NotStarted:
					return TripOrders.TripOrderStatusEnum.DriverAffected;
				case UIOrderStatusEnum.Coming:
					return TripOrders.TripOrderStatusEnum.DriverComing;
				case UIOrderStatusEnum.Waiting:
					return TripOrders.TripOrderStatusEnum.DriverWaiting;
				case UIOrderStatusEnum.TripStarted:
					return TripOrders.TripOrderStatusEnum.TripStarted;
				case UIOrderStatusEnum.TripFinished:
					return TripOrders.TripOrderStatusEnum.TripFinished;
				default:
					return TripOrders.TripOrderStatusEnum.Undefined;
			}
		}
		
		private void ConfigureWaitCounter(UIOrderStatusEnum status)
		{
			TripOrder order = TripOrders.GetCurrentUserRunningOrder();
			if (order == null) {
				return;
			}
			
			// Display or stop display wait counter
			if (status != UIOrderStatusEnum.Waiting) {
				cardWaitCounter.Visibility = ViewStates.Gone;
				StopWaitTimeCounter();
				// Save measured wait time
				order.WaitTimeMeasured = WaitTimeCounter?.GetWaitTime();
			} else {
				cardWaitCounter.Visibility = ViewStates.Visible;
				if (WaitTimeCounter == null) {
					WaitTimeCounter = new TimeCounter();
				}
				// The counter learns when counting may start and, once known, when the wait really
				// began; each is only set when the order carries that date.
				if (order.RealOrPlannedStartDate != null) {
					WaitTimeCounter.SetDateCounterCanStartCounting(order.RealOrPlannedStartDate.Value);
				}
				if (order.WaitStartDateReal != null) {
					WaitTimeCounter.SetDateCounterDidBecomeActive(order.WaitStartDateReal.Value);
				}
				if (tvWaitCounterStartDate != null) {
					if (order.WaitStartDateReal != null) {
						tvWaitCounterStartDate.Text = CoreUtils.Date.FormattedTime(order.WaitStartDateReal.Value);
					} else {
						tvWaitCounterStartDate.Text = "--";
					}
				}
				StartWaitTimeCounter();
			}
		}
		
		/// <summary>
		/// The timer is created and wired once, then only restarted.
		/// </summary>
		private void StartWaitTimeCounter()
		{
			if (WaitTimeCounterTimer == null) {
				WaitTimeCounterTimer = new Timer();
				WaitTimeCounterTimer.Interval = 1000;
				WaitTimeCounterTimer.AutoReset = true;
				// System.Timers.Timer raises Elapsed on a pool thread, so the views are updated
				// through RunOnUiThread.
				WaitTimeCounterTimer.Elapsed += (object sender, ElapsedEventArgs e) => {
					Activity?.RunOnUiThread(UpdateWaitTimeCounterTime);
				};
			}
			WaitTimeCounterTimer.Start();
			WaitTimeCounter?.Start();
			// The first refresh runs at once instead of waiting for the first one-second tick.
			UpdateWaitTimeCounterTime();
		}
		
		private void StopWaitTimeCounter()
		{
			if (WaitTimeCounterTimer != null) {
				WaitTimeCounterTimer.Stop();
			}
			WaitTimeCounter?.Stop();
		}
		
		private void UpdateWaitTimeCounterTime()
		{
			WaitTimeCounter.Refresh();
			if (tvWaitCounterTimeLabel != null) {
				// Before counting starts, the label and value show the time left before start;
				// once counting, they show the wait so far.
				tvWaitCounterTimeLabel.Text = WaitTimeCounter.IsCounting() ? GetString(Resource.String.waitcounter_current) : GetString(Resource.String.waitcounter_before);
			}
			if (tvWaitCounterTime != null) {
				TimeSpan? time = WaitTimeCounter.IsCounting() ? WaitTimeCounter.GetWaitTime() : WaitTimeCounter.GetTimeBeforeStart();
				if (time != null) {
					tvWaitCounterTime.Text = FormattedDuration(time.Value);
				} else {
					tvWaitCounterTime.Text = "--";
				}
			}
		}
		
		private string FormattedDuration(TimeSpan time)
		{
			// Example: 125.7 seconds becomes 125, which is shown as 2:05. Minutes are not capped,
			// so 3725 seconds show as 62:05.
			int totalSeconds = (int) time.TotalSeconds; // round down
			string ret = string.Empty;
			// Minutes
			int minutes = totalSeconds / 60;
			int seconds = totalSeconds % 60;
			string minutesStr = $"{minutes}" + string.Empty;
			string secondsStr = $"{seconds}" + string.Empty;
			ret = $"{minutesStr}:{secondsStr.PadLeft(2, '0')}";
			
			return ret;
		}
		
		private void TravelerMissingConfirmed()
		{
			// The progress dialog is dismissed on both success and failure; a failure also shows a
			// message.
			ProgressDialog progressDialog = AndroidUtils.ShowProgressDialog(Activity, null, Resource.String.traveler_missing_changing_status);
			TripOrders.RequestRunningOrderTravelerMissing(() => {
				                                             Activity?.RunOnUiThread(() => {
				                                             	progressDialog.Dismiss();
				                                             });
			                                             },(OperationError error) => {
			                                             	Activity?.RunOnUiThread(() => {
			                                             		progressDialog.Dismiss();
			                                             		if (error == OperationError.NoNetwork) {
			                                             			AndroidUtils.Alert(Activity, Resource.String.network_issue_title, Resource.String.network_issue_changeorderstatus, null);
			                                             		} else {
			                                             			AndroidUtils.Alert(Activity, null, Resource.String.traveler_missing_issue_message, null);
			                                             		}
			                                             	});
		                                             	});
		}

		private void StartRoutingToTripStartPoint()
		{
			TripOrder runningOrder = TripOrders.GetCurrentUserRunningOrder();
			if (runningOrder == null) { return; }
			// Routing is offered only when the order has both coordinates of the point.
			if (runningOrder.StartLatitude != null && runningOrder.StartLongitude != null) {
				StartRoutingToPoint(runningOrder.StartLatitude.Value, runningOrder.StartLongitude.Value);
			}
		}

		private void StartRoutingToTripEndPoint()
		{
			TripOrder runningOrder = TripOrders.GetCurrentUserRunningOrder();
			if (runningOrder == null) { return; }
			if (runningOrder.EndLatitude != null && runningOrder.EndLongitude != null) {
				StartRoutingToPoint(runningOrder.EndLatitude.Value, runningOrder.EndLongitude.Value);
			}
		}

		private void StartRoutingToPoint(double latitude, double longitude)
		{
			Dictionary<RoutingSolutionEnum, Intent> routingSolutions = new Dictionary<RoutingSolutionEnum, Intent>();
			
			// Three candidates: a Waze link, a Google navigation link pinned to the Google Maps
			// package, and the same navigation link with no package so any app that handles it can
			// open it.
			Android.Net.Uri routingUriWaze = AndroidUtils.BuildWazeUrl(latitude, longitude);
			Intent routingIntentWaze = new Intent(Intent.ActionView, routingUriWaze);
			routingSolutions.Add(RoutingSolutionEnum.Waze, routingIntentWaze);
			
			Android.Net.Uri routingUriGMaps = AndroidUtils.BuildGoogleNavigationUrl(latitude, longitude);
			Intent routingIntentGMaps = new Intent(Intent.ActionView, routingUriGMaps);
			routingIntentGMaps.SetPackage("com.google.android.apps.maps");
			routingSolutions.Add(RoutingSolutionEnum.Google, routingIntentGMaps);
			
			Android.Net.Uri routingUriOther = AndroidUtils.BuildGoogleNavigationUrl(latitude, longitude);
			Intent routingIntentOther = new Intent(Intent.ActionView, routingUriOther);
			routingSolutions.Add(RoutingSolutionEnum.Other, routingIntentOther);
			
			List<RoutingSolutionEnum> routingChoices = new List<RoutingSolutionEnum>();
			List<string> routingLabels = new List<string>();
			foreach(KeyValuePair<RoutingSolutionEnum, Intent> kvp in routingSolutions) {
				RoutingSolutionEnum sol = kvp.Key;
				Intent solIntent = kvp.Value;
				// Only candidates that some installed app can open are offered.
				var componentName = solIntent.ResolveActivity(Activity.PackageManager);
				if (componentName == null) {
					continue;
				}
				// Named apps show their installed application label; the generic entry shows a
				// fixed string.
				string label = (sol == RoutingSolutionEnum.Other) ? GetString(Resource.String.home_routing_chooser_other) : Activity.PackageManager.GetApplicationLabel(Activity.PackageManager.GetApplicationInfo(componentName.PackageName, PackageInfoFlags.MetaData));
				// Choices and labels are filled in the same pass, so the index tapped in the list
				// matches the choice at the same index.
				routingChoices.Add(sol);
				routingLabels.Add(label);
			}
			// With no app able to route, no dialog is shown.
			if (routingChoices.Count == 0) {
				return;
			}
			AlertDialog dialog = AndroidUtils.ListAlert(Activity, Resource.String.home_routing_chooser_title, routingLabels, (int i) => {
				Activity?.RunOnUiThread(() => {
					// Indexes outside the list, such as a cancel, are ignored.
					if (i < 0 || i >= routingChoices.Count) {
						return;
					}
					RoutingSolutionEnum solution = routingChoices[i];
					if (routingSolutions.ContainsKey(solution)) {
						Intent solutionIntent = routingSolutions[solution];
						// The intent is resolved again before it is started, in case the app can
						// no longer take it.
						if (solutionIntent.ResolveActivity(this.Activity.PackageManager) != null) {
							StartActivity(solutionIntent);
						}
					}
				});
			});
			
			Timer timer = new Timer();
			timer.Interval = 5000;
			timer.AutoReset = false;
			timer.Elapsed += (object sender, ElapsedEventArgs e) => {
				for(int i = 0; i < routingChoices.Count; i++) {
					RoutingSolutionEnum solution = routingChoices[i];
					if (routingSolutions.ContainsKey(solution)) {
						Intent solutionIntent = routingSolutions[solution];
						if (solutionIntent.ResolveActivity(this.Activity.PackageManager) != null) {
							// We have at least one.
							return;
						}
					}
				}
			};
			timer.Start();
		}

		private void OpenValidationScreen()
		{
			TripOrder runningOrder = TripOrders.GetCurrentUserRunningOrder();
			if (runningOrder != null) {
				// The validation screen needs the server id, passed as "order_id"; without a
				// running order or without that id, nothing opens.
				if (runningOrder.RemoteId != null) {
					Intent intent = new Intent(Activity, typeof(DriverValidationActivity));
					intent.PutExtra("order_id", runningOrder.RemoteId.Value);
					Activity?.StartActivity(intent);
				}
			}
		}
		
		#endregion
		
		#region notifications
		
		private void OnLostNetwork()
		{
			Activity?.RunOnUiThread(() => {
				// Re-enables the status buttons after a lost connection so a pending request
				// cannot leave them disabled.
				SetStatusButtonsEnabled();
			});
		}

		private void OnStartBooking()
		{
			tripMode = TripMode.Booking;
		}

		private void OnStopBooking()
		{
			tripMode = TripMode.Unknown;
		}

		#endregion
	}
}
