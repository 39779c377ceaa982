/*
 * Models one trip order as a flat record that is filled from a server JSON object, stored locally
 * through SQLite attributes, and merged with fresher copies of itself. FromJsonObject reads the
 * nested JSON sections into flat properties and then calls ApplyDateTimeOffsets, which combines
 * each date with its companion _tz minute offset; UpdateDateTimeOffsets goes the other way and
 * refreshes the _tz values from the dates. UpdateFromOther merges another instance into this one,
 * keeping most current values wherever the incoming one is null. Status is a short string code
 * changed through SetStatus and the lifecycle helpers; each SetStatus call and each non-null merge
 * ends in OnStatusChanged, which clears RegisteredManualValidation unless the status is "6".
 * Static tables translate between the string or integer codes and the TripState,
 * TripCancellationCause and PaymentStatusEnum enums.
 */
using System;
using System.Json;
using System.Collections.Generic;

namespace VTCMobile_Core
{
    /// <summary>
    /// Holds the stored columns and several computed views (DisplayDate, RealOrPlannedStartDate,
    /// PlannedStartDate, RealOrPlannedEndDate, RealOrPlannedDuration). Each view finds a best-known
    /// value by falling back from real data to promised, reserved or estimated data, and returns
    /// null when none is present.
    /// </summary>
    public class TripOrder
    {
        /// <summary>
        /// Starts the listed fields empty so a JSON parse or a merge can tell "not provided" apart
        /// from a real value. PaymentStatus starts as Undefined because the enum is not nullable,
        /// and RegisteredManualValidation starts as false. Properties not listed here, such as
        /// PaidByCard, StartDateReserved or the measured distances, are nullable and so are null by
        /// default anyway.
        /// </summary>
        public TripOrder ()
        {
            LocalId = null;
            RemoteId = null;
            Status = null;
            CancellationCause = null;
            PaymentStatus = PaymentStatusEnum.Undefined;
            Date = null;
            Date_tz = null;
            DriverAffectationDate = null;
            DriverAffectationDate_tz = null;
            StartAddressLabel = null;
            StartAddressNumber = null;
            StartAddressRoad = null;
            StartAddressPostCode = null;
            StartAddressCity = null;
            StartAddressCountry = null;
            StartLatitude = null;
            StartLongitude = null;
            StartDatePromised = null;
            StartDatePromised_tz = null;
            StartDateReal = null;
            StartDateReal_tz = null;
            EndAddressLabel = null;
            EndAddressNumber = null;
            EndAddressRoad = null;
            EndAddressPostCode = null;
            EndAddressCity = null;
            EndAddressCountry = null;
            EndLatitude = null;
            EndLongitude = null;
            EndDateReal = null;
            EndDateReal_tz = null;
            Passengers = null;
            Luggage = null;
            Geometry = null;
            DistanceEstimated = null;
            DistanceRealDay = null;
            DistanceRealNight = null;
            DurationEstimated = null;
            DurationRealDay = null;
            DurationRealNight = null;
            WaitStartDateReal = null;
            WaitStartDateReal_tz = null;
            WaitStartDate = null;
            WaitStartDate_tz = null;
            WaitTimeReal = null;
            Price = null;
            PriceBase = null;
            PriceDistanceDay = null;
            PriceDistanceNight = null;
            PriceDurationDay = null;
            PriceDurationNight = null;
            PriceWaiting = null;
            PriceToll = null;
            PriceTollEstimated = null;
            PriceSurcharge = null;
            PriceDiscount = null;
            PriceTotal = null;
            PriceTotalEstimated = null;
            ValidationCode = null;
            ValidationCodeDriver = null;
            ValidationDriverDate = null;
            ValidationDriverDate_tz = null;
            ValidationDriverNumber = null;
            ValidationTravelerDate = null;
            ValidationTravelerDate_tz = null;
            ValidationTravelerComment = null;
            ValidationTravelerManual = null;
            Traveler = null;
            Traveler_fk = null;
            Driver = null;
            Driver_fk = null;
            RequestedVehicleCategory = null;
            RequestedVehicleCategory_fk = null;
            RegisteredManualValidation = false;
        }

        /// <summary>
        /// Local database key, filled by SQLite's auto-increment on insert. It is kept separate
        /// from RemoteId, which only FromJsonObject sets, from the server "id". UpdateFromOther
        /// copies neither key, so a merge never changes which row or which server record this
        /// instance stands for.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int? LocalId
        {
            get;
            set;
        }

        /// <summary>
        /// Server-side identifier read from the JSON "id" number; stays null for an order built
        /// without one.
        /// </summary>
        public int? RemoteId
        {
            get;
            set;
        }

        /// <summary>
        /// Two characters are enough for every code this class writes, from "1" to "12". The value
        /// is kept as a string. StateForCode recognises only "1" to "5" and "8", so any other code
        /// reads back as TripState.Undefined. Prefer SetStatus to assigning this directly, because
        /// the setter alone does not run OnStatusChanged.
        /// </summary>
        [SQLite.MaxLength(2)]
        public string Status
        {
            get;
            set;
        }

        /// <summary>
        /// Integer code that comes from CancellationCauseCodeForCause or from the JSON
        /// "cancellation_cause". CancellationCauseForCode turns it back into the enum and treats
        /// null or unknown codes as Undefined.
        /// </summary>
        public int? CancellationCause
        {
            get;
            set;
        }

        /// <summary>
        /// Unlike most fields, this is never null. JSON values go through ParsePaymentStatus, and
        /// UpdateFromOther overwrites it without a null check, so merging an instance parsed
        /// without "payment_status" resets this to Undefined.
        /// </summary>
        public PaymentStatusEnum PaymentStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Read only from a JSON boolean. UpdateFromOther copies it unconditionally, so a null in
        /// the incoming order clears it here.
        /// </summary>
        public bool? PaidByCard
        {
            get;
            set;
        }

        /// <summary>
        /// Parsed from the top-level "date" number. DisplayDate falls back to it last, when no
        /// real, promised or reserved start date is known.
        /// </summary>
        public DateTimeOffset? Date
        {
            get;
            set;
        }

        /// <summary>
        /// Offset in minutes for Date. UpdateDateTimeOffsets writes Offset.TotalMinutes here, for
        /// example 120 for a +02:00 date, and ApplyDateTimeOffsets reads it back. Every other _tz
        /// property is paired with its date in the same way.
        /// </summary>
        public int? Date_tz
        {
            get;
            set;
        }

        /// <summary>
        /// Parsed from "driver_affectation_date" together with its own _tz key. A merge replaces it
        /// only with a non-null value.
        /// </summary>
        public DateTimeOffset? DriverAffectationDate
        {
            get;
            set;
        }

        public int? DriverAffectationDate_tz
        {
            get;
            set;
        }

        /// <summary>
        /// Takes the first non-null value in the chain StartDateReal, StartDatePromised,
        /// StartDateReserved, Date. For an order that has only Date and StartDateReserved, the
        /// reserved start is shown; an order with none of the four gives null.
        /// </summary>
        public DateTimeOffset? DisplayDate
        {
            get => RealOrPlannedStartDate ?? Date;
        }

        [SQLite.MaxLength(255)]
        public string StartAddressLabel
        {
            get;
            set;
        }

        /// <summary>
        /// Column limits are ten characters for the street number and postcode and 255 for the
        /// label, road, city and country. The same limits apply to the end address.
        /// </summary>
        [SQLite.MaxLength(10)]
        public string StartAddressNumber
        {
            get;
            set;
        }

        [SQLite.MaxLength(255)]
        public string StartAddressRoad
        {
            get;
            set;
        }

        [SQLite.MaxLength(10)]
        public string StartAddressPostCode
        {
            get;
            set;
        }

        [SQLite.MaxLength(255)]
        public string StartAddressCity
        {
            get;
            set;
        }

        [SQLite.MaxLength(255)]
        public string StartAddressCountry
        {
            get;
            set;
        }

        /// <summary>
        /// Coordinates come as JSON numbers placed directly under "start", not under "address", and
        /// are cast to double.
        /// </summary>
        public double? StartLatitude
        {
            get;
            set;
        }

        public double? StartLongitude
        {
            get;
            set;
        }

        /// <summary>
        /// SQLite.Ignore keeps this object out of the table. No method in this class fills it from
        /// the address fields, and UpdateFromOther does not copy it.
        /// </summary>
        [SQLite.Ignore]
        public Place StartPlace
        {
            get;
            set;
        }

        /// <summary>
        /// Lowest-priority start time in PlannedStartDate. UpdateFromOther copies it and its offset
        /// even when they are null, so a merge can clear a reserved start.
        /// </summary>
        public DateTimeOffset? StartDateReserved
        {
            get;
            set;
        }

