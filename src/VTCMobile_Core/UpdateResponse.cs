/*
 * Parses the JSON body of an update reply into a flat set of public fields that callers read
 * directly. FromJsonContent walks the optional "submitted" and "actual" sections and copies each
 * key only when it is present, non-null and of the expected JSON type. Nested orders, profiles,
 * vehicles and order arrays are parsed by the FromJsonObject and FromJsonArray methods of their
 * own types. Pickup times are first built from a bare timestamp with a zero offset. Once both
 * sections are read, the separately sent time-zone offsets are applied to them.
 */
using System;
using System.Collections.Generic;
using System.Json;

namespace VTCMobile_Core
{
    public class UpdateResponse
    {
        /// <summary>
        /// The Submitted fields hold what the reply reports under "submitted"; each stays null when
        /// its key is absent or has the wrong type.
        /// </summary>
        public TripOrder SubmittedOrder;
        public TripOrder SubmittedRunningOrder;
        public TripOrder SubmittedNextOrder;
        /// <summary>
        /// These three hold the booleans found under submitted.pending_confirmation,
        /// pending_validation and pending_response; null means the reply carried no boolean there.
        /// </summary>
        public bool? SubmittedPendingConfirmationStillValid;
        public bool? SubmittedPendingValidationStillValid;
        public bool? SubmittedPendingResponseStillValid;

        /// <summary>
        /// The Actual fields hold what the reply reports under "actual".
        /// </summary>
        public Traveler ActualTravelerProfile;
        public Driver ActualDriverProfile;
        public TripOrder ActualRunningOrder;
        public TripOrder ActualNextOrder;
        /// <summary>
        /// Both lists start empty, so a reply without "reservations" or "passed_orders" leaves
        /// callers an empty list rather than null; a present array replaces the list entirely.
        /// </summary>
        public List<TripOrder> ActualUpcomingReservations = new List<TripOrder>();
        /// <summary>
        /// Filled from the "passed_orders" array of the "actual" section.
        /// </summary>
        public List<TripOrder> MissingTripOrders = new List<TripOrder>();
        /// <summary>
        /// The ActualPendingConfirmation fields come from actual.pending_confirmation; any one of
        /// them can be null on its own when its key is missing.
        /// </summary>
        public int? ActualPendingConfirmationPropositionId;
        public TripOrder ActualPendingConfirmationTripOrder;
        /// <summary>
        /// Built from a whole number of seconds, so 300 in the reply becomes five minutes.
        /// </summary>
        public TimeSpan? ActualPendingConfirmationPickupDelay;
        /// <summary>
        /// Holds the timestamp with the pending_confirmation pickup_time_tz offset applied at the
        /// end of parsing, not the raw zero-offset value.
        /// </summary>
        public DateTimeOffset? ActualPendingConfirmationPickupTime;
        public double? ActualPendingConfirmationEstimatedPrice;
        public VehicleCategory ActualPendingConfirmationVehicle;
        public bool? ActualPendingConfirmationPromoCodeApplied;
        public double? ActualPendingConfirmationPromoCodeTotalBeforeDiscount;
        /// <summary>
        /// The ActualPendingResponse fields mirror the pending-confirmation ones, but they are read
        /// from actual.pending_response.
        /// </summary>
        public int? ActualPendingResponsePropositionId;
        public TripOrder ActualPendingResponseTripOrder;
        public TimeSpan? ActualPendingResponsePickupDelay;
        public DateTimeOffset? ActualPendingResponsePickupTime;
        /// <summary>
        /// Read from the "estimated_price" key of pending_response, even though the field is named
        /// Price.
        /// </summary>
        public double? ActualPendingResponsePrice;
        public bool? ActualPendingResponsePromoCodeApplied;
        public double? ActualPendingResponsePromoCodeTotalBeforeDiscount;
        /// <summary>
        /// Only the "trip" object of actual.pending_validation is read.
        /// </summary>
        public TripOrder ActualPendingValidationTripOrder;

