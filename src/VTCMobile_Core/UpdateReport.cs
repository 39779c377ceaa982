using System;
using System.Collections.Generic;

namespace VTCMobile_Core
{
    /// <summary>
    /// Changes found in one update that passengers and drivers are told about. A null flag means
    /// nothing was reported.
    /// </summary>
    public class UpdateReport
    {
        // USER PROPOSITIONS

        // Traveler proposition status
        public Boolean? TravelerHasPendingConfirmation;

        // The following reports are valid only if TravelerHasPendingConfirmation is true
        public int? TravelerPendingConfirmationPropositionId; // Indicates whether the proposition id changed
        /// <summary>
        /// Read this only when TravelerHasPendingConfirmation is true.
        /// </summary>
        public TripOrder TravelerPendingConfirmationTripOrder;
        public TimeSpan? TravelerPendingConfirmationPickupDelay; // Indicates whether the pickup delay changed
        public DateTimeOffset? TravelerPendingConfirmationPickupTime; // Indicates whether the pickup time changed
        public double? TravelerPendingConfirmationEstimatedPrice; // Indicates whether the estimated price changed
        public VehicleCategory TravelerPendingConfirmationVehicle; // Indicates whether the vehicle changed
        public Boolean? TravelerPendingConfirmationPromoCodeApplied; // Indicates whether the promo code was applied (or unapplied) on this proposal
        public double? TravelerPendingConfirmationPromoCodeTotalBeforeDiscount; // Indicates the total price before promo code


        // Traveler running order status
        // Those flags are set to "true" when the running order confirms with no driver found
        public Boolean? TravelerRunningOrderDispatchFailed;

        // Those flags are set to "true" when the running order have status updates and the driver is waiting
        public Boolean? TravelerRunningOrderDriverIsWaiting;

        // Those flags are set to "true" when the traveler running order is cancelled
        public Boolean? TravelerRunningOrderCancelled; // A traveler cancelled reservation is always added to the list "TravelerCancelledReservations"
        public Boolean? TravelerRunningOrderCancelledByDriver; // Traveler running order is automatically cancelled by driver

        // Traveler order validation status
        // The following reports are valid only if TravelerHasPendingValidation is true
        public Boolean? TravelerHasPendingValidation;
        /// <summary>
        /// Read this only when TravelerHasPendingValidation is true.
        /// </summary>
        public TripOrder TravelerPendingValidationTripOrder;

        /// <summary>
        /// Starts empty and is never null unless it is reassigned.
        /// </summary>
        public List<TripOrder> TravelerCancelledReservations = new List<TripOrder>(); // All canceled / triggered reservations

        // DRIVER PROPOSITIONS

        // Driver running order status
        // Those flags are set to "true" when the running order confirms
        public Boolean? DriverRunningOrderConfirmed;

        // Those flags are set to "true" when the next order might be confirmed on the remaining running order time
        public Boolean? DriverNextOrderConfirmed;

        // Those flags are set to "true" when the driver running order is cancelled
        public Boolean? DriverRunningOrderCancelled;
        public Boolean? DriverRunningOrderCancelledByTraveler;
        public Boolean? DriverRunningOrderManuallyTerminated;

        // Those flags are set to "true" when the driver next order is cancelled
        public Boolean? DriverNextOrderCancelled; 
        public Boolean? DriverNextOrderCancelledByTraveler;
        public Boolean? DriverNextOrderManuallyTerminated;

        // Driver proposition status

        // Those flags / fields are used when driver must answer specific proposition
        public Boolean? DriverHasPendingResponse;

        // The following reports are valid only if DriverHasPendingResponse is true
        public int? DriverPendingResponsePropositionId;
        /// <summary>
        /// Like the fields below it, this is valid only when DriverHasPendingResponse is true.
        /// </summary>
        public TripOrder DriverPendingResponseTripOrder;
        public TimeSpan? DriverPendingResponsePickupDelay;
        public DateTimeOffset? DriverPendingResponsePickupTime;
        public double? DriverPendingResponsePrice;
        public Boolean? DriverPendingResponsePromoCodeApplied; // Indicates whether the promo code was applied (or unapplied) on this proposal
        public double? DriverPendingResponsePromoCodeTotalBeforeDiscount; // Indicates whether the total price before promo code change on this proposal

        // Those reports are valid while the drivers app is open
        public TripOrder DriverPassedOrderValidatedByTraveler;
        /// <summary>
        /// Each of these passed-order reports is null when there is no such event.
        /// </summary>
        public TripOrder DriverPassedOrderValidatedByTravelerWithPaymentSuccess;
        public TripOrder DriverPassedOrderValidatedByTravelerWithPaymentError;
        public TripOrder DriverPassedOrderContestedByTraveler;

        /// <summary>
        /// These lists start empty. DriverNewReservation stays null when there is no new
        /// reservation.
        /// </summary>
        public List<TripOrder> DriverUnassignedReservations = new List<TripOrder>(); // Contains all un assigned / foreign reservations
        public List<TripOrder> DriverCancelledReservations = new List<TripOrder>(); // Contains all driver cancelled / triggered reservations
        public TripOrder DriverNewReservation; // Contains driver new reservation
    }
}
