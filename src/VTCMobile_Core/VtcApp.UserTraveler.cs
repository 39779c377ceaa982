/*
 * Traveler-side helpers: placing a new trip order, choosing the name shown for a driver, and
 * applying the live driver positions pushed by notifications to the running order.
 */
using System;

namespace VTCMobile_Core
{
	public static partial class VtcApp
	{
		public static class UserTraveler
		{
			#region Requests

			/// <summary>
			/// The order is stamped with the current time and status "0" (DispatchPending) before
			/// sending, and the server's copy becomes the running order. Application code 422 maps
			/// to DelayMinimumReservationViolation.
			/// </summary>
			public static RestRequest RequestOrderCreation(
				TripOrder order,
				string promoCode,
				Action onSuccess,
				Action<OperationError> onError
			)
			{
				if (order == null)
				{
					onError(OperationError.Unspecified);
					return null;
				}

				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(OperationError.NoNetwork);
					return null;
				}

				order.Date = DateTimeOffset.Now;
				order.Status = "0";

				return VtcAPI.OrderTrip(
					order,
					promoCode,
					delegate (int requestId, TripOrder updatedOrder, int? id, string validationCode, DateTimeOffset? date)
					{
						VtcApp.TripOrders.UpdateCurrentUserRunningOrder(updatedOrder);
						onSuccess?.Invoke();
					},
					delegate (int requestId, System.Net.HttpStatusCode? status, int code)
					{
						OperationError operationError = OperationError.Unspecified;
						if (code == 422) operationError = OperationError.DelayMinimumReservationViolation;
						onError?.Invoke(operationError);
					}
				);
			}
			#endregion

			#region Helper functions

			/// <summary>
			/// A nickname wins over the first name, which gets its first letter upper-cased.
			/// </summary>
			public static string GetDriverDisplayName(Driver driver)
			{
				if (driver == null) return null;
				if (!String.IsNullOrWhiteSpace(driver.Nickname)) return driver.Nickname;
				if (!String.IsNullOrWhiteSpace(driver.FirstName)) return CoreUtils.Strings.UcFirst(driver.FirstName);
				return null;
			}
			#endregion

			#region Driver tracking

			public static void ReceiveDriverPositionUpdate(int orderId, double latitude, double longitude, DateTimeOffset date)
			{
				TripOrder order = VtcApp.TripOrders.GetCurrentUserRunningOrder();
				// Applies only to the running order with this id and a driver. Positions older
				// than the stored one are dropped, so a late notification cannot roll the stored
				// position back; for example, with a stored time of t=105, an update at t=103 is
				// ignored.
				if (order != null && orderId == order.RemoteId && order.Driver != null && (order.Driver.PositionDate == null || date >= order.Driver.PositionDate)) 
				{
					order.Driver.PositionDate = date;
					order.Driver.PositionLatitude = latitude;
					order.Driver.PositionLongitude = longitude;		
					DataManager.OrderHasChanged(order);
				}
			}
			#endregion
		}
	}
}