        public UpdateResponse()
        {
        }

        /// <summary>
        /// Expects a non-null root object. Each nested read repeats the same guard of key present,
        /// value non-null and JsonType matching before the cast, so a missing or mistyped key
        /// leaves its field at its default instead of throwing.
        /// </summary>
        public static UpdateResponse FromJsonContent(JsonObject jsonObject)
        {
            UpdateResponse ret = new UpdateResponse();

            {
                // Offsets are collected here instead of being applied on the spot, so they can be
                // applied to the pickup times after both sections have been parsed.
                int? ActualPendingConfirmationPickupTime_tz = null;
                int? ActualPendingResponsePickupTime_tz = null;
                JsonValue jsonValue;
                JsonValue jsonSubValue;

                // The "submitted" section is optional, and when it is not an object, every
                // Submitted field stays null.
                if (jsonObject.ContainsKey("submitted") && jsonObject["submitted"] != null && jsonObject["submitted"].JsonType == JsonType.Object)
                {
                    if (jsonObject["submitted"].ContainsKey("pending_confirmation") && jsonObject["submitted"]["pending_confirmation"] != null && jsonObject["submitted"]["pending_confirmation"].JsonType == JsonType.Boolean)
                    {
                        ret.SubmittedPendingConfirmationStillValid = (bool)jsonObject["submitted"]["pending_confirmation"];
                    }

                    if (jsonObject["submitted"].ContainsKey("pending_response") && jsonObject["submitted"]["pending_response"] != null && jsonObject["submitted"]["pending_response"].JsonType == JsonType.Boolean)
                    {
                        ret.SubmittedPendingResponseStillValid = (bool)jsonObject["submitted"]["pending_response"];
                    }

                    if (jsonObject["submitted"].ContainsKey("pending_validation") && jsonObject["submitted"]["pending_validation"] != null && jsonObject["submitted"]["pending_validation"].JsonType == JsonType.Boolean)
                    {
                        ret.SubmittedPendingValidationStillValid = (bool)jsonObject["submitted"]["pending_validation"];
                    }

                    if (jsonObject["submitted"].ContainsKey("order") && jsonObject["submitted"]["order"] != null && jsonObject["submitted"]["order"].JsonType == JsonType.Object)
                    {
                        // Parsing of the order contents is delegated to TripOrder.FromJsonObject;
                        // only the JSON type is checked here.
                        ret.SubmittedOrder = TripOrder.FromJsonObject((JsonObject)jsonObject["submitted"]["order"]);
                    }

                    if (jsonObject["submitted"].ContainsKey("running_order") && jsonObject["submitted"]["running_order"] != null && jsonObject["submitted"]["running_order"].JsonType == JsonType.Object)
                    {
                        ret.SubmittedRunningOrder = TripOrder.FromJsonObject((JsonObject)jsonObject["submitted"]["running_order"]);
                    }

                    if (jsonObject["submitted"].ContainsKey("next_order") && jsonObject["submitted"]["next_order"] != null && jsonObject["submitted"]["next_order"].JsonType == JsonType.Object)
                    {
                        ret.SubmittedNextOrder = TripOrder.FromJsonObject((JsonObject)jsonObject["submitted"]["next_order"]);
                    }
                }

                // The "actual" section is read independently of "submitted", so either one can be
                // present without the other.
                if (jsonObject.ContainsKey("actual") && jsonObject["actual"] != null && jsonObject["actual"].JsonType == JsonType.Object)
                {
                    if (jsonObject["actual"].ContainsKey("traveler_profile") && jsonObject["actual"]["traveler_profile"] != null && jsonObject["actual"]["traveler_profile"].JsonType == JsonType.Object)
                    {
                        ret.ActualTravelerProfile = Traveler.FromJsonObject((JsonObject)jsonObject["actual"]["traveler_profile"]);
                    }

                    if (jsonObject["actual"].ContainsKey("driver_profile") && jsonObject["actual"]["driver_profile"] != null && jsonObject["actual"]["driver_profile"].JsonType == JsonType.Object)
                    {
                        ret.ActualDriverProfile = Driver.FromJsonObject((JsonObject)jsonObject["actual"]["driver_profile"]);
                    }

                    if (jsonObject["actual"].ContainsKey("running_order") && jsonObject["actual"]["running_order"] != null && jsonObject["actual"]["running_order"].JsonType == JsonType.Object)
                    {
                        ret.ActualRunningOrder = TripOrder.FromJsonObject((JsonObject)jsonObject["actual"]["running_order"]);
                    }

                    if (jsonObject["actual"].ContainsKey("next_order") && jsonObject["actual"]["next_order"] != null && jsonObject["actual"]["next_order"].JsonType == JsonType.Object)
                    {
                        ret.ActualNextOrder = TripOrder.FromJsonObject((JsonObject)jsonObject["actual"]["next_order"]);
                    }

                    if (jsonObject["actual"].ContainsKey("reservations") && jsonObject["actual"]["reservations"] != null && jsonObject["actual"]["reservations"].JsonType == JsonType.Array)
                    {
                        // The array is handed to TripOrder.FromJsonArray, and the list it returns
                        // becomes the field.
                        ret.ActualUpcomingReservations = TripOrder.FromJsonArray((JsonArray)jsonObject["actual"]["reservations"]);
                    }

                    if (jsonObject["actual"].ContainsKey("passed_orders") && jsonObject["actual"]["passed_orders"] != null && jsonObject["actual"]["passed_orders"].JsonType == JsonType.Array)
                    {
                        ret.MissingTripOrders = TripOrder.FromJsonArray((JsonArray)jsonObject["actual"]["passed_orders"]);
                    }

                    if (jsonObject["actual"].ContainsKey("pending_confirmation") && jsonObject["actual"]["pending_confirmation"] != null && jsonObject["actual"]["pending_confirmation"].JsonType == JsonType.Object)
                    {
                        if (jsonObject["actual"]["pending_confirmation"].ContainsKey("proposition_id") && jsonObject["actual"]["pending_confirmation"]["proposition_id"] != null && jsonObject["actual"]["pending_confirmation"]["proposition_id"].JsonType == JsonType.Number)
                        {
                            ret.ActualPendingConfirmationPropositionId = (int)jsonObject["actual"]["pending_confirmation"]["proposition_id"];
                        }

                        if (jsonObject["actual"]["pending_confirmation"].ContainsKey("trip") && jsonObject["actual"]["pending_confirmation"]["trip"] != null && jsonObject["actual"]["pending_confirmation"]["trip"].JsonType == JsonType.Object)
                        {
                            ret.ActualPendingConfirmationTripOrder = TripOrder.FromJsonObject((JsonObject)jsonObject["actual"]["pending_confirmation"]["trip"]);
                        }

                        if (jsonObject["actual"]["pending_confirmation"].ContainsKey("pickup_delay") && jsonObject["actual"]["pending_confirmation"]["pickup_delay"] != null && jsonObject["actual"]["pending_confirmation"]["pickup_delay"].JsonType == JsonType.Number)
                        {
                            // The number is cast to int before the conversion, so the delay is
                            // taken as whole seconds.
                            ret.ActualPendingConfirmationPickupDelay = TimeSpan.FromSeconds((int)jsonObject["actual"]["pending_confirmation"]["pickup_delay"]);
                        }

                        if (jsonObject["actual"]["pending_confirmation"].ContainsKey("pickup_time") && jsonObject["actual"]["pending_confirmation"]["pickup_time"] != null && jsonObject["actual"]["pending_confirmation"]["pickup_time"].JsonType == JsonType.Number)
                        {
                            // The timestamp is turned into a DateTimeOffset with offset 0 here.
                            // The real offset is applied later from pickup_time_tz, which may be
                            // present without pickup_time or the other way round.
                            ret.ActualPendingConfirmationPickupTime = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["actual"]["pending_confirmation"]["pickup_time"], 0);
                        }

                        if (jsonObject["actual"]["pending_confirmation"].ContainsKey("pickup_time_tz") && jsonObject["actual"]["pending_confirmation"]["pickup_time_tz"] != null && jsonObject["actual"]["pending_confirmation"]["pickup_time_tz"].JsonType == JsonType.Number)
                        {
                            // Kept in a local variable for the final adjustment.
                            ActualPendingConfirmationPickupTime_tz = (int)jsonObject["actual"]["pending_confirmation"]["pickup_time_tz"];
                        }

                        if (jsonObject["actual"]["pending_confirmation"].ContainsKey("estimated_price") && jsonObject["actual"]["pending_confirmation"]["estimated_price"] != null && jsonObject["actual"]["pending_confirmation"]["estimated_price"].JsonType == JsonType.Number)
                        {
                            ret.ActualPendingConfirmationEstimatedPrice = (double)jsonObject["actual"]["pending_confirmation"]["estimated_price"];
                        }

                        if (jsonObject["actual"]["pending_confirmation"].ContainsKey("vehicle") && jsonObject["actual"]["pending_confirmation"]["vehicle"] != null && jsonObject["actual"]["pending_confirmation"]["vehicle"].JsonType == JsonType.Object)
                        {
                            ret.ActualPendingConfirmationVehicle = VehicleCategory.FromJsonObject((JsonObject)jsonObject["actual"]["pending_confirmation"]["vehicle"]);
                        }

                        // The promo_code block is read through CoreUtils.TryGetJsonValue with the
                        // expected type, and each result is null-checked before it is cast. This
                        // covers the same missing-key and wrong-type cases as the explicit guards.
                        jsonValue = CoreUtils.TryGetJsonValue(jsonObject["actual"]["pending_confirmation"], "promo_code", JsonType.Object);
                        if (jsonValue != null)
                        {
                            // jsonSubValue is reused for both promo-code keys, so each lookup is
                            // checked right after it is assigned.
                            jsonSubValue = CoreUtils.TryGetJsonValue(jsonValue, "applied", JsonType.Boolean);
                            if (jsonSubValue != null)
                            {
                                ret.ActualPendingConfirmationPromoCodeApplied = (bool)jsonSubValue;
                            }
                            jsonSubValue = CoreUtils.TryGetJsonValue(jsonValue, "total_before_discount", JsonType.Number);
                            if (jsonSubValue != null)
                            {
                                ret.ActualPendingConfirmationPromoCodeTotalBeforeDiscount = (double)jsonSubValue;
                            }
                        }
                    }

                    if (jsonObject["actual"].ContainsKey("pending_response") && jsonObject["actual"]["pending_response"] != null && jsonObject["actual"]["pending_response"].JsonType == JsonType.Object)
                    {
                        if (jsonObject["actual"]["pending_response"].ContainsKey("proposition_id") && jsonObject["actual"]["pending_response"]["proposition_id"] != null && jsonObject["actual"]["pending_response"]["proposition_id"].JsonType == JsonType.Number)
                        {
                            // Proposition ids are cast from JSON numbers to int.
                            ret.ActualPendingResponsePropositionId = (int)jsonObject["actual"]["pending_response"]["proposition_id"];
                        }

                        if (jsonObject["actual"]["pending_response"].ContainsKey("trip") && jsonObject["actual"]["pending_response"]["trip"] != null && jsonObject["actual"]["pending_response"]["trip"].JsonType == JsonType.Object)
                        {
                            ret.ActualPendingResponseTripOrder = TripOrder.FromJsonObject((JsonObject)jsonObject["actual"]["pending_response"]["trip"]);
                        }

                        if (jsonObject["actual"]["pending_response"].ContainsKey("pickup_delay") && jsonObject["actual"]["pending_response"]["pickup_delay"] != null && jsonObject["actual"]["pending_response"]["pickup_delay"].JsonType == JsonType.Number)
                        {
                            ret.ActualPendingResponsePickupDelay = TimeSpan.FromSeconds((int)jsonObject["actual"]["pending_response"]["pickup_delay"]);
                        }

                        if (jsonObject["actual"]["pending_response"].ContainsKey("pickup_time") && jsonObject["actual"]["pending_response"]["pickup_time"] != null && jsonObject["actual"]["pending_response"]["pickup_time"].JsonType == JsonType.Number)
                        {
                            // As with pending_confirmation, the offset is applied only after
                            // parsing, using pickup_time_tz.
                            ret.ActualPendingResponsePickupTime = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["actual"]["pending_response"]["pickup_time"], 0);
                        }

                        if (jsonObject["actual"]["pending_response"].ContainsKey("pickup_time_tz") && jsonObject["actual"]["pending_response"]["pickup_time_tz"] != null && jsonObject["actual"]["pending_response"]["pickup_time_tz"].JsonType == JsonType.Number)
                        {
                            ActualPendingResponsePickupTime_tz = (int)jsonObject["actual"]["pending_response"]["pickup_time_tz"];
                        }

                        if (jsonObject["actual"]["pending_response"].ContainsKey("estimated_price") && jsonObject["actual"]["pending_response"]["estimated_price"] != null && jsonObject["actual"]["pending_response"]["estimated_price"].JsonType == JsonType.Number)
                        {
                            ret.ActualPendingResponsePrice = (double)jsonObject["actual"]["pending_response"]["estimated_price"];
                        }

                        // jsonValue is reassigned here, so the value from the pending_confirmation
                        // promo code is no longer used.
                        jsonValue = CoreUtils.TryGetJsonValue(jsonObject["actual"]["pending_response"], "promo_code", JsonType.Object);
                        if (jsonValue != null)
                        {
                            jsonSubValue = CoreUtils.TryGetJsonValue(jsonValue, "applied", JsonType.Boolean);
                            if (jsonSubValue != null)
                            {
                                ret.ActualPendingResponsePromoCodeApplied = (bool)jsonSubValue;
                            }
                            jsonSubValue = CoreUtils.TryGetJsonValue(jsonValue, "total_before_discount", JsonType.Number);
                            if (jsonSubValue != null)
                            {
                                ret.ActualPendingResponsePromoCodeTotalBeforeDiscount = (double)jsonSubValue;
                            }
                        }
                    }

                    if (jsonObject["actual"].ContainsKey("pending_validation") && jsonObject["actual"]["pending_validation"] != null && jsonObject["actual"]["pending_validation"].JsonType == JsonType.Object)
                    {
                        if (jsonObject["actual"]["pending_validation"].ContainsKey("trip") && jsonObject["actual"]["pending_validation"]["trip"] != null && jsonObject["actual"]["pending_validation"]["trip"].JsonType == JsonType.Object)
                        {
                            ret.ActualPendingValidationTripOrder = TripOrder.FromJsonObject((JsonObject)jsonObject["actual"]["pending_validation"]["trip"]);
                        }
                    }
                }

                // Both adjustments run unconditionally, so CoreUtils.Date.ApplyDateTimeOffset also
                // gets null times or null offsets when the reply omitted them.
                ret.ActualPendingConfirmationPickupTime = CoreUtils.Date.ApplyDateTimeOffset(ret.ActualPendingConfirmationPickupTime, ActualPendingConfirmationPickupTime_tz);
                ret.ActualPendingResponsePickupTime = CoreUtils.Date.ApplyDateTimeOffset(ret.ActualPendingResponsePickupTime, ActualPendingResponsePickupTime_tz);
            }

            return ret;
        }
    }
}
