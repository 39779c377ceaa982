/*
 * Shows the current user's running trip order and hides itself when there is none. Before the trip
 * starts, the traveler can call the driver or cancel. Each refresh is posted to the UI thread and
 * rebuilds every view from GetCurrentUserRunningOrder. Refreshes run on start, in Init, and
 * whenever TripOrders raises CurrentUserOrdersChanged. Cancelling takes two server calls: one
 * fetches the fee and the other, sent after the user confirms, cancels the order; each shows a
 * progress dialog that is dismissed on both outcomes.
 */
using System;
using System.Text;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
	public class TravelerMyOrdersRunningOrderFragment : UserMyOrdersRunningOrderFragment
	{
		/// <summary>
		/// View references filled by LoadViews; any of them may be null, so each later use is
		/// null-checked.
		/// </summary>
		TripOrderView tovTripOrderView;
		CardView cardOrderInfo;
		View vDriverInfoContainer;
		UserAvatarFragment fragRunningOrderDriverAvatar;
		TextView tvRunningDriverName;
		TextView tvRunningDriverCar;
		TextView tvRunningDriverPlate;
		Button btnRunningOrderCallDriver;
		TextView tvRunningOrderHint;
		Button btnRunningOrderCancel;

		public TravelerMyOrdersRunningOrderFragment()
		{
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			// Assigned before delegating so the base implementation works with this fragment's
			// layout resource.
			this.Layout = Resource.Layout.traveler_orders_fragment_running_order;
			return base.OnCreateView(inflater, container, savedInstanceState);
		}

		public override void OnStart()
		{
			base.OnStart();
			// Refreshes on each start instead of waiting for the next CurrentUserOrdersChanged
			// event.
			OnCurrentUserOrdersChanged();
		}

		protected override void LoadViews()
		{
			tovTripOrderView = View.FindViewById<TripOrderView>(Resource.Id.tovTripOrderView);
			cardOrderInfo = View.FindViewById<CardView>(Resource.Id.cardOrderInfo);
			vDriverInfoContainer = View?.FindViewById<CardView>(Resource.Id.vDriverInfoContainer);
			fragRunningOrderDriverAvatar = FindFragmentById<UserAvatarFragment>(Resource.Id.fragRunningOrderDriverAvatar);
			tvRunningDriverName = View?.FindViewById<TextView>(Resource.Id.tvRunningDriverName);
			tvRunningDriverCar = View?.FindViewById<TextView>(Resource.Id.tvRunningDriverCar);
			tvRunningDriverPlate = View?.FindViewById<TextView>(Resource.Id.tvRunningDriverPlate);
			btnRunningOrderCallDriver = View?.FindViewById<Button>(Resource.Id.btnRunningOrderCallDriver);
			tvRunningOrderHint = View?.FindViewById<TextView>(Resource.Id.tvRunningOrderHint);
			btnRunningOrderCancel = View?.FindViewById<Button>(Resource.Id.btnRunningOrderCancel);
		}

		protected override void InitUI()
		{
			base.InitUI();
			if (cardOrderInfo != null)
			{
				cardOrderInfo.Click += (sender, e) =>
				{
					OpenRunningOrderDetail();
				};
			}
			if (btnRunningOrderCallDriver != null)
			{
				// Removing before adding keeps exactly one handler attached if InitUI runs more
				// than once; removing a handler that was never attached does nothing.
				btnRunningOrderCallDriver.Click -= OnBtnCallDriverClicked;
				btnRunningOrderCallDriver.Click += OnBtnCallDriverClicked;
			}
			if (btnRunningOrderCancel != null)
			{
				btnRunningOrderCancel.Click -= OnBtnCancelOrderClicked;
				btnRunningOrderCancel.Click += OnBtnCancelOrderClicked;
			}
		}

		void OnBtnCallDriverClicked (object sender, EventArgs e)
		{
			CallDriver();
		}

		void OnBtnCancelOrderClicked (object sender, EventArgs e)
		{
			CancelOrder();
		}

		protected override void Init()
		{
			OnCurrentUserOrdersChanged();
		}

		void OnCurrentUserOrdersChanged ()
		{
			// Marshals to the UI thread because the event may be raised elsewhere; when the
			// fragment has no Activity, the refresh is skipped.
			Activity?.RunOnUiThread(delegate {
				SetupRunningOrder();
			});
		}

		protected override void SubscribeEvents()
		{
			// Same remove-then-add pattern, so repeated subscription never doubles refreshes.
			VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
			VtcApp.TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;
		}

		protected override void UnsubscribeEvents()
		{
			VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
		}

		void SetupRunningOrder ()
		{
			var runningOrder = VtcApp.TripOrders.GetCurrentUserRunningOrder();
			// With no running order, the whole fragment view is hidden rather than left showing
			// stale data.
			if (runningOrder == null)
			{
				if (View != null)
					View.Visibility = ViewStates.Gone;
				return;
			}
			if (View != null)
				View.Visibility = ViewStates.Visible;
			ConfigureRunningOrderViews(runningOrder);
			HydrateRunningOrderViews(runningOrder);
		}

		void ConfigureRunningOrderViews (TripOrder order)
		{
			if (btnRunningOrderCallDriver != null)
			{
				// Call and cancel are offered only before the trip starts; both use the same
				// predicate, so they appear and disappear together.
				if (CoreUtils.TripOrders.OrderHasNotStartedYet(order))
					btnRunningOrderCallDriver.Visibility = ViewStates.Visible;
				else
					btnRunningOrderCallDriver.Visibility = ViewStates.Gone;
			}
			if (btnRunningOrderCancel != null)
			{
				if (CoreUtils.TripOrders.OrderHasNotStartedYet(order))
					btnRunningOrderCancel.Visibility = ViewStates.Visible;
				else
					btnRunningOrderCancel.Visibility = ViewStates.Gone;
			}
		}

		void HydrateRunningOrderViews (TripOrder order)
		{
			HydrateRunningOrderOrderInfoViews(order);
			HydrateRunningOrderDriverInfoViews(order);
			HydrateRunningOrderHintViews(order);
		}

		void HydrateRunningOrderOrderInfoViews (TripOrder order)
		{
			if (tovTripOrderView != null)
			{
				tovTripOrderView.SetTripOrder(order);
				tovTripOrderView.SetDate(Activity.GetString(Resource.String.text_order_details_date_format));
			}
		}

		void HydrateRunningOrderDriverInfoViews (TripOrder order)
		{
			if (vDriverInfoContainer == null)
				return;
			// No assigned driver hides the driver card and skips filling its fields.
			if (!CoreUtils.TripOrders.OrderHasDriver(order))
			{
				vDriverInfoContainer.Visibility = ViewStates.Gone;
				return;
			}
			else
				vDriverInfoContainer.Visibility = ViewStates.Visible;
			var driver = order?.Driver;
			if (tvRunningDriverName != null)
			{
				tvRunningDriverName.Text = UserTraveler.GetDriverDisplayName(driver);
			}
			if (tvRunningDriverCar != null)
			{
				// Brand and model are joined with a space, then joined with the color using a
				// comma: Brand "Peugeot", Model "508", Color "black" gives "Peugeot 508, black".
				tvRunningDriverCar.Text = CoreUtils.Strings.SmartJoin(", ", new string[] { CoreUtils.Strings.SmartJoin(" ", driver?.Vehicle?.Brand, driver?.Vehicle?.Model), driver?.Vehicle?.Color });
			}
			if (tvRunningDriverPlate != null)
			{
				// A null plate leaves the text null; otherwise it is shown upper-cased.
				tvRunningDriverPlate.Text = driver?.Vehicle?.Plate?.ToUpper();
			}
			if (fragRunningOrderDriverAvatar != null)
			{
				fragRunningOrderDriverAvatar.SetPicture(new VtcUser(driver));
			}
		}

		void HydrateRunningOrderHintViews (TripOrder order)
		{
			// The hint is chosen only for orders not yet started, in priority order: dispatch
			// running, then driver waiting, then driver assigned. Started orders, or those
			// matching none of these, leave it null, which hides the hint.
			int? messageRes = null;
			if (CoreUtils.TripOrders.OrderHasNotStartedYet(order))
			{
				if (CoreUtils.TripOrders.OrderIsWaitingForDispatchResult(order))
					messageRes = Resource.String.text_running_order_hint_dispatch_running;
				else if (CoreUtils.TripOrders.OrderIsDriverWaiting(order))
					messageRes = Resource.String.text_running_order_hint_driver_waiting;
				else if (CoreUtils.TripOrders.OrderHasDriver(order))
					messageRes = Resource.String.text_running_order_hint_dispatch_success;
			}
			if (tvRunningOrderHint != null)
			{
				if (messageRes != null)
				{
					tvRunningOrderHint.Visibility = ViewStates.Visible;
					tvRunningOrderHint.Text = Activity?.GetString((int)messageRes);
				}
				else
					tvRunningOrderHint.Visibility = ViewStates.Gone;
			}
		}

		void CallDriver()
		{
			var order = VtcApp.TripOrders.GetCurrentUserRunningOrder();
			// On success, starts an ACTION_CALL intent, which places the call directly. On
			// failure, any error value shows the same driver-no-longer-available alert on the UI
			// thread.
			VtcApp.PrepareForCallToMyDriverForOrder(order, delegate {
				var callDriverIntent = new Android.Content.Intent(Android.Content.Intent.ActionCall);
				callDriverIntent.SetData(Android.Net.Uri.Parse("tel:+33100000000"));
				StartActivity(callDriverIntent);
			}, delegate (OperationError err) {
				Activity?.RunOnUiThread(delegate {
					AndroidUtils.Alert(Activity, Resource.String.alert_driver_no_longer_available_title, Resource.String.alert_driver_no_longer_available_message, null);
				});
			});
		}

		void CancelOrder()
		{
			// Kept open while the cancellation fee is requested, and dismissed in both callbacks.
			var progressDialog = AndroidUtils.ShowProgressDialog(Activity, null, Resource.String.progress_fees_calculation);
			// Shared by the success path and the generic failure path. A fee value puts the
			// formatted price in the message, while null selects the message without fees.
			// Pressing OK posts OnCancelOrderConfirmed to the UI thread.
			Action<double?> onGotFees = delegate (double? fees) {
				AndroidUtils.OkCancelAlert(Activity,
					Activity?.GetString(Resource.String.alert_cancel_order_title),
					fees != null ? Activity?.GetString(Resource.String.alert_cancel_order_message_with_fees, CoreUtils.FormattedPrice((double)fees, true)) : Activity?.GetString(Resource.String.alert_cancel_order_message_without_fees),
					Activity?.GetString(Resource.String.action_ok),
					Activity?.GetString(Resource.String.action_cancel),
					delegate {
						Activity?.RunOnUiThread(delegate {
							OnCancelOrderConfirmed();
						});
					}, null);
			};
			VtcApp.TripOrders.RequestCancellationFeesForRunningOrder(delegate (int requestId, double fees) {
				Activity?.RunOnUiThread(delegate {
					progressDialog.Dismiss();
					onGotFees?.Invoke(fees);
				});
			}, delegate (int requestId, OperationError error) {
				Activity?.RunOnUiThread(delegate {
					progressDialog.Dismiss();
					// No network and cannot-be-cancelled end the flow with an alert; any other
					// error still lets the user cancel, just without a fee amount.
					if (error == OperationError.NoNetwork)
					{
						AndroidUtils.Alert(Activity, Resource.String.alert_no_network_title, Resource.String.alert_no_network_message, null);
					}
					else if (error == OperationError.OrderCancellationOrderCannotBeCancelled)
					{
						AndroidUtils.Alert(Activity, null, Resource.String.alert_cancel_order_no_cancel_message, null);
					}
					else
					{
						onGotFees?.Invoke(null);
					}
				});
			});
		}

		void OnCancelOrderConfirmed()
		{
			// A second progress dialog covers the actual cancellation request.
			var progressDialog = AndroidUtils.ShowProgressDialog(Activity, null, Resource.String.progress_order_cancellation);
			VtcApp.TripOrders.RequestRunningOrderCancellation(delegate {
				Activity?.RunOnUiThread(delegate {
					progressDialog.Dismiss();
					AndroidUtils.Alert(Activity, null, Resource.String.alert_cancel_order_request_sent_message, null);
				});
			}, delegate (OperationError error) {
				Activity?.RunOnUiThread(delegate {
					progressDialog.Dismiss();
					// The three failure kinds each get their own message; success only reports
					// that the request was sent.
					if (error == OperationError.NoNetwork)
					{
						AndroidUtils.Alert(Activity, Resource.String.alert_no_network_title, Resource.String.alert_cancel_order_request_failed_no_network_message, null);
					}
					else if (error == OperationError.OrderCancellationOrderCannotBeCancelled)
					{
						AndroidUtils.Alert(Activity, null, Resource.String.alert_cancel_order_request_failed_no_cancel_message, null);
					}
					else
					{
						AndroidUtils.Alert(Activity, null, Resource.String.alert_cancel_order_request_failed_message, null);
					}
				});
			});
		}
	}
}
