/*
 * Driver-side services. Location tracking and distance measurement are delegated to
 * LocationTracker, alongside availability and position requests, the day/night split of trip
 * duration, and the driver's validation and alternative-payment submissions, which go through
 * ValidationQueue rather than straight to VtcAPI. After a successful submission, a one-shot timer
 * waits a configured delay, re-fetches the order and raises an event if it has still not reached a
 * settled status. Init must be called with the location provider before any validation, since that
 * provider supplies the coordinates stamped onto each submission.
 */
using System;
using System.Json;
using System.Net;
using System.Timers;

namespace VTCMobile_Core
{
	public static partial class VtcApp
	{
		public static class UserDriver
		{
			#region Init

			/// <summary>
			/// Assigns UserDriver's own LocationProvider field, which hides VtcApp's field of the
			/// same name inside this class. It then hands LocationTracker the provider and
			/// GetDayNightRatio.
			/// </summary>
			public static void Init(IVtcLocationProvider locationProvider)
			{
				LocationProvider = locationProvider;
				LocationTracker.Init(LocationProvider, GetDayNightRatio);
				LocationTracker.LocationTracked += OnLocationTracked;
			}


			/// <summary>
			/// Each tracked fix is sent to the server and both outcomes are ignored; offline, the
			/// fix is not sent.
			/// </summary>
			private static void OnLocationTracked(double latitude, double longitude)
			{
				RequestPositionUpdate(
					latitude, longitude, 
					delegate (int requestId) 
					{}, 
					delegate (int requestId, OperationError err) 
					{});
			}


			// Used by the LocationTracker
			public static double? GetDayNightRatio(DateTimeOffset? dateTime1, DateTimeOffset? dateTime2)
			{
				// Null when there is no running order or it has no pricing; ComputeTripDuration
				// then counts all time as day.
				TripOrder order = VtcApp.TripOrders.GetCurrentUserRunningOrder();
				return order?.Pricing != null ? order.Pricing.GetDayNightRatio(dateTime1, dateTime2) : null;
			}

			#endregion

			#region Start-up

			public enum AvailabilityEnum { Available, Unavailable, Indeterminate }


			/// <summary>
			/// Indeterminate has no raw value.
			/// </summary>
			public static bool? AvailabilityRawValue(AvailabilityEnum availability)
			{
				if (availability == AvailabilityEnum.Available) return true;
				if (availability == AvailabilityEnum.Unavailable) return false;
				return null;
			}


			public static AvailabilityEnum ParseAvailability(bool? availability)
			{
				if (availability == true) return AvailabilityEnum.Available;
				if (availability == false) return AvailabilityEnum.Unavailable;
				return AvailabilityEnum.Indeterminate;
			}


			public static void StartLocationTracking()
			{
				LocationTracker.StartTracking();
			}


			public static void StopLocationTracking()
			{
				LocationTracker.StopTracking();
			}


			#endregion

			#region Requests

			/// <summary>
			/// Indeterminate is sent as false. The server's reply is parsed back, so onSuccess
			/// reports the availability the server returned, which is Indeterminate if the reply is
			/// null. Offline, onError runs synchronously with -1 and NoNetwork, and OnAppExit's
			/// wait loop depends on that to end.
			/// </summary>
			public static RestRequest RequestAvailabilityChange(
				AvailabilityEnum newAvailability,
				Action<int, AvailabilityEnum> onSuccess =null,
				Action<int, OperationError> onError =null
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError?.Invoke(-1, OperationError.NoNetwork);
					return null;
				}

				return VtcAPI.SetDriverAvailability(
					AvailabilityRawValue(newAvailability) ?? false,
					delegate (int requestId, bool? updatedAvailability)
					{
						onSuccess?.Invoke(requestId, ParseAvailability(updatedAvailability));
					},
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError?.Invoke(requestId, ExplainAvailabilityRequestApiError(statusCode, code));
					}
				);
			}