        public int? StartDateReserved_tz
        {
            get;
            set;
        }

        /// <summary>
        /// Takes priority over StartDateReserved in PlannedStartDate. A merge replaces it only with
        /// a non-null value, so once known it survives merges that lack it.
        /// </summary>
        public DateTimeOffset? StartDatePromised
        {
            get;
            set;
        }

        public int? StartDatePromised_tz
        {
            get;
            set;
        }

        /// <summary>
        /// Highest priority in RealOrPlannedStartDate and so in DisplayDate. UpdateFromOther copies
        /// it unconditionally, so the incoming order decides whether the trip has a real start.
        /// </summary>
        public DateTimeOffset? StartDateReal
        {
            get;
            set;
        }

        public int? StartDateReal_tz
        {
            get;
            set;
        }

        /// <summary>
        /// Prefers the real start, then whatever PlannedStartDate yields, and otherwise returns
        /// null. Both DisplayDate and RealOrPlannedEndDate build on this value.
        /// </summary>
        public DateTimeOffset? RealOrPlannedStartDate
        {
            get
            {
                if (StartDateReal != null)
                {
                    return StartDateReal;
                }
                else if (PlannedStartDate != null)
                {
                    return PlannedStartDate;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A promised start overrides the reserved one. With reserved 10:00 and promised 10:15 this
        /// returns 10:15; with only reserved 10:00 it returns 10:00.
        /// </summary>
        public DateTimeOffset? PlannedStartDate
        {
            get
            {
                if (StartDatePromised != null)
                {
                    return StartDatePromised;
                }
                else if (StartDateReserved != null)
                {
                    return StartDateReserved;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The end address mirrors the start address in column lengths and null-skipping merge. It
        /// is read from "end"/"address" in the JSON.
        /// </summary>
        [SQLite.MaxLength(255)]
        public string EndAddressLabel
        {
            get;
            set;
        }
        [SQLite.MaxLength(10)]
        public string EndAddressNumber
        {
            get;
            set;
        }

        [SQLite.MaxLength(255)]
        public string EndAddressRoad
        {
            get;
            set;
        }

        [SQLite.MaxLength(10)]
        public string EndAddressPostCode
        {
            get;
            set;
        }

        [SQLite.MaxLength(255)]
        public string EndAddressCity
        {
            get;
            set;
        }

        [SQLite.MaxLength(255)]
        public string EndAddressCountry
        {
            get;
            set;
        }

        public double? EndLatitude
        {
            get;
            set;
        }

        public double? EndLongitude
        {
            get;
            set;
        }

        /// <summary>
        /// Not stored by SQLite, not set from the end address fields, and not copied by
        /// UpdateFromOther.
        /// </summary>
        [SQLite.Ignore]
        public Place EndPlace
        {
            get;
            set;
        }

        /// <summary>
        /// The only stored end time; there is no reserved or promised end. Estimated ends are
        /// derived in RealOrPlannedEndDate instead. UpdateFromOther copies this and its offset
        /// unconditionally, so a merge can also clear them.
        /// </summary>
        public DateTimeOffset? EndDateReal
        {
            get;
            set;
        }

        public int? EndDateReal_tz
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the real end if known. Otherwise it adds RealOrPlannedDuration to
        /// RealOrPlannedStartDate: with a promised start at 10:00 and only a DurationEstimated of
        /// 40 minutes, the result is 10:40. If either the start or the duration is null, the result
        /// is null.
        /// </summary>
        public DateTimeOffset? RealOrPlannedEndDate
        {
            get
            {
                if (EndDateReal != null)
                {
                    return EndDateReal;
                }
                else
                {
                    // The start and the duration are both required; if either is missing, control
                    // falls through to the final null.
                    var startDate = RealOrPlannedStartDate;
                    if (startDate != null)
                    {
                        var duration = RealOrPlannedDuration;
                        if (duration != null)
                        {
                            return startDate + duration;
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Applies the same rule as RealOrPlannedEndDate but takes the start from the caller, so a
        /// candidate start time can be tried without changing the order. A real end still wins and
        /// ignores the argument. With no real end and a null or omitted start, the result is null.
        /// </summary>
        public DateTimeOffset? RealOrPlannedEndDateForStartDate(DateTimeOffset? startDate = null)
        {
            if (EndDateReal != null)
            {
                return EndDateReal;
            }
            else if (startDate != null)
            {
                var duration = RealOrPlannedDuration;
                if (duration != null)
                {
                    return startDate + duration;
                }
            }

            return null;
        }

        /// <summary>
        /// Passenger and luggage counts are read as JSON numbers and merged only when non-null.
        /// </summary>
        public int? Passengers
        {
            get;
            set;
        }

        public int? Luggage
        {
            get;
            set;
        }

        /// <summary>
        /// Holds up to 10000 characters in the table, taken unchanged from the JSON "geometry"
        /// string.
        /// </summary>
        [SQLite.MaxLength(10000)]
        public string Geometry
        {
            get;
            set;
        }

        /// <summary>
        /// Distances are integers read straight from the JSON "distance" object; this class does no
        /// unit conversion on them.
        /// </summary>
        public int? DistanceEstimated
        {
            get;
            set;
        }

        /// <summary>
        /// Measured and real distances are each split into day and night parts. The measured pair
        /// comes from "measured_day"/"measured_night" and the real pair from
        /// "real_day"/"real_night".
        /// </summary>
        public int? DistanceMeasuredDay
        {
            get;
            set;
        }

        public int? DistanceMeasuredNight
        {
            get;
            set;
        }

        public int? DistanceRealDay
        {
            get;
            set;
        }

        public int? DistanceRealNight
        {
            get;
            set;
        }

        /// <summary>
        /// Durations arrive as whole seconds and are stored as TimeSpan, so 2700 in the JSON
        /// becomes 45 minutes.
        /// </summary>
        public TimeSpan? DurationEstimated
        {
            get;
            set;
        }

        /// <summary>
        /// The measured durations are parsed and merged but are not used by RealOrPlannedDuration.
        /// </summary>
        public TimeSpan? DurationMeasuredDay
        {
            get;
            set;
        }

        public TimeSpan? DurationMeasuredNight
        {
            get;
            set;
        }

        public TimeSpan? DurationRealDay
        {
            get;
            set;
        }

        public TimeSpan? DurationRealNight
        {
            get;
            set;
        }

        /// <summary>
        /// Uses the real duration only when both the day and night parts are present, and then sums
        /// them: 20 minutes of day plus 5 of night give 25 minutes. If either part is missing, even
        /// when the other is set, it falls back to DurationEstimated, and otherwise returns null.
        /// </summary>
        public TimeSpan? RealOrPlannedDuration
        {
            get
            {
                if (DurationRealDay != null && DurationRealNight != null)
                {
                    return DurationRealDay.Value + DurationRealNight.Value;
                }
                else if (DurationEstimated != null)
                {
                    return DurationEstimated.Value;
                }

                return null;
            }
        }

        /// <summary>
        /// Each wait start date has its own offset. WaitTimeReal comes from the JSON
        /// "wait_duration" and WaitTimeMeasured from "wait_duration_measured", both in seconds.
        /// </summary>
        public DateTimeOffset? WaitStartDateReal
        {
            get;
            set;
        }

        public int? WaitStartDateReal_tz
        {
            get;
            set;
        }

        public DateTimeOffset? WaitStartDate
        {
            get;
            set;
        }

        public int? WaitStartDate_tz
        {
            get;
            set;
        }

        public TimeSpan? WaitTimeMeasured
        {
            get;
            set;
        }

        public TimeSpan? WaitTimeReal
        {
            get;
            set;
        }

        /// <summary>
        /// Parsed from the JSON "pricing" object and kept out of the table; only Pricing_fk is a
        /// column. UpdateFromOther replaces this outright when the incoming value is non-null,
        /// whereas Traveler, Driver and RequestedVehicleCategory are merged field by field.
        /// </summary>
        [SQLite.Ignore]
        public PricingParameters Pricing
        {
            get;
            set;
        }

        public int? Pricing_fk
        {
            get;
            set;
        }

        /// <summary>
        /// The promo-code views read through Pricing. With no Pricing they report false or null
        /// instead of throwing.
        /// </summary>
        public bool HasPromoCode
        {
            get => Pricing?.HasPromoCode ?? false;
        }

        /// <summary>
        /// Returns the code only when HasPromoCode is true, so a Pricing whose HasPromoCode is
        /// false yields null here whatever its PromoCode holds.
        /// </summary>
        public PromoCode PromoCode
        {
            get => HasPromoCode ? Pricing?.PromoCode : null;
        }

        public bool PromoCodeApplied
        {
            get => Pricing?.PromoCodeApplied ?? false;
        }

        /// <summary>
        /// Filled only when the JSON "price" is a bare number. When "price" is an object, its parts
        /// go to the other Price* fields and this one stays null.
        /// </summary>
        public double? Price
        {
            get;
            set;
        }

        public double? PriceBase
        {
            get;
            set;
        }

        /// <summary>
        /// The day and night split follows the distance and duration fields, one price per part,
        /// read from "distance_day", "distance_night", "duration_day" and "duration_night".
        /// </summary>
        public double? PriceDistanceDay
        {
            get;
            set;
        }

        public double? PriceDistanceNight
        {
            get;
            set;
        }

        public double? PriceDurationDay
        {
            get;
            set;
        }

        public double? PriceDurationNight
        {
            get;
            set;
        }

        public double? PriceWaiting
        {
            get;
            set;
        }

        public double? PriceToll
        {
            get;
            set;
        }

        /// <summary>
        /// Read from "estimated_toll", while PriceToll comes from "toll". Both are merged only when
        /// non-null.
        /// </summary>
        public double? PriceTollEstimated
        {
            get;
            set;
        }

        public double? PriceSurcharge
        {
            get;
            set;
        }

        public double? PriceDiscount
        {
            get;
            set;
        }

        /// <summary>
        /// Read through CoreUtils.TryGetJsonValue, not through the inline key checks used for the
        /// neighbouring fields.
        /// </summary>
        public double? PriceDiscountPromoCode
        {
            get;
            set;
        }

        /// <summary>
        /// Set from "price"/"total", or by Cancel when a fee is given. A merge overwrites it only
        /// with a non-null value, so a cancellation fee stays in place until the server sends a
        /// total.
        /// </summary>
        public double? PriceTotal
        {
            get;
            set;
        }

        public double? PriceTotalEstimated
        {
            get;
            set;
        }

        /// <summary>
        /// These come from "forfait_base", "forfait_extra" and "forfait_extra_distance" in the
        /// price object. The last one is cast to an integer and stored as DistanceForfaitExtra.
        /// </summary>
        public double? PriceForfaitBase
        {
            get;
            set;
        }

        public double? PriceForfaitExtra
        {
            get;
            set;
        }

        public int? DistanceForfaitExtra
        {
            get;
            set;
        }


        /// <summary>
        /// Limited to four characters in the table, like ValidationCodeDriver. Both are read only
        /// from JSON strings.
        /// </summary>
        [SQLite.MaxLength(4)]
        public string ValidationCode
        {
            get;
            set;
        }

        [SQLite.MaxLength(4)]
        public string ValidationCodeDriver
        {
            get;
            set;
        }

        /// <summary>
        /// Driver validation comes from the JSON "validation_driver" object: a date, its offset and
        /// a number.
        /// </summary>
        public DateTimeOffset? ValidationDriverDate
        {
            get;
            set;
        }

        public int? ValidationDriverDate_tz
        {
            get;
            set;
        }

        public int? ValidationDriverNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Traveler validation comes from "validation_traveler": a date, its offset, a comment and
        /// a manual flag. ValidationTravelerManual stays null when the flag is absent or is not a
        /// JSON boolean.
        /// </summary>
        public DateTimeOffset? ValidationTravelerDate
        {
            get;
            set;
        }

        public int? ValidationTravelerDate_tz
        {
            get;
            set;
        }

        public string ValidationTravelerComment
        {
            get;
            set;
        }

        public bool? ValidationTravelerManual
        {
            get;
            set;
        }

        /// <summary>
        /// SQLite ignores these object properties, and only the _fk column beside each one is
        /// stored. UpdateFromOther adopts the incoming object when this order has none, and
        /// otherwise merges it through the object's own UpdateFromOther.
        /// </summary>
        [SQLite.Ignore]
        public Traveler Traveler
        {
            get;
            set;
        }

        public int? Traveler_fk
        {
            get;
            set;
        }

        [SQLite.Ignore]
        public Driver Driver
        {
            get;
            set;
        }

        public int? Driver_fk
        {
            get;
            set;
        }

        [SQLite.Ignore]
        public VehicleCategory RequestedVehicleCategory
        {
            get;
            set;
        }

        public int? RequestedVehicleCategory_fk
        {
            get;
            set;
        }

        /// <summary>
        /// A local flag with no JSON source that UpdateFromOther does not copy. OnStatusChanged
        /// resets it to false whenever the status is anything other than "6", the code
        /// ValidateByDriver sets.
        /// </summary>
        public bool RegisteredManualValidation
        {
            get;
            set;
        }




        // Statut
        public void SetStatus(string status)
        {
            // A null status leaves the current one in place but still runs OnStatusChanged, so the
            // validation-flag rule is re-applied either way.
            if (status != null)
            {
                Status = status;
            }

            OnStatusChanged();
        }

        // Annulation
        public void Cancel(TripCancellationCause cause, double? fee = null)
        {
            // StateCodeForState gives 8 for Cancelled, which is stored as "8". SetStatus runs
            // before the cause is recorded.
            SetStatus(TripOrder.StateCodeForState(TripState.Cancelled).ToString());
            // An Undefined cause is stored as -1, and CancellationCauseForCode maps -1 back to
            // Undefined.
            CancellationCause = CancellationCauseCodeForCause(cause);

            // Without a fee, PriceTotal keeps its value; with one, the fee replaces the total.
            if (fee != null)
            {
                PriceTotal = fee;
            }
        }

        // Confirmation
        public void Confirm()
        {
            // Stores "1", the code StateCodeForState gives for NotStarted.
            SetStatus(TripOrder.StateCodeForState(TripState.NotStarted).ToString());
        }

        // Validation
        public void ValidateByDriver()
        {
            // Writes "6" directly. StateForCode has no case for it and returns Undefined for this
            // status. It is the only status under which OnStatusChanged keeps
            // RegisteredManualValidation.
            SetStatus("6");
        }

        public void ValidateByTraveler(bool problem)
        {
            // Stores "9" when a problem is reported and "7" otherwise. Either way, OnStatusChanged
            // resets RegisteredManualValidation to false.
            if (problem)
            {
                SetStatus("9");
            }
            else
            {
                SetStatus("7");
            }
        }

        // Clôture
        public void CloseNormal(bool paymentSuccess = true)
        {
            // Closes with "10" when payment succeeded and "12" when it failed; the default
            // argument assumes success.
            if (paymentSuccess)
            {
                SetStatus("10");
            }
            else
            {
                SetStatus("12");
            }
        }

        public void CloseCancellation()
        {
            // Closing after a cancellation uses "11", a different code from the "8" that Cancel
            // sets.
            SetStatus("11");
        }

        // Update
        public void UpdateFromOther(TripOrder other)
        {
            // Merges a fresher copy into this instance in place. A null argument changes nothing
            // and also skips OnStatusChanged.
            if (other == null)
            {
                return;
            }

            // Most fields follow this pattern: they are copied only when the incoming value is
            // non-null, so partial incoming data never erases known values.
            if (other.Status != null)
            {
                Status = other.Status;
            }

            if (other.CancellationCause != null)
            {
                CancellationCause = other.CancellationCause;
            }

            // PaymentStatus and PaidByCard are copied without a null check, so after a merge they
            // always match the incoming order.
            PaymentStatus = other.PaymentStatus;
            PaidByCard = other.PaidByCard;

            if (other.Date != null)
            {
                Date = other.Date;
            }

            if (other.Date_tz != null)
            {
                Date_tz = other.Date_tz;
            }

            if (other.DriverAffectationDate != null)
            {
                DriverAffectationDate = other.DriverAffectationDate;
            }

            if (other.DriverAffectationDate_tz != null)
            {
                DriverAffectationDate_tz = other.DriverAffectationDate_tz;
            }


            if (other.StartAddressLabel != null)
            {
                StartAddressLabel = other.StartAddressLabel;
            }

            if (other.StartAddressNumber != null)
            {
                StartAddressNumber = other.StartAddressNumber;
            }

            if (other.StartAddressRoad != null)
            {
                StartAddressRoad = other.StartAddressRoad;
            }

            if (other.StartAddressPostCode != null)
            {
                StartAddressPostCode = other.StartAddressPostCode;
            }

            if (other.StartAddressCity != null)
            {
                StartAddressCity = other.StartAddressCity;
            }

            if (other.StartAddressCountry != null)
            {
                StartAddressCountry = other.StartAddressCountry;
            }

            if (other.StartLatitude != null)
            {
                StartLatitude = other.StartLatitude;
            }

            if (other.StartLongitude != null)
            {
                StartLongitude = other.StartLongitude;
            }

            // The reserved start is copied even when null, unlike the promised start below.
            // Merging an order that has no reserved start clears both the date and its offset
            // here.
            StartDateReserved = other.StartDateReserved;
            StartDateReserved_tz = other.StartDateReserved_tz;

            if (other.StartDatePromised != null)
            {
                StartDatePromised = other.StartDatePromised;
            }

            if (other.StartDatePromised_tz != null)
            {
                StartDatePromised_tz = other.StartDatePromised_tz;
            }

            // The real start, and the real end further down, are also copied unconditionally
            // together with their _tz values, so the incoming order can both set and clear them.
            StartDateReal = other.StartDateReal;
            StartDateReal_tz = other.StartDateReal_tz;

            if (other.EndAddressLabel != null)
            {
                EndAddressLabel = other.EndAddressLabel;
            }

            if (other.EndAddressNumber != null)
            {
                EndAddressNumber = other.EndAddressNumber;
            }

            if (other.EndAddressRoad != null)
            {
                EndAddressRoad = other.EndAddressRoad;
            }

            if (other.EndAddressPostCode != null)
            {
                EndAddressPostCode = other.EndAddressPostCode;
            }

            if (other.EndAddressCity != null)
            {
                EndAddressCity = other.EndAddressCity;
            }

            if (other.EndAddressCountry != null)
            {
                EndAddressCountry = other.EndAddressCountry;
            }

            if (other.EndLatitude != null)
            {
                EndLatitude = other.EndLatitude;
            }

            if (other.EndLongitude != null)
            {
                EndLongitude = other.EndLongitude;
            }

            EndDateReal = other.EndDateReal;
            EndDateReal_tz = other.EndDateReal_tz;

            if (other.Passengers != null)
            {
                Passengers = other.Passengers;
            }

            if (other.Luggage != null)
            {
                Luggage = other.Luggage;
            }

            if (other.Geometry != null)
            {
                Geometry = other.Geometry;
            }

            if (other.DistanceEstimated != null)
            {
                DistanceEstimated = other.DistanceEstimated;
            }

            if (other?.DistanceMeasuredDay != null)
            {
                DistanceMeasuredDay = other.DistanceMeasuredDay;
            }

            if (other?.DistanceMeasuredNight != null)
            {
                DistanceMeasuredNight = other.DistanceMeasuredNight;
            }

            if (other.DistanceRealDay != null)
            {
                DistanceRealDay = other.DistanceRealDay;
            }

            if (other.DistanceRealNight != null)
            {
                DistanceRealNight = other.DistanceRealNight;
            }

            if (other.DurationEstimated != null)
            {
                DurationEstimated = other.DurationEstimated;
            }

            if (other?.DurationMeasuredDay != null)
            {
                DurationMeasuredDay = other.DurationMeasuredDay;
            }

            if (other?.DurationMeasuredNight != null)
            {
                DurationMeasuredNight = other.DurationMeasuredNight;
            }

            if (other.DurationRealDay != null)
            {
                DurationRealDay = other.DurationRealDay;
            }

            if (other.DurationRealNight != null)
            {
                DurationRealNight = other.DurationRealNight;
            }

            if (other.WaitStartDateReal != null)
            {
                WaitStartDateReal = other.WaitStartDateReal;
            }

            if (other.WaitStartDateReal_tz != null)
            {
                WaitStartDateReal_tz = other.WaitStartDateReal_tz;
            }

            if (other.WaitStartDate != null)
            {
                WaitStartDate = other.WaitStartDate;
            }

            if (other.WaitStartDate_tz != null)
            {
                WaitStartDate_tz = other.WaitStartDate_tz;
            }

            if (other?.WaitTimeMeasured != null)
            {
                WaitTimeMeasured = other.WaitTimeMeasured;
            }

            if (other.WaitTimeReal != null)
            {
                WaitTimeReal = other.WaitTimeReal;
            }

            // Pricing is replaced as a whole, not merged. This method does not touch Pricing_fk,
            // LocalId, RemoteId or the other _fk columns.
            if (other.Pricing != null)
            {
                Pricing = other.Pricing;
            }

            if (other.Price != null)
            {
                Price = other.Price;
            }

            if (other.PriceBase != null)
            {
                PriceBase = other.PriceBase;
            }

            if (other.PriceDistanceDay != null)
            {
                PriceDistanceDay = other.PriceDistanceDay;
            }

            if (other.PriceDistanceNight != null)
            {
                PriceDistanceNight = other.PriceDistanceNight;
            }

            if (other.PriceDurationDay != null)
            {
                PriceDurationDay = other.PriceDurationDay;
            }

            if (other.PriceDurationNight != null)
            {
                PriceDurationNight = other.PriceDurationNight;
            }

            if (other.PriceWaiting != null)
            {
                PriceWaiting = other.PriceWaiting;
            }

            if (other.PriceSurcharge != null)
            {
                PriceSurcharge = other.PriceSurcharge;
            }

            if (other.PriceDiscount != null)
            {
                PriceDiscount = other.PriceDiscount;
            }

            if (other.PriceDiscountPromoCode != null)
            {
                PriceDiscountPromoCode = other.PriceDiscountPromoCode;
            }

            if (other.PriceToll != null)
            {
                PriceToll = other.PriceToll;
            }

            if (other.PriceTollEstimated != null)
            {
                PriceTollEstimated = other.PriceTollEstimated;
            }

            if (other.PriceTotalEstimated != null)
            {
                PriceTotalEstimated = other.PriceTotalEstimated;
            }

            if (other.PriceTotal != null)
            {
                PriceTotal = other.PriceTotal;
            }

            if (other.PriceForfaitBase != null)
            {
                PriceForfaitBase = other.PriceForfaitBase;
            }

            if (other.PriceForfaitExtra != null)
            {
                PriceForfaitExtra = other.PriceForfaitExtra;
            }

            if (other.DistanceForfaitExtra != null)
            {
                DistanceForfaitExtra = other.DistanceForfaitExtra;
            }

            if (other.ValidationCode != null)
            {
                ValidationCode = other.ValidationCode;
            }

            if (other.ValidationCodeDriver != null)
            {
                ValidationCodeDriver = other.ValidationCodeDriver;
            }

            if (other.ValidationDriverDate != null)
            {
                ValidationDriverDate = other.ValidationDriverDate;
            }

            if (other.ValidationDriverDate_tz != null)
            {
                ValidationDriverDate_tz = other.ValidationDriverDate_tz;
            }

            if (other.ValidationDriverNumber != null)
            {
                ValidationDriverNumber = other.ValidationDriverNumber;
            }

            if (other.ValidationTravelerDate != null)
            {
                ValidationTravelerDate = other.ValidationTravelerDate;
            }

            if (other.ValidationTravelerDate_tz != null)
            {
                ValidationTravelerDate_tz = other.ValidationTravelerDate_tz;
            }

            if (other.ValidationTravelerComment != null)
            {
                ValidationTravelerComment = other.ValidationTravelerComment;
            }

            if (other.ValidationTravelerManual != null)
            {
                ValidationTravelerManual = other.ValidationTravelerManual;
            }

            // A related object is adopted when this order lacks one. Otherwise it is merged in
            // place through its own UpdateFromOther, which keeps the existing object here.
            if (other.Traveler != null)
            {
                if (Traveler == null)
                {
                    Traveler = other.Traveler;
                }
                else
                {
                    Traveler.UpdateFromOther(other.Traveler);
                }
            }

            if (other.Driver != null)
            {
                if (Driver == null)
                {
                    Driver = other.Driver;
                }
                else
                {
                    Driver.UpdateFromOther(other.Driver);
                }
            }

            if (other.RequestedVehicleCategory != null)
            {
                if (RequestedVehicleCategory == null)
                {
                    RequestedVehicleCategory = other.RequestedVehicleCategory;
                }
                else
                {
                    RequestedVehicleCategory.UpdateFromOther(other.RequestedVehicleCategory);
                }
            }

            // Runs after Status may have changed, so a merge that moves the status away from "6"
            // also clears RegisteredManualValidation.
            OnStatusChanged();
        }

        /// <summary>
        /// Keeps the rule that RegisteredManualValidation can be true only while Status is "6". A
        /// null status counts as different and also clears the flag.
        /// </summary>
        public void OnStatusChanged()
        {
            if (Status != "6")
            {
                RegisteredManualValidation = false;
            }
        }

        /// <summary>
        /// Combines each of the ten dates with its paired _tz minutes through
        /// CoreUtils.Date.ApplyDateTimeOffset. FromJsonObject calls this once, after every date and
        /// offset has been read, so each date gets its offset no matter which of the two was parsed
        /// first.
        /// </summary>
        public void ApplyDateTimeOffsets()
        {
            Date = CoreUtils.Date.ApplyDateTimeOffset(Date, Date_tz);

            DriverAffectationDate = CoreUtils.Date.ApplyDateTimeOffset(DriverAffectationDate, DriverAffectationDate_tz);

            StartDateReserved = CoreUtils.Date.ApplyDateTimeOffset(StartDateReserved, StartDateReserved_tz);
            StartDatePromised = CoreUtils.Date.ApplyDateTimeOffset(StartDatePromised, StartDatePromised_tz);
            StartDateReal = CoreUtils.Date.ApplyDateTimeOffset(StartDateReal, StartDateReal_tz);

            EndDateReal = CoreUtils.Date.ApplyDateTimeOffset(EndDateReal, EndDateReal_tz);

            WaitStartDateReal = CoreUtils.Date.ApplyDateTimeOffset(WaitStartDateReal, WaitStartDateReal_tz);
            WaitStartDate = CoreUtils.Date.ApplyDateTimeOffset(WaitStartDate, WaitStartDate_tz);

            ValidationDriverDate = CoreUtils.Date.ApplyDateTimeOffset(ValidationDriverDate, ValidationDriverDate_tz);
            ValidationTravelerDate = CoreUtils.Date.ApplyDateTimeOffset(ValidationTravelerDate, ValidationTravelerDate_tz);
        }

        /// <summary>
        /// The reverse step records the offset of each non-null date as whole minutes in its _tz
        /// field. For example, -05:00 gives -300 and +05:30 gives 330. A null date leaves its _tz
        /// value unchanged instead of clearing it.
        /// </summary>
        public void UpdateDateTimeOffsets()
        {
            if (Date != null)
            {
                Date_tz = (int)Date.Value.Offset.TotalMinutes;
            }

            if (DriverAffectationDate != null)
            {
                DriverAffectationDate_tz = (int)DriverAffectationDate.Value.Offset.TotalMinutes;
            }


            if (StartDateReserved != null)
            {
                StartDateReserved_tz = (int)StartDateReserved.Value.Offset.TotalMinutes;
            }

            if (StartDatePromised != null)
            {
                StartDatePromised_tz = (int)StartDatePromised.Value.Offset.TotalMinutes;
            }

            if (StartDateReal != null)
            {
                StartDateReal_tz = (int)StartDateReal.Value.Offset.TotalMinutes;
            }

            if (EndDateReal != null)
            {
                EndDateReal_tz = (int)EndDateReal.Value.Offset.TotalMinutes;
            }

            if (WaitStartDateReal != null)
            {
                WaitStartDateReal_tz = (int)WaitStartDateReal.Value.Offset.TotalMinutes;
            }

            if (WaitStartDate != null)
            {
                WaitStartDate_tz = (int)WaitStartDate.Value.Offset.TotalMinutes;
            }

            if (ValidationDriverDate != null)
            {
                ValidationDriverDate_tz = (int)ValidationDriverDate.Value.Offset.TotalMinutes;
            }

            if (ValidationTravelerDate != null)
            {
                ValidationTravelerDate_tz = (int)ValidationTravelerDate.Value.Offset.TotalMinutes;
            }
        }




        // Conversion JSON
        public static TripOrder FromJsonObject(JsonObject jsonObject)
        {
            // A null input still produces an empty TripOrder, so callers never get null back from
            // this method.
            var tripOrder = new TripOrder();

            if (jsonObject != null)
            {
                // Used only for the "discount_promo_code" lookup inside the price object.
                JsonValue jsonValue = null;

                // Each key below, apart from the one read through TryGetJsonValue, is used only
                // when it is present, non-null and of the expected JSON type. Anything else is
                // skipped silently, and the field keeps its constructor default.
                if (jsonObject.ContainsKey("id") && jsonObject["id"] != null && (jsonObject["id"].JsonType == JsonType.Number))
                {
                    // Explicit casts from JsonValue use System.Json's conversions. The server id
                    // becomes RemoteId, never LocalId.
                    tripOrder.RemoteId = (int)jsonObject["id"];
                }

                if (jsonObject.ContainsKey("status") && jsonObject["status"] != null && (jsonObject["status"].JsonType == JsonType.String))
                {
                    tripOrder.Status = (string)jsonObject["status"];
                }

                if ((jsonObject.ContainsKey("payment_status") && jsonObject["payment_status"] != null) && (jsonObject["payment_status"].JsonType == JsonType.Number))
                {
                    // Numeric payment codes go through ParsePaymentStatus, which turns unknown
                    // codes into Undefined.
                    tripOrder.PaymentStatus = ParsePaymentStatus((int)jsonObject["payment_status"]);
                }

                if ((jsonObject.ContainsKey("paid_by_card") && jsonObject["paid_by_card"] != null) && (jsonObject["paid_by_card"].JsonType == JsonType.Boolean))
                {
                    tripOrder.PaidByCard = (bool)jsonObject["paid_by_card"];
                }

                if ((jsonObject.ContainsKey("cancellation_cause") && jsonObject["cancellation_cause"] != null) && (jsonObject["cancellation_cause"].JsonType == JsonType.Number))
                {
                    tripOrder.CancellationCause = (int)jsonObject["cancellation_cause"];
                }

                if (jsonObject.ContainsKey("date") && jsonObject["date"] != null && (jsonObject["date"].JsonType == JsonType.Number))
                {
                    // Date numbers are turned into DateTimeOffset by
                    // CoreUtils.Date.DateTimeOffsetFromTimestamp. The matching offset is applied
                    // later, in ApplyDateTimeOffsets at the end.
                    tripOrder.Date = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["date"]);
                }

                if (jsonObject.ContainsKey("date_tz") && jsonObject["date_tz"] != null && (jsonObject["date_tz"].JsonType == JsonType.Number))
                {
                    tripOrder.Date_tz = (int)jsonObject["date_tz"];
                }

                if (jsonObject.ContainsKey("driver_affectation_date") && jsonObject["driver_affectation_date"] != null && (jsonObject["driver_affectation_date"].JsonType == JsonType.Number))
                {
                    tripOrder.DriverAffectationDate = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["driver_affectation_date"]);
                }

                if (jsonObject.ContainsKey("driver_affectation_date_tz") && jsonObject["driver_affectation_date_tz"] != null && (jsonObject["driver_affectation_date_tz"].JsonType == JsonType.Number))
                {
                    tripOrder.DriverAffectationDate_tz = (int)jsonObject["driver_affectation_date_tz"];
                }


                // The start section nests its dates under "date" (reserved, promised and real,
                // each with a _tz key) and its address under "address", and puts the coordinates
                // directly under "start".
                if (jsonObject.ContainsKey("start") && jsonObject["start"] != null && (jsonObject["start"].JsonType == JsonType.Object))
                {
                    if (jsonObject["start"].ContainsKey("date") && jsonObject["start"]["date"] != null && (jsonObject["start"]["date"].JsonType == JsonType.Object))
                    {
                        if (jsonObject["start"]["date"].ContainsKey("reserved") && jsonObject["start"]["date"]["reserved"] != null && (jsonObject["start"]["date"]["reserved"].JsonType == JsonType.Number))
                        {
                            tripOrder.StartDateReserved = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["start"]["date"]["reserved"]);
                        }

                        if (jsonObject["start"]["date"].ContainsKey("reserved_tz") && jsonObject["start"]["date"]["reserved_tz"] != null && (jsonObject["start"]["date"]["reserved_tz"].JsonType == JsonType.Number))
                        {
                            tripOrder.StartDateReserved_tz = (int)jsonObject["start"]["date"]["reserved_tz"];
                        }

                        if (jsonObject["start"]["date"].ContainsKey("promised") && jsonObject["start"]["date"]["promised"] != null && (jsonObject["start"]["date"]["promised"].JsonType == JsonType.Number))
                        {
                            tripOrder.StartDatePromised = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["start"]["date"]["promised"]);
                        }

                        if (jsonObject["start"]["date"].ContainsKey("promised_tz") && jsonObject["start"]["date"]["promised_tz"] != null && (jsonObject["start"]["date"]["promised_tz"].JsonType == JsonType.Number))
                        {
                            tripOrder.StartDatePromised_tz = (int)jsonObject["start"]["date"]["promised_tz"];
                        }

                        if (jsonObject["start"]["date"].ContainsKey("real") && jsonObject["start"]["date"]["real"] != null && (jsonObject["start"]["date"]["real"].JsonType == JsonType.Number))
                        {
                            tripOrder.StartDateReal = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["start"]["date"]["real"]);
                        }

                        if (jsonObject["start"]["date"].ContainsKey("real_tz") && jsonObject["start"]["date"]["real_tz"] != null && (jsonObject["start"]["date"]["real_tz"].JsonType == JsonType.Number))
                        {
                            tripOrder.StartDateReal_tz = (int)jsonObject["start"]["date"]["real_tz"];
                        }
                    }

                    if (jsonObject["start"].ContainsKey("address") && jsonObject["start"]["address"] != null && (jsonObject["start"]["address"].JsonType == JsonType.Object))
                    {
                        if (jsonObject["start"]["address"].ContainsKey("label") && jsonObject["start"]["address"]["label"] != null && (jsonObject["start"]["address"]["label"].JsonType == JsonType.String))
                        {
                            tripOrder.StartAddressLabel = (string)jsonObject["start"]["address"]["label"];
                        }

                        if (jsonObject["start"]["address"].ContainsKey("number") && jsonObject["start"]["address"]["number"] != null && (jsonObject["start"]["address"]["number"].JsonType == JsonType.String))
                        {
                            tripOrder.StartAddressNumber = (string)jsonObject["start"]["address"]["number"];
                        }

                        if (jsonObject["start"]["address"].ContainsKey("road") && jsonObject["start"]["address"]["road"] != null && (jsonObject["start"]["address"]["road"].JsonType == JsonType.String))
                        {
                            tripOrder.StartAddressRoad = (string)jsonObject["start"]["address"]["road"];
                        }

                        if (jsonObject["start"]["address"].ContainsKey("postcode") && jsonObject["start"]["address"]["postcode"] != null && (jsonObject["start"]["address"]["postcode"].JsonType == JsonType.String))
                        {
                            tripOrder.StartAddressPostCode = (string)jsonObject["start"]["address"]["postcode"];
                        }

                        if (jsonObject["start"]["address"].ContainsKey("city") && jsonObject["start"]["address"]["city"] != null && (jsonObject["start"]["address"]["city"].JsonType == JsonType.String))
                        {
                            tripOrder.StartAddressCity = (string)jsonObject["start"]["address"]["city"];
                        }

                        if (jsonObject["start"]["address"].ContainsKey("country") && jsonObject["start"]["address"]["country"] != null && (jsonObject["start"]["address"]["country"].JsonType == JsonType.String))
                        {
                            tripOrder.StartAddressCountry = (string)jsonObject["start"]["address"]["country"];
                        }
                    }

                    if (jsonObject["start"].ContainsKey("latitude") && jsonObject["start"]["latitude"] != null && (jsonObject["start"]["latitude"].JsonType == JsonType.Number))
                    {
                        tripOrder.StartLatitude = (double)jsonObject["start"]["latitude"];
                    }

                    if (jsonObject["start"].ContainsKey("longitude") && jsonObject["start"]["longitude"] != null && (jsonObject["start"]["longitude"].JsonType == JsonType.Number))
                    {
                        tripOrder.StartLongitude = (double)jsonObject["start"]["longitude"];
                    }
                }


                // In the end section, "date" is a single number rather than an object, and it
                // fills EndDateReal.
                if (jsonObject.ContainsKey("end") && jsonObject["end"] != null && (jsonObject["end"].JsonType == JsonType.Object))
                {
                    if (jsonObject["end"].ContainsKey("date") && jsonObject["end"]["date"] != null && (jsonObject["end"]["date"].JsonType == JsonType.Number))
                    {
                        tripOrder.EndDateReal = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["end"]["date"]);
                    }

                    if (jsonObject["end"].ContainsKey("date_tz") && jsonObject["end"]["date_tz"] != null && (jsonObject["end"]["date_tz"].JsonType == JsonType.Number))
                    {
                        tripOrder.EndDateReal_tz = (int)jsonObject["end"]["date_tz"];
                    }

                    if (jsonObject["end"].ContainsKey("address") && jsonObject["end"]["address"] != null && (jsonObject["end"]["address"].JsonType == JsonType.Object))
                    {
                        if (jsonObject["end"]["address"].ContainsKey("label") && jsonObject["end"]["address"]["label"] != null && (jsonObject["end"]["address"]["label"].JsonType == JsonType.String))
                        {
                            tripOrder.EndAddressLabel = (string)jsonObject["end"]["address"]["label"];
                        }

                        if (jsonObject["end"]["address"].ContainsKey("number") && jsonObject["end"]["address"]["number"] != null && (jsonObject["end"]["address"]["number"].JsonType == JsonType.String))
                        {
                            tripOrder.EndAddressNumber = (string)jsonObject["end"]["address"]["number"];
                        }

                        if (jsonObject["end"]["address"].ContainsKey("road") && jsonObject["end"]["address"]["road"] != null && (jsonObject["end"]["address"]["road"].JsonType == JsonType.String))
                        {
                            tripOrder.EndAddressRoad = (string)jsonObject["end"]["address"]["road"];
                        }

                        if (jsonObject["end"]["address"].ContainsKey("postcode") && jsonObject["end"]["address"]["postcode"] != null && (jsonObject["end"]["address"]["postcode"].JsonType == JsonType.String))
                        {
                            tripOrder.EndAddressPostCode = (string)jsonObject["end"]["address"]["postcode"];
                        }

                        if (jsonObject["end"]["address"].ContainsKey("city") && jsonObject["end"]["address"]["city"] != null && (jsonObject["end"]["address"]["city"].JsonType == JsonType.String))
                        {
                            tripOrder.EndAddressCity = (string)jsonObject["end"]["address"]["city"];
                        }

                        if (jsonObject["end"]["address"].ContainsKey("country") && jsonObject["end"]["address"]["country"] != null && (jsonObject["end"]["address"]["country"].JsonType == JsonType.String))
                        {
                            tripOrder.EndAddressCountry = (string)jsonObject["end"]["address"]["country"];
                        }
                    }

                    if (jsonObject["end"].ContainsKey("latitude") && jsonObject["end"]["latitude"] != null && (jsonObject["end"]["latitude"].JsonType == JsonType.Number))
                    {
                        tripOrder.EndLatitude = (double)jsonObject["end"]["latitude"];
                    }

                    if (jsonObject["end"].ContainsKey("longitude") && jsonObject["end"]["longitude"] != null && (jsonObject["end"]["longitude"].JsonType == JsonType.Number))
                    {
                        tripOrder.EndLongitude = (double)jsonObject["end"]["longitude"];
                    }
                }


                if (jsonObject.ContainsKey("passengers") && jsonObject["passengers"] != null && (jsonObject["passengers"].JsonType == JsonType.Number))
                {
                    tripOrder.Passengers = (int)jsonObject["passengers"];
                }

                if (jsonObject.ContainsKey("luggage") && jsonObject["luggage"] != null && (jsonObject["luggage"].JsonType == JsonType.Number))
                {
                    tripOrder.Luggage = (int)jsonObject["luggage"];
                }

                if (jsonObject.ContainsKey("geometry") && jsonObject["geometry"] != null && (jsonObject["geometry"].JsonType == JsonType.String))
                {
                    tripOrder.Geometry = (string)jsonObject["geometry"];
                }


                // Each part of the distance object goes straight into its integer field.
                if (jsonObject.ContainsKey("distance") && jsonObject["distance"] != null && (jsonObject["distance"].JsonType == JsonType.Object))
                {
                    if (jsonObject["distance"].ContainsKey("estimated") && jsonObject["distance"]["estimated"] != null && (jsonObject["distance"]["estimated"].JsonType == JsonType.Number))
                    {
                        tripOrder.DistanceEstimated = (int)jsonObject["distance"]["estimated"];
                    }

                    if (jsonObject["distance"].ContainsKey("measured_day") && jsonObject["distance"]["measured_day"] != null && (jsonObject["distance"]["measured_day"].JsonType == JsonType.Number))
                    {
                        tripOrder.DistanceMeasuredDay = (int)jsonObject["distance"]["measured_day"];
                    }

                    if (jsonObject["distance"].ContainsKey("measured_night") && jsonObject["distance"]["measured_night"] != null && (jsonObject["distance"]["measured_night"].JsonType == JsonType.Number))
                    {
                        tripOrder.DistanceMeasuredNight = (int)jsonObject["distance"]["measured_night"];
                    }

                    if (jsonObject["distance"].ContainsKey("real_day") && jsonObject["distance"]["real_day"] != null && (jsonObject["distance"]["real_day"].JsonType == JsonType.Number))
                    {
                        tripOrder.DistanceRealDay = (int)jsonObject["distance"]["real_day"];
                    }

                    if (jsonObject["distance"].ContainsKey("real_night") && jsonObject["distance"]["real_night"] != null && (jsonObject["distance"]["real_night"].JsonType == JsonType.Number))
                    {
                        tripOrder.DistanceRealNight = (int)jsonObject["distance"]["real_night"];
                    }
                }


                if (jsonObject.ContainsKey("duration") && jsonObject["duration"] != null && (jsonObject["duration"].JsonType == JsonType.Object))
                {
                    if (jsonObject["duration"].ContainsKey("estimated") && jsonObject["duration"]["estimated"] != null && (jsonObject["duration"]["estimated"].JsonType == JsonType.Number))
                    {
                        // Seconds become a TimeSpan, so 1800 gives 30 minutes.
                        tripOrder.DurationEstimated = TimeSpan.FromSeconds((int)jsonObject["duration"]["estimated"]);
                    }

                    if (jsonObject["duration"].ContainsKey("measured_day") && jsonObject["duration"]["measured_day"] != null && (jsonObject["duration"]["measured_day"].JsonType == JsonType.Number))
                    {
                        tripOrder.DurationMeasuredDay = TimeSpan.FromSeconds((int)jsonObject["duration"]["measured_day"]);
                    }

                    if (jsonObject["duration"].ContainsKey("measured_night") && jsonObject["duration"]["measured_night"] != null && (jsonObject["duration"]["measured_night"].JsonType == JsonType.Number))
                    {
                        tripOrder.DurationMeasuredNight = TimeSpan.FromSeconds((int)jsonObject["duration"]["measured_night"]);
                    }

                    if (jsonObject["duration"].ContainsKey("real_day") && jsonObject["duration"]["real_day"] != null && (jsonObject["duration"]["real_day"].JsonType == JsonType.Number))
                    {
                        tripOrder.DurationRealDay = TimeSpan.FromSeconds((int)jsonObject["duration"]["real_day"]);
                    }

                    if (jsonObject["duration"].ContainsKey("real_night") && jsonObject["duration"]["real_night"] != null && (jsonObject["duration"]["real_night"].JsonType == JsonType.Number))
                    {
                        tripOrder.DurationRealNight = TimeSpan.FromSeconds((int)jsonObject["duration"]["real_night"]);
                    }
                }


                if (jsonObject.ContainsKey("wait_start_date_real") && jsonObject["wait_start_date_real"] != null && (jsonObject["wait_start_date_real"].JsonType == JsonType.Number))
                {
                    tripOrder.WaitStartDateReal = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["wait_start_date_real"]);
                }

                if (jsonObject.ContainsKey("wait_start_date_real_tz") && jsonObject["wait_start_date_real_tz"] != null && (jsonObject["wait_start_date_real_tz"].JsonType == JsonType.Number))
                {
                    tripOrder.WaitStartDateReal_tz = (int)jsonObject["wait_start_date_real_tz"];
                }

                if (jsonObject.ContainsKey("wait_start_date") && jsonObject["wait_start_date"] != null && (jsonObject["wait_start_date"].JsonType == JsonType.Number))
                {
                    tripOrder.WaitStartDate = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["wait_start_date"]);
                }

                if (jsonObject.ContainsKey("wait_start_date_tz") && jsonObject["wait_start_date_tz"] != null && (jsonObject["wait_start_date_tz"].JsonType == JsonType.Number))
                {
                    tripOrder.WaitStartDate_tz = (int)jsonObject["wait_start_date_tz"];
                }

                // "wait_duration" holds the real wait time; "wait_duration_measured" below holds
                // the measured one.
                if (jsonObject.ContainsKey("wait_duration") && jsonObject["wait_duration"] != null && (jsonObject["wait_duration"].JsonType == JsonType.Number))
                {
                    tripOrder.WaitTimeReal = TimeSpan.FromSeconds((int)jsonObject["wait_duration"]);
                }


                if (jsonObject.ContainsKey("wait_duration_measured") && jsonObject["wait_duration_measured"] != null && (jsonObject["wait_duration_measured"].JsonType == JsonType.Number))
                {
                    tripOrder.WaitTimeMeasured = TimeSpan.FromSeconds((int)jsonObject["wait_duration_measured"]);
                }


                // The "price" key accepts two shapes. A bare number fills Price alone, and an
                // object fills the detailed breakdown; any other type is ignored.
                if (jsonObject.ContainsKey("price") && jsonObject["price"] != null)
                {
                    if (jsonObject["price"].JsonType == JsonType.Number)
                    {
                        tripOrder.Price = (double)jsonObject["price"];
                    }
                    else if (jsonObject["price"].JsonType == JsonType.Object)
                    {
                        if (jsonObject["price"].ContainsKey("estimated_total") && jsonObject["price"]["estimated_total"] != null && (jsonObject["price"]["estimated_total"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceTotalEstimated = (double)jsonObject["price"]["estimated_total"];
                        }

                        if (jsonObject["price"].ContainsKey("estimated_toll") && jsonObject["price"]["estimated_toll"] != null && (jsonObject["price"]["estimated_toll"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceTollEstimated = (double)jsonObject["price"]["estimated_toll"];
                        }

                        if (jsonObject["price"].ContainsKey("base") && jsonObject["price"]["base"] != null && (jsonObject["price"]["base"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceBase = (double)jsonObject["price"]["base"];
                        }


                        if (jsonObject["price"].ContainsKey("distance_day") && jsonObject["price"]["distance_day"] != null && (jsonObject["price"]["distance_day"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceDistanceDay = (double)jsonObject["price"]["distance_day"];
                        }

                        if (jsonObject["price"].ContainsKey("distance_night") && jsonObject["price"]["distance_night"] != null && (jsonObject["price"]["distance_night"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceDistanceNight = (double)jsonObject["price"]["distance_night"];
                        }


                        if (jsonObject["price"].ContainsKey("duration_day") && jsonObject["price"]["duration_day"] != null && (jsonObject["price"]["duration_day"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceDurationDay = (double)jsonObject["price"]["duration_day"];
                        }

                        if (jsonObject["price"].ContainsKey("duration_night") && jsonObject["price"]["duration_night"] != null && (jsonObject["price"]["duration_night"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceDurationNight = (double)jsonObject["price"]["duration_night"];
                        }

                        if (jsonObject["price"].ContainsKey("waiting") && jsonObject["price"]["waiting"] != null && (jsonObject["price"]["waiting"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceWaiting = (double)jsonObject["price"]["waiting"];
                        }

                        if (jsonObject["price"].ContainsKey("toll") && jsonObject["price"]["toll"] != null && (jsonObject["price"]["toll"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceToll = (double)jsonObject["price"]["toll"];
                        }


                        if (jsonObject["price"].ContainsKey("surcharge") && jsonObject["price"]["surcharge"] != null && (jsonObject["price"]["surcharge"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceSurcharge = (double)jsonObject["price"]["surcharge"];
                        }

                        if (jsonObject["price"].ContainsKey("discount") && jsonObject["price"]["discount"] != null && (jsonObject["price"]["discount"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceDiscount = (double)jsonObject["price"]["discount"];
                        }

                        // TryGetJsonValue receives the price object, the key and the expected
                        // type, and a non-null result is cast like the other numbers.
                        jsonValue = CoreUtils.TryGetJsonValue(jsonObject["price"], "discount_promo_code", JsonType.Number);
                        if (jsonValue != null)
                        {
                            tripOrder.PriceDiscountPromoCode = (double)jsonValue;
                        }

                        if (jsonObject["price"].ContainsKey("total") && jsonObject["price"]["total"] != null && (jsonObject["price"]["total"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceTotal = (double)jsonObject["price"]["total"];
                        }

                        if (jsonObject["price"].ContainsKey("forfait_base") && jsonObject["price"]["forfait_base"] != null && (jsonObject["price"]["forfait_base"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceForfaitBase = (double)jsonObject["price"]["forfait_base"];
                        }

                        if (jsonObject["price"].ContainsKey("forfait_extra") && jsonObject["price"]["forfait_extra"] != null && (jsonObject["price"]["forfait_extra"].JsonType == JsonType.Number))
                        {
                            tripOrder.PriceForfaitExtra = (double)jsonObject["price"]["forfait_extra"];
                        }

                        if (jsonObject["price"].ContainsKey("forfait_extra_distance") && jsonObject["price"]["forfait_extra_distance"] != null && (jsonObject["price"]["forfait_extra_distance"].JsonType == JsonType.Number))
                        {
                            tripOrder.DistanceForfaitExtra = (int)jsonObject["price"]["forfait_extra_distance"];
                        }
                    }
                }


                if (jsonObject.ContainsKey("pricing") && jsonObject["pricing"] != null && (jsonObject["pricing"].JsonType == JsonType.Object))
                {
                    // Nested objects are parsed by their own FromJsonObject, and only a JSON
                    // object is passed to it.
                    tripOrder.Pricing = PricingParameters.FromJsonObject((JsonObject)jsonObject["pricing"]);
                }

                if (jsonObject.ContainsKey("requested_vehicle_category") && jsonObject["requested_vehicle_category"] != null && (jsonObject["requested_vehicle_category"].JsonType == JsonType.Object))
                {
                    tripOrder.RequestedVehicleCategory = VehicleCategory.FromJsonObject((JsonObject)jsonObject["requested_vehicle_category"]);
                }


                if (jsonObject.ContainsKey("validation_code") && jsonObject["validation_code"] != null && (jsonObject["validation_code"].JsonType == JsonType.String))
                {
                    tripOrder.ValidationCode = (string)jsonObject["validation_code"];
                }

                if (jsonObject.ContainsKey("validation_code_driver") && jsonObject["validation_code_driver"] != null && (jsonObject["validation_code_driver"].JsonType == JsonType.String))
                {
                    tripOrder.ValidationCodeDriver = (string)jsonObject["validation_code_driver"];
                }


                if (jsonObject.ContainsKey("validation_driver") && jsonObject["validation_driver"] != null && (jsonObject["validation_driver"].JsonType == JsonType.Object))
                {
                    if (jsonObject["validation_driver"].ContainsKey("date") && jsonObject["validation_driver"]["date"] != null && (jsonObject["validation_driver"]["date"].JsonType == JsonType.Number))
                    {
                        tripOrder.ValidationDriverDate = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["validation_driver"]["date"]);
                    }

                    if (jsonObject["validation_driver"].ContainsKey("date_tz") && jsonObject["validation_driver"]["date_tz"] != null && (jsonObject["validation_driver"]["date_tz"].JsonType == JsonType.Number))
                    {
                        tripOrder.ValidationDriverDate_tz = (int)jsonObject["validation_driver"]["date_tz"];
                    }

                    if (jsonObject["validation_driver"].ContainsKey("number") && jsonObject["validation_driver"]["number"] != null && (jsonObject["validation_driver"]["number"].JsonType == JsonType.Number))
                    {
                        tripOrder.ValidationDriverNumber = (int)jsonObject["validation_driver"]["number"];
                    }
                }


                if (jsonObject.ContainsKey("validation_traveler") && jsonObject["validation_traveler"] != null && (jsonObject["validation_traveler"].JsonType == JsonType.Object))
                {
                    if (jsonObject["validation_traveler"].ContainsKey("date") && jsonObject["validation_traveler"]["date"] != null && (jsonObject["validation_traveler"]["date"].JsonType == JsonType.Number))
                    {
                        tripOrder.ValidationTravelerDate = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)jsonObject["validation_traveler"]["date"]);
                    }

                    if (jsonObject["validation_traveler"].ContainsKey("date_tz") && jsonObject["validation_traveler"]["date_tz"] != null && (jsonObject["validation_traveler"]["date_tz"].JsonType == JsonType.Number))
                    {
                        tripOrder.ValidationTravelerDate_tz = (int)jsonObject["validation_traveler"]["date_tz"];
                    }

                    if (jsonObject["validation_traveler"].ContainsKey("comment") && jsonObject["validation_traveler"]["comment"] != null && (jsonObject["validation_traveler"]["comment"].JsonType == JsonType.String))
                    {
                        tripOrder.ValidationTravelerComment = (string)jsonObject["validation_traveler"]["comment"];
                    }

                    if (jsonObject["validation_traveler"].ContainsKey("manual") && jsonObject["validation_traveler"]["manual"] != null && (jsonObject["validation_traveler"]["manual"].JsonType == JsonType.Boolean))
                    {
                        tripOrder.ValidationTravelerManual = (bool)jsonObject["validation_traveler"]["manual"];
                    }
                }


                if (jsonObject.ContainsKey("traveler") && jsonObject["traveler"] != null && (jsonObject["traveler"].JsonType == JsonType.Object))
                {
                    tripOrder.Traveler = VTCMobile_Core.Traveler.FromJsonObject((JsonObject)jsonObject["traveler"]);
                }

                if (jsonObject.ContainsKey("driver") && jsonObject["driver"] != null && (jsonObject["driver"].JsonType == JsonType.Object))
                {
                    tripOrder.Driver = VTCMobile_Core.Driver.FromJsonObject((JsonObject)jsonObject["driver"]);
                }

                // Offsets are applied only when a JSON object was given, after all dates and _tz
                // values have been read.
                tripOrder.ApplyDateTimeOffsets();
            }

            return tripOrder;
        }

        /// <summary>
        /// Builds a list from a JSON array in array order, skipping null entries and anything that
        /// is not an object. A null array gives an empty list.
        /// </summary>
        public static List<TripOrder> FromJsonArray(JsonArray jsonArray)
        {
            var tripOrderArray = new List<TripOrder>();

            if (jsonArray != null)
            {
                foreach (JsonValue jsonValue in jsonArray)
                {
                    if (jsonValue != null && (jsonValue.JsonType == JsonType.Object))
                    {
                        var tripOrder = FromJsonObject((JsonObject)jsonValue);
                        if (tripOrder != null)
                        {
                            tripOrderArray.Add(tripOrder);
                        }
                    }
                }
            }

            return tripOrderArray;
        }




        // Statut de la commande
        public static int StateCodeForState(TripState state)
        {
            // Maps states to integer codes, and StateForCode reverses these six mappings:
            // Cancelled gives 8, which is stored as "8" and reads back as Cancelled. States
            // without a case, such as Undefined, give -1.
            switch (state)
            {
                case TripState.NotStarted:
                    return 1;

                case TripState.Coming:
                    return 2;

                case TripState.Waiting:
                    return 3;

                case TripState.Running:
                    return 4;

                case TripState.Finished:
                    return 5;

                case TripState.Cancelled:
                    return 8;

                default:
                    return -1;
            }
        }

        public static TripState StateForCode(string status)
        {
            // Recognises only the six codes that StateCodeForState produces. "6", "7", "9" to
            // "12", null and any other value give Undefined.
            switch (status)
            {
                case "1":
                    return TripState.NotStarted;

                case "2":
                    return TripState.Coming;

                case "3":
                    return TripState.Waiting;

                case "4":
                    return TripState.Running;

                case "5":
                    return TripState.Finished;

                case "8":
                    return TripState.Cancelled;

                default:
                    return TripState.Undefined;
            }
        }



        // Cause d'annulation de la commande
        public static int CancellationCauseCodeForCause(TripCancellationCause cause)
        {
            // Cause codes run from 1 to 4. Undefined and any other cause give -1.
            switch (cause)
            {
                case TripCancellationCause.DispatchUnavailable:
                    return 1;

                case TripCancellationCause.NotConfirmed:
                    return 2;

                case TripCancellationCause.CancelledByTraveler:
                    return 3;

                case TripCancellationCause.CancelledByDriver:
                    return 4;

                default:
                    return -1;
            }
        }

        public static TripCancellationCause CancellationCauseForCode(int? code)
        {
            // Null and any code outside 1 to 4, including the -1 that
            // CancellationCauseCodeForCause can produce, give Undefined.
            if (code != null)
            {
                switch ((int)code)
                {
                    case 1:
                        return TripCancellationCause.DispatchUnavailable;

                    case 2:
                        return TripCancellationCause.NotConfirmed;

                    case 3:
                        return TripCancellationCause.CancelledByTraveler;

                    case 4:
                        return TripCancellationCause.CancelledByDriver;

                    default:
                        return TripCancellationCause.Undefined;
                }
            }
            else
            {
                return TripCancellationCause.Undefined;
            }
        }

        // Statuts de paiement
        public static PaymentStatusEnum ParsePaymentStatus(int code)
        {
            // Server payment codes run from -1 to 6, but 4 has no case here. It and any other
            // unlisted value give Undefined, the same value the constructor sets.
            switch (code)
            {
                case -1:
                    return PaymentStatusEnum.Failed;

                case 0:
                    return PaymentStatusEnum.NotDone;

                case 1:
                    return PaymentStatusEnum.Success;

                case 2:
                    return PaymentStatusEnum.SecureModePending;

                case 3:
                    return PaymentStatusEnum.AlternativePayment;

                case 5:
                    return PaymentStatusEnum.NoPayment;

                case 6:
                    return PaymentStatusEnum.InProgress;

                default:
                    return PaymentStatusEnum.Undefined;
            }
        }
    }
}