			public static RestRequest RequestPositionUpdate(
				double latitude, double longitude,
				Action<int> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				return VtcAPI.UpdateDriverPosition(
					latitude, longitude,
					onSuccess,
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainPositionUpdateRequestApiError(statusCode, code));
					}
				);
			}


			private static OperationError ExplainAvailabilityRequestApiError(HttpStatusCode? statusCode, int code)
			{
				return OperationError.Unspecified;
			}


			private static OperationError ExplainPositionUpdateRequestApiError(HttpStatusCode? statusCode, int code)
			{
				return OperationError.Unspecified;
			}
			#endregion

			#region Distance measurement

			/// <summary>
			/// To call before start of course
			/// </summary>
			public static void ResetDistanceMeasurement()
			{	
				LocationTracker.ResetDistanceMeasurement();
			}


			public static void ResumeDistanceMeasurement()
			{	
				LocationTracker.ResumeDistanceMeasurement();
			}


			/// <summary>
			/// To call after end of course to stop measurement before the user is getting billet
			/// </summary>
			public static void StopDistanceMeasurement()
			{
				LocationTracker.StopDistanceMeasurement();
			}


			public static int GetMeasuredDistanceDay()
			{
				return LocationTracker.GetDistanceDay();
			}


			public static int GetMeasuredDistanceNight()
			{
				return LocationTracker.GetDistanceNight();
			}
			#endregion

			#region Duration measurement

			/// <summary>
			/// Splits the real elapsed time by the day share from GetDayNightRatio; with no ratio,
			/// everything counts as day. For example, 40 minutes with ratio 0.75 gives 30 min day
			/// and 10 min night. Nothing happens unless both real dates are set.
			/// </summary>
			public static void ComputeTripDuration(TripOrder order)
			{
				if (order == null || order.StartDateReal == null || order.EndDateReal == null) return;
				var dayNightRatio = GetDayNightRatio(order.StartDateReal, order.EndDateReal);
				var delta = order.EndDateReal.Value - order.StartDateReal.Value;
				order.DurationMeasuredDay = TimeSpan.FromMilliseconds(delta.TotalMilliseconds * (dayNightRatio ?? 1));
				order.DurationMeasuredNight = TimeSpan.FromMilliseconds(delta.TotalMilliseconds * (1 - (dayNightRatio ?? 1)));
			}


			/// <summary>
			/// Copies the tracker's day and night distances onto the running order, saves it with
			/// the running-order event, then raises VtcApp.OnStopBooking. Nothing happens without a
			/// running order that has a RemoteId.
			/// </summary>
			public static void FinishRunningTrip()
			{
				TripOrder runningOrder = VtcApp.TripOrders.GetCurrentUserRunningOrder ();
				if (runningOrder?.RemoteId == null) return;

				runningOrder.DistanceMeasuredDay = GetMeasuredDistanceDay();
				runningOrder.DistanceMeasuredNight = GetMeasuredDistanceNight();
				VtcApp.TripOrders.UpdateCurrentUserRunningOrder(runningOrder);

				if (VtcApp.OnStopBooking != null) VtcApp.OnStopBooking();
			}
			#endregion

			#region Validation

			/// <summary>
			/// Separate from VtcApp.LocationProvider; only UserDriver.Init sets it.
			/// </summary>
			private static IVtcLocationProvider LocationProvider = null;


			/// <summary>
			/// The validation is stamped with the current time and the last known location, with
			/// null coordinates when there is no provider or fix, then queued. onSuccess receives
			/// whether it was posted, and the validation timer then starts for that order. A null
			/// validation fails synchronously with -1.
			/// </summary>
			public static void RequestOrderValidation(
				ValidationDriver validation,
				Action<bool> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (validation == null)
				{
					onError(-1, OperationError.Unspecified);
					return;
				}

				VtcLocation location = LocationProvider == null ? null : LocationProvider.GetLastUserLocation();

				validation.Date = DateTimeOffset.Now;
				validation.Latitude = location?.Latitude;
				validation.Longitude = location?.Longitude;

				ValidationQueue.AddValidationDriver(
					validation,
					// Called on success
					delegate (bool posted, TripOrder updatedOrder)
					{
						onSuccess(posted);
						StartValidationTimer(validation.OrderRemoteId);
					},
					// Called on failure
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainValidationRequestApiError(statusCode, code));
					}
				);
			}


			private static OperationError ExplainValidationRequestApiError(HttpStatusCode? statusCode, int code)
			{
				if (statusCode == HttpStatusCode.Forbidden) return OperationError.OperationNotAllowed;
				return OperationError.Unspecified;
			}


			/// <summary>
			/// Marks ViaDriver true. Payment is read only when the queue reports the validation
			/// posted and no problem was declared: closeRunningOrder is set for payment statuses
			/// outside Success, AlternativePayment, NoPayment and SecureModePending. The
			/// secure-mode URL is passed on with SecureModePending, which also starts the payment
			/// timer.
			/// </summary>
			public static void RequestOrderValidationTraveler(
				ValidationTraveler validation,
				Action<bool, bool, string> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (validation == null)
				{
					onError(-1, OperationError.Unspecified);
					return;
				}

				VtcLocation location = LocationProvider == null ? null : LocationProvider.GetLastUserLocation();

				validation.Date = DateTimeOffset.Now;
				validation.Latitude = location?.Latitude;
				validation.Longitude = location?.Longitude;
				validation.ViaDriver = true; // This is where drivers and traveler errors differ

				ValidationQueue.AddValidationTraveler(
					validation,
					// Called on success
					delegate (bool posted, TripOrder updatedOrder, bool payment_success, string payment_secure_mode_url)
					{
						var closeRunningOrder = false;
						string paymentUrl = null;
						if (posted) {
							if (validation.Problem != true) {
								if (updatedOrder?.PaymentStatus != PaymentStatusEnum.Success &&
								    updatedOrder?.PaymentStatus != PaymentStatusEnum.AlternativePayment &&
								    updatedOrder?.PaymentStatus != PaymentStatusEnum.NoPayment &&
								    updatedOrder?.PaymentStatus != PaymentStatusEnum.SecureModePending) {
									closeRunningOrder = true;
								}
								if (updatedOrder?.PaymentStatus == PaymentStatusEnum.SecureModePending && !String.IsNullOrWhiteSpace(payment_secure_mode_url)) {
									paymentUrl = payment_secure_mode_url;
									StartPaymentTimer(validation.OrderRemoteId);
								}
							}
						}
						onSuccess(posted, closeRunningOrder, paymentUrl);
					},
					// Called on failure
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainValidationTravelerRequestApiError(statusCode, code));
					}
				);
			}


			private static OperationError ExplainValidationTravelerRequestApiError(HttpStatusCode? statusCode, int code)
			{
				if (statusCode == HttpStatusCode.Forbidden) return OperationError.OperationNotAllowed;
				return OperationError.Unspecified;
			}


			/// <summary>
			/// Only the date is stamped; no location is attached.
			/// </summary>
			public static void RequestAlternativePayment(
				AlternativePaymentRequest request,
				Action<bool> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (request == null)
				{
					onError(-1, OperationError.Unspecified);
					return;
				}

				request.Date = DateTimeOffset.Now;

				ValidationQueue.AddPaymentRequest(
					request,
					delegate (bool posted, TripOrder updatedOrder)
					{
						onSuccess(posted);
					},
					// Called on failure
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainAlternativePaymentRequestApiError(statusCode, code));
					}
				);
			}


			private static OperationError ExplainAlternativePaymentRequestApiError(HttpStatusCode? statusCode, int code)
			{
				if (statusCode == HttpStatusCode.Forbidden) return OperationError.OperationNotAllowed;
				return OperationError.Unspecified;
			}

			#endregion

			#region Timers

			/// <summary>
			/// One timer of each kind, shared by all orders: starting it for a new order stops the
			/// previous order's countdown.
			/// </summary>
			private static Timer ValidationTimer =null;

			private static Timer PaymentTimer =null;

			public delegate void ValidationTimerElapsedEvent(TripOrder order);

			public static event ValidationTimerElapsedEvent ValidationTimerElapsedWithActionNeeded;


			public delegate void PaymentTimerElapsedEvent(TripOrder order);

			public static event PaymentTimerElapsedEvent PaymentTimerElapsedWithActionNeeded;


			/// <summary>
			/// Skipped silently if the order is not known locally. When the timer fires, nothing is
			/// done if the order already has status "7", "10", "12" or "9" (ValidatedByTraveler,
			/// CompletedPaymentSuccess, CompletedPaymentError and ContestedByTraveler per
			/// ParseOrderStatus). Otherwise the order is fetched, merged and announced, and
			/// ValidationTimerElapsedWithActionNeeded fires only if it is still in none of those
			/// statuses. Failures are only logged, and the timer does not restart.
			/// </summary>
			public static void StartValidationTimer(int? orderId)
			{
				TripOrder order = VtcApp.TripOrders.GetOrderWithId(orderId);
				if (order == null) return;

				if (ValidationTimer != null) ValidationTimer.Stop();

				ValidationTimer = new Timer(Settings.ValidationTimerDelay);
				ValidationTimer.AutoReset = false;
				ValidationTimer.Elapsed += delegate (object sender, ElapsedEventArgs e)
				{
					if (order.Status == "7" || 
					    order.Status == "10" || 
					    order.Status == "12" || 
					    order.Status == "9") 
					{
						return;
					}

					UpdateRequest updateRequest = new UpdateRequest ();
					updateRequest.SetOrder(order.RemoteId);
					VtcAPI.Update (updateRequest, // Called on success
						delegate(int requestId, UpdateResponse updateResponse)
						{
							if (updateResponse == null || updateResponse.SubmittedOrder == null) return;
							order.UpdateFromOther(updateResponse.SubmittedOrder);
							DataManager.OrderHasChanged(order);

							if (order.Status == "7" || 
								order.Status == "10" || 
								order.Status == "12" || 
								order.Status == "9") 
							{
								return;
							}
							if (ValidationTimerElapsedWithActionNeeded != null) ValidationTimerElapsedWithActionNeeded(order);
						}, 
						// Called on failure
						delegate (int requestId, HttpStatusCode? statusCode, int code)
						{
							Console.WriteLine ("VtcApp.UserDriver.ValidationTimer.Elapsed ERROR : " + statusCode + " : " + code);
						}
					);
				};
				ValidationTimer.Start ();
			}


			/// <summary>
			/// Same flow as StartValidationTimer. Here the order counts as settled with status
			/// "10", or with "12" and payment status NoPayment; otherwise
			/// PaymentTimerElapsedWithActionNeeded fires after the refresh.
			/// </summary>
			public static void StartPaymentTimer(int? orderId)
			{
				TripOrder order = VtcApp.TripOrders.GetOrderWithId(orderId);
				if (order == null) return;

				if (PaymentTimer != null) PaymentTimer.Stop();

				PaymentTimer = new Timer(Settings.PaymentTimerDelay);
				PaymentTimer.AutoReset = false;
				PaymentTimer.Elapsed += delegate (object sender, ElapsedEventArgs e)
				{
					if (order.Status == "10" || 
						(order.Status == "12" && order.PaymentStatus == PaymentStatusEnum.NoPayment)
					) 
					{
						return;
					}

					UpdateRequest updateRequest = new UpdateRequest ();
					updateRequest.SetOrder(order.RemoteId);
					VtcAPI.Update (updateRequest,
						// Called on success
						delegate(int requestId, UpdateResponse updateResponse)
						{
							if (updateResponse == null || updateResponse.SubmittedOrder == null) return;
							order.UpdateFromOther(updateResponse.SubmittedOrder);
							DataManager.OrderHasChanged(order);

							if (order.Status == "10" || 
								(order.Status == "12" && order.PaymentStatus == PaymentStatusEnum.NoPayment)
							) 
							{
								return;
							}
							if (PaymentTimerElapsedWithActionNeeded != null) PaymentTimerElapsedWithActionNeeded(order);
						}, 
						// Called on failure
						delegate (int requestId, HttpStatusCode? statusCode, int code)
						{
							Console.WriteLine ("VtcApp.UserDriver.PaymentTimer.Elapsed ERROR : " + statusCode + " : " + code);
						}
					);
				};
				PaymentTimer.Start ();
			}
			#endregion
		}
	}
}
