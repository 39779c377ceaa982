/*
 * Holds a company's tariff settings in day and night variants, along with flattened promo-code and
 * night-window values, and works out which variant applies to a moment or a trip. FromJsonObject
 * builds an instance from a JSON payload with nested day, night, forfait and promo_code objects.
 * UpdateFromOther merges a newer instance into an existing one without erasing values the newer
 * one lacks. isNight decides from the night window and TCompany_tz whether a time falls at night,
 * and getParametersForTime uses it to pick the day or night PricingParametersSet. GetDayNightRatio
 * walks a trip across window boundaries and returns its share of day minutes.
 */
using System;
using SQLite;
using System.Json;

namespace VTCMobile_Core
{
    /*
     * Modèle des données pour des paramètres tarifaires pour la méthode CalculatePrice.
     */
    public class PricingParameters
    {
        //local id propre à la gestion locale
        [PrimaryKey, AutoIncrement]
        public int? LocalId { get; set; }

        /// <summary>
        /// Day rates may stay null when the JSON lacks their key, and getParametersForDay copies
        /// them unchanged into a PricingParametersSet.
        /// </summary>
        public double? KilometerPriceDay { get; set; }
        public double? MinutesPerKilometerDay { get; set; }
        public double? OvertimeMinutePriceDay { get; set; }
        public double? WaitingMinutePriceDay { get; set; }
        public int? WaitingMinutesFreeDay { get; set; }
        public double? TripMinimumPriceDay { get; set; }
        /// <summary>
        /// Forfait base prices are plain fields rather than properties. HasForfaitDay and
        /// HasForfaitNight test only these base prices, so a forfait kilometer price on its own
        /// does not count as a forfait.
        /// </summary>
        public double? ForfaitBasePriceDay = null;
        public double? ForfaitKilometerPriceDay = null;
        /// <summary>
        /// Night counterparts of the day rates are read from the night JSON object and copied by
        /// getParametersForNight.
        /// </summary>
        public double? KilometerPriceNight { get; set; }
        public double? MinutesPerKilometerNight { get; set; }
        public double? OvertimeMinutePriceNight { get; set; }
        public double? WaitingMinutePriceNight { get; set; }
        public int? WaitingMinutesFreeNight { get; set; }
        public double? TripMinimumPriceNight { get; set; }
        public double? ForfaitBasePriceNight = null;
        public double? ForfaitKilometerPriceNight = null;
        /// <summary>
        /// Forfait distances are read as integers from their own forfait JSON object and merged one
        /// by one by UpdateFromOther.
        /// </summary>
        public int? ForfaitDistance { get; set; }
        public int? ForfaitDistanceMin { get; set; }
        public int? ForfaitDistanceMax { get; set; }
        /// <summary>
        /// Promo-code details are stored flattened in five values, which FromJsonObject fills from
        /// PromoCode.FromJsonObject and the PromoCode property regroups.
        /// </summary>
        public string PromoCodeCode { get; set; }
        public int? PromoCodeDiscountTypeCode { get; set; }
        public double? PromoCodeDiscountAbsoluteValue { get; set; }
        public double? PromoCodeDiscountProportionalValue { get; set; }
        public bool? PromoCodeApplicableWhenNotForfait { get; set; }

        /// <summary>
        /// Builds a fresh PromoCode from the five flattened values on each read, so setting
        /// properties on the returned object does not change this instance.
        /// </summary>
        public PromoCode PromoCode
        {
            get
            {
                return new PromoCode()
                {
                    Code = this.PromoCodeCode,
                    DiscountTypeCode = this.PromoCodeDiscountTypeCode,
                    DiscountAbsoluteValue = this.PromoCodeDiscountAbsoluteValue,
                    DiscountProportionalValue = this.PromoCodeDiscountProportionalValue,
                    ApplicableWhenNotForfait = this.PromoCodeApplicableWhenNotForfait
                };
            }
        }

        /// <summary>
        /// True exactly when PromoCodeCode is non-null; discount values set without a code do not
        /// make it true.
        /// </summary>
        public bool HasPromoCode
        {
            get { return this.PromoCode?.Code != null; }
        }

        /// <summary>
        /// Whether the promo code was reported as applied; it comes from the applied flag inside
        /// promo_code and stays null when that flag or the promo object is absent.
        /// </summary>
        public bool? PromoCodeApplied { get; set; }

        /// <summary>
        /// Night window boundaries are parsed from the night_start and night_end strings, and
        /// isNight and GetDayNightRatio need all four. GetDayNightRatio builds DateTimeOffset
        /// values from them, which throws ArgumentOutOfRangeException for hours outside 0 to 23 or
        /// minutes outside 0 to 59.
        /// </summary>
        public int? NightStartHours { get; set; }
        public int? NightStartMinutes { get; set; }
        public int? NightEndHours { get; set; }
        public int? NightEndMinutes { get; set; }

        /// <summary>
        /// Integer read from tcompany_tz and passed with each time to
        /// CoreUtils.Date.ApplyDateTimeOffset before any night check.
        /// </summary>
        public int? TCompany_tz { get; set; }

        /**
         * Indique si l'un des tarifs tient comopte d'un forfait.
         */
        public bool HasForfait
        {
            get { return HasForfaitDay || HasForfaitNight; }
        }

        /**
         * Indique si les paramètres tarifaires de jour tiennent compte d'un forfait.
         */
        public bool HasForfaitDay
        {
            get { return ForfaitBasePriceDay != null; }
        }

        /**
         * Indique si les paramètres tarifaires de nuit tiennent compte d'un forfait.
         */
        public bool HasForfaitNight
        {
            get { return ForfaitBasePriceNight != null; }
        }

        /**
         * Met à jour l'instance en ne conservant que les propriétés arborant une valeur non nulle dans le paramètre other.
         */
        public void UpdateFromOther(PricingParameters other)
        {
            // A null source does nothing and leaves every value in place.
            if (other == null)
                return;
            // Each value is copied only when the source has one, so a null in other never clears a
            // stored value; a source with only KilometerPriceNight set changes that one rate.
            // LocalId is not copied, so the receiving instance keeps its identity.
            if (other.KilometerPriceDay != null)
                this.KilometerPriceDay = other.KilometerPriceDay;
            if (other.MinutesPerKilometerDay != null)
                this.MinutesPerKilometerDay = other.MinutesPerKilometerDay;
            if (other.OvertimeMinutePriceDay != null)
                this.OvertimeMinutePriceDay = other.OvertimeMinutePriceDay;
            if (other.WaitingMinutePriceDay != null)
                this.WaitingMinutePriceDay = other.WaitingMinutePriceDay;
            if (other.WaitingMinutesFreeDay != null)
                this.WaitingMinutesFreeDay = other.WaitingMinutesFreeDay;
            if (other.TripMinimumPriceDay != null)
                this.TripMinimumPriceDay = other.TripMinimumPriceDay;
            if (other.ForfaitBasePriceDay != null)
                this.ForfaitBasePriceDay = other.ForfaitBasePriceDay;
            if (other.ForfaitKilometerPriceDay != null)
                this.ForfaitKilometerPriceDay = other.ForfaitKilometerPriceDay;
            if (other.KilometerPriceNight != null)
                this.KilometerPriceNight = other.KilometerPriceNight;
            if (other.MinutesPerKilometerNight != null)
                this.MinutesPerKilometerNight = other.MinutesPerKilometerNight;
            if (other.OvertimeMinutePriceNight != null)
                this.OvertimeMinutePriceNight = other.OvertimeMinutePriceNight;
            if (other.WaitingMinutePriceNight != null)
                this.WaitingMinutePriceNight = other.WaitingMinutePriceNight;
            if (other.WaitingMinutesFreeNight != null)
                this.WaitingMinutesFreeNight = other.WaitingMinutesFreeNight;
            if (other.TripMinimumPriceNight != null)
                this.TripMinimumPriceNight = other.TripMinimumPriceNight;
            if (other.ForfaitBasePriceNight != null)
                this.ForfaitBasePriceNight = other.ForfaitBasePriceNight;
            if (other.ForfaitKilometerPriceNight != null)
                this.ForfaitKilometerPriceNight = other.ForfaitKilometerPriceNight;
            if (other.ForfaitDistance != null)
                this.ForfaitDistance = other.ForfaitDistance;
            if (other.ForfaitDistanceMin != null)
                this.ForfaitDistanceMin = other.ForfaitDistanceMin;
            if (other.ForfaitDistanceMax != null)
                this.ForfaitDistanceMax = other.ForfaitDistanceMax;
            // Promo fields merge one by one like the rates, so a source holding a new discount but
            // no code keeps the old code next to the new discount.
            if (other.PromoCodeApplied != null)
                this.PromoCodeApplied = other.PromoCodeApplied;
            if (other.PromoCodeCode != null)
                this.PromoCodeCode = other.PromoCodeCode;
            if (other.PromoCodeDiscountTypeCode != null)
                this.PromoCodeDiscountTypeCode = other.PromoCodeDiscountTypeCode;
            if (other.PromoCodeDiscountAbsoluteValue != null)
                this.PromoCodeDiscountAbsoluteValue = other.PromoCodeDiscountAbsoluteValue;
            if (other.PromoCodeDiscountProportionalValue != null)
                this.PromoCodeDiscountProportionalValue = other.PromoCodeDiscountProportionalValue;
            if (other.PromoCodeApplicableWhenNotForfait != null)
                this.PromoCodeApplicableWhenNotForfait = other.PromoCodeApplicableWhenNotForfait;
            // Each night boundary part merges separately, so a source with only NightStartHours
            // changes the start hour but keeps the old start minutes.
            if (other.NightStartHours != null)
                this.NightStartHours = other.NightStartHours;
            if (other.NightStartMinutes != null)
                this.NightStartMinutes = other.NightStartMinutes;
            if (other.NightEndHours != null)
                this.NightEndHours = other.NightEndHours;
            if (other.NightEndMinutes != null)
                this.NightEndMinutes = other.NightEndMinutes;
            if (other.TCompany_tz != null)
                this.TCompany_tz = other.TCompany_tz;
        }

        /**
         * Construit un ensemble de paramètres tarifaires correspondant aux tarifs de jour de cette instance.
         */
        public PricingParametersSet getParametersForDay()
        {
            // Creates a new set on each call, so callers can alter it without touching this
            // instance; null rates stay null in the set.
            return new PricingParametersSet()
            {
                KilometerPrice = this.KilometerPriceDay,
                MinutesPerKilometer = this.MinutesPerKilometerDay,
                OvertimeMinutePrice = this.OvertimeMinutePriceDay,
                WaitingMinutePrice = this.WaitingMinutePriceDay,
                WaitingMinutesFree = this.WaitingMinutesFreeDay,
                TripMinimumPrice = this.TripMinimumPriceDay,
                ForfaitBasePrice = this.ForfaitBasePriceDay,
                ForfaitKilometerPrice = this.ForfaitKilometerPriceDay
            };
        }

        /**
         * Construit un ensemble de paramètres tarifaires correspondant aux tarifs de nuit de cette instance.
         */
        public PricingParametersSet getParametersForNight()
        {
            // Mirrors getParametersForDay over the night fields and also creates a new set on each
            // call.
            return new PricingParametersSet()
            {
                KilometerPrice = this.KilometerPriceNight,
                MinutesPerKilometer = this.MinutesPerKilometerNight,
                OvertimeMinutePrice = this.OvertimeMinutePriceNight,
                WaitingMinutePrice = this.WaitingMinutePriceNight,
                WaitingMinutesFree = this.WaitingMinutesFreeNight,
                TripMinimumPrice = this.TripMinimumPriceNight,
                ForfaitBasePrice = this.ForfaitBasePriceNight,
                ForfaitKilometerPrice = this.ForfaitKilometerPriceNight
            };
        }

        /**
         * Indique si la date fournie correspond à la nuit d'après les prmaètres de cette instance.
         */
        public bool isNight(DateTimeOffset? dateTime)
        {
            // Defaults to day, so a null time or any missing night boundary part leaves the result
            // false.
            bool isNight = false;
            if (dateTime != null && NightStartHours != null && NightStartMinutes != null && NightEndHours != null && NightEndMinutes != null)
            {
                // The time first passes through ApplyDateTimeOffset with TCompany_tz, and only the
                // hour and minute of the adjusted value are compared; seconds are ignored, so
                // 05:59:59 compares as 05:59.
                dateTime = CoreUtils.Date.ApplyDateTimeOffset(dateTime, this.TCompany_tz);
                // Hour and minute collapse into one count, hours times 60 plus minutes, held as
                // that many seconds in a TimeSpan. Both window bounds use the same scale, so only
                // their order matters: 21:30 gives 1290 and 06:00 gives 360.
                TimeSpan time = TimeSpan.FromSeconds(dateTime.Value.Hour * 60 + dateTime.Value.Minute);
                TimeSpan nightStart = TimeSpan.FromSeconds(NightStartHours.Value * 60 + NightStartMinutes.Value);
                TimeSpan nightEnd = TimeSpan.FromSeconds(NightEndHours.Value * 60 + NightEndMinutes.Value);
                // A window that crosses midnight is night before the end or at or after the start.
                // For example, with 21:00 to 06:00, 23:30 and 05:59 are night while 06:00 and 12:00
                // are day. A window within one day, such as 00:00 to 05:00, is night between them.
                if (nightStart <= nightEnd ? (time >= nightStart && time < nightEnd) : ((time < nightEnd) || (time >= nightStart)))
                    isNight = true;
            }
            return isNight;
        }

        /**
         * Obtient le ratio d'heures de jour pendant l'intervale de temps défini par les paramètres dateTime1 et dateTime2.
         */
        public double? GetDayNightRatio(DateTimeOffset? dateTime1, DateTimeOffset? dateTime2)
        {
            // Both ends pass through ApplyDateTimeOffset first, and if either is null afterwards
            // the ratio is unknown and null is returned.
            dateTime1 = CoreUtils.Date.ApplyDateTimeOffset(dateTime1, this.TCompany_tz);
            dateTime2 = CoreUtils.Date.ApplyDateTimeOffset(dateTime2, this.TCompany_tz);
            if (dateTime1 == null || dateTime2 == null)
            {
                return null;
            }
            else if (NightEndHours == null || NightStartHours == null || NightEndMinutes == null || NightStartMinutes == null)
            {
                // Missing night hours make the whole trip count as day, giving 1, as isNight
                // then reports.
                return 1;
            }
            // A start equal to the end would give zero-length day segments and no progress through
            // the loop, so the trip is treated as fully day instead.
            if (NightEndHours == NightStartHours && NightEndMinutes == NightStartMinutes)
            {
                return 1;
            }

            // The walk starts at the departure, in the state isNight reports for it, with both
            // totals at zero.
            DateTimeOffset currentTime = dateTime1.Value;
            bool isNight = this.isNight(currentTime);
            TimeSpan nightTime = TimeSpan.FromMinutes(0);
            TimeSpan dayTime = TimeSpan.FromMinutes(0);

            // Each pass measures one stretch from currentTime to the next switch point. The last
            // pass measures a partial stretch, once the arrival falls before a switch point.
            DateTimeOffset? nextStopTime = null;
            while (true)
            {
                // The next switch is built on the same calendar day and offset as currentTime, at
                // second zero. It is the night end when inside night and the night start
                // otherwise.
                nextStopTime = new DateTimeOffset(currentTime.Year, currentTime.Month, currentTime.Day, (isNight == true ? NightEndHours.Value : NightStartHours.Value), (isNight == true ? NightEndMinutes.Value : NightStartMinutes.Value), 0, currentTime.Offset);
                // on s'assure que l'heure de début est atteinte, sinon on temporise le switch de jour à nuit au lendemain
                if (!nextStopTime.HasValue) return null;

                // A switch time already passed that day moves to the next day, so at 21:00 inside
                // night the 06:00 end becomes 06:00 tomorrow. An equal time is not moved, which
                // adds a zero-length stretch and flips the state.
                if (currentTime > nextStopTime.Value)
                    nextStopTime = nextStopTime.Value.AddDays(1);

                // An arrival before the switch ends the walk. An arrival exactly on the switch
                // adds the full stretch, and one more pass adds zero: with night from 21:00, a
                // trip from 20:00 to 21:00 gives 60 day minutes, 0 night minutes and a ratio of 1.
                if (dateTime2.Value < nextStopTime.Value)
                {
                    TimeSpan lastIntervalPeriod = dateTime2.Value - currentTime;

                    if (isNight == true)
                        nightTime = nightTime + lastIntervalPeriod;
                    else
                        dayTime = dayTime + lastIntervalPeriod;
                    break;
                }

                //périodes déjà passées

                TimeSpan intervalPeriod = nextStopTime.Value - currentTime;
                if (isNight == true)
                    nightTime = nightTime + intervalPeriod;
                else
                    dayTime = dayTime + intervalPeriod;

                //on réinitialise les données de la boucle
                currentTime = nextStopTime.Value;
                // Each crossing flips the state, so a long trip splits into alternating stretches.
                // With night from 21:00 to 06:00, a trip from 20:00 to 07:00 next day gives 60 +
                // 60 day minutes and 540 night minutes, a ratio of 120 / 660, about 0.18.
                isNight = !isNight;
            }

            // Example: night 21:00 to 06:00, trip 20:00 to 23:00. That gives 60 day minutes and
            // 120 night minutes, so the ratio is 60 / 180 = 0.333. An arrival equal to the
            // departure gives zero minutes and returns null.
            if ((nightTime.TotalMinutes + dayTime.TotalMinutes) != 0)
                return dayTime.TotalMinutes / (nightTime.TotalMinutes + dayTime.TotalMinutes);

            return null;
        }

        /**
         * Construit un ensemble de paramètres tarifaires correspondant aux tarifs de nuit ou de jour de cette instance en fonction de la date précisée.
         */
        public PricingParametersSet getParametersForTime(DateTimeOffset? dateTime)
        {
            // A null time or an incomplete night window makes isNight false, so the day set is the
            // fallback.
            if (this.isNight(dateTime))
            {
                return this.getParametersForNight();
            }
            else
            {
                return this.getParametersForDay();
            }
        }

        /**
         * Crée un objet PricingParameters à partir de l'objet JSON jsonObject passé en paramètre
         */
        public static PricingParameters FromJsonObject(JsonObject jsonObject)
        {
            // Every field starts null and is set only when its key exists with the expected JSON
            // type, so missing, null or mistyped entries leave it null. A null jsonObject gives an
            // instance with all values null.
            PricingParameters result = new PricingParameters();

            if (jsonObject != null)
            {
                // Declared here so the applied flag can be fetched and tested in one expression
                // inside the promo block.
                JsonValue appliedValue = null;
                // The day block is read only when day is a JSON object, and each rate inside must
                // be a number; waiting_minutes_free is cast to int, the others to double.
                if (jsonObject.ContainsKey("day") && jsonObject["day"] != null && jsonObject["day"].JsonType == JsonType.Object)
                {
                    if (jsonObject["day"].ContainsKey("kilometer_price") && jsonObject["day"]["kilometer_price"] != null && jsonObject["day"]["kilometer_price"].JsonType == JsonType.Number)
                        result.KilometerPriceDay = (double)jsonObject["day"]["kilometer_price"];

                    if (jsonObject["day"].ContainsKey("minutes_per_kilometer") && jsonObject["day"]["minutes_per_kilometer"] != null && jsonObject["day"]["minutes_per_kilometer"].JsonType == JsonType.Number)
                        result.MinutesPerKilometerDay = (double)jsonObject["day"]["minutes_per_kilometer"];

                    if (jsonObject["day"].ContainsKey("overtime_minute_price") && jsonObject["day"]["overtime_minute_price"] != null && jsonObject["day"]["overtime_minute_price"].JsonType == JsonType.Number)
                        result.OvertimeMinutePriceDay = (double)jsonObject["day"]["overtime_minute_price"];

                    if (jsonObject["day"].ContainsKey("waiting_minute_price") && jsonObject["day"]["waiting_minute_price"] != null && jsonObject["day"]["waiting_minute_price"].JsonType == JsonType.Number)
                        result.WaitingMinutePriceDay = (double)jsonObject["day"]["waiting_minute_price"];

                    if (jsonObject["day"].ContainsKey("waiting_minutes_free") && jsonObject["day"]["waiting_minutes_free"] != null && jsonObject["day"]["waiting_minutes_free"].JsonType == JsonType.Number)
                        result.WaitingMinutesFreeDay = (int)jsonObject["day"]["waiting_minutes_free"];

                    if (jsonObject["day"].ContainsKey("trip_minimum_price") && jsonObject["day"]["trip_minimum_price"] != null && jsonObject["day"]["trip_minimum_price"].JsonType == JsonType.Number)
                        result.TripMinimumPriceDay = (double)jsonObject["day"]["trip_minimum_price"];

                    if (jsonObject["day"].ContainsKey("forfait_base_price") && jsonObject["day"]["forfait_base_price"] != null && jsonObject["day"]["forfait_base_price"].JsonType == JsonType.Number)
                        result.ForfaitBasePriceDay = (double)jsonObject["day"]["forfait_base_price"];

                    if (jsonObject["day"].ContainsKey("forfait_kilometer_price") && jsonObject["day"]["forfait_kilometer_price"] != null && jsonObject["day"]["forfait_kilometer_price"].JsonType == JsonType.Number)
                        result.ForfaitKilometerPriceDay = (double)jsonObject["day"]["forfait_kilometer_price"];
                }

                // Uses the same key names and checks as the day block and fills the Night fields.
                if (jsonObject.ContainsKey("night") && jsonObject["night"] != null && jsonObject["night"].JsonType == JsonType.Object)
                {
                    if (jsonObject["night"].ContainsKey("kilometer_price") && jsonObject["night"]["kilometer_price"] != null && jsonObject["night"]["kilometer_price"].JsonType == JsonType.Number)
                        result.KilometerPriceNight = (double)jsonObject["night"]["kilometer_price"];

                    if (jsonObject["night"].ContainsKey("minutes_per_kilometer") && jsonObject["night"]["minutes_per_kilometer"] != null && jsonObject["night"]["minutes_per_kilometer"].JsonType == JsonType.Number)
                        result.MinutesPerKilometerNight = (double)jsonObject["night"]["minutes_per_kilometer"];

                    if (jsonObject["night"].ContainsKey("overtime_minute_price") && jsonObject["night"]["overtime_minute_price"] != null && jsonObject["night"]["overtime_minute_price"].JsonType == JsonType.Number)
                        result.OvertimeMinutePriceNight = (double)jsonObject["night"]["overtime_minute_price"];

                    if (jsonObject["night"].ContainsKey("waiting_minute_price") && jsonObject["night"]["waiting_minute_price"] != null && jsonObject["night"]["waiting_minute_price"].JsonType == JsonType.Number)
                        result.WaitingMinutePriceNight = (double)jsonObject["night"]["waiting_minute_price"];

                    if (jsonObject["night"].ContainsKey("waiting_minutes_free") && jsonObject["night"]["waiting_minutes_free"] != null && jsonObject["night"]["waiting_minutes_free"].JsonType == JsonType.Number)
                        result.WaitingMinutesFreeNight = (int)jsonObject["night"]["waiting_minutes_free"];

                    if (jsonObject["night"].ContainsKey("trip_minimum_price") && jsonObject["night"]["trip_minimum_price"] != null && jsonObject["night"]["trip_minimum_price"].JsonType == JsonType.Number)
                        result.TripMinimumPriceNight = (double)jsonObject["night"]["trip_minimum_price"];

                    if (jsonObject["night"].ContainsKey("forfait_base_price") && jsonObject["night"]["forfait_base_price"] != null && jsonObject["night"]["forfait_base_price"].JsonType == JsonType.Number)
                        result.ForfaitBasePriceNight = (double)jsonObject["night"]["forfait_base_price"];

                    if (jsonObject["night"].ContainsKey("forfait_kilometer_price") && jsonObject["night"]["forfait_kilometer_price"] != null && jsonObject["night"]["forfait_kilometer_price"].JsonType == JsonType.Number)
                        result.ForfaitKilometerPriceNight = (double)jsonObject["night"]["forfait_kilometer_price"];
                }

                // Forfait distances come from their own forfait object, each cast to int.
                if (jsonObject.ContainsKey("forfait") && jsonObject["forfait"] != null && jsonObject["forfait"].JsonType == JsonType.Object)
                {
                    if (jsonObject["forfait"].ContainsKey("forfait_distance") && jsonObject["forfait"]["forfait_distance"] != null && jsonObject["forfait"]["forfait_distance"].JsonType == JsonType.Number)
                        result.ForfaitDistance = (int)jsonObject["forfait"]["forfait_distance"];

                    if (jsonObject["forfait"].ContainsKey("forfait_distance_min") && jsonObject["forfait"]["forfait_distance_min"] != null && jsonObject["forfait"]["forfait_distance_min"].JsonType == JsonType.Number)
                        result.ForfaitDistanceMin = (int)jsonObject["forfait"]["forfait_distance_min"];

                    if (jsonObject["forfait"].ContainsKey("forfait_distance_max") && jsonObject["forfait"]["forfait_distance_max"] != null && jsonObject["forfait"]["forfait_distance_max"].JsonType == JsonType.Number)
                        result.ForfaitDistanceMax = (int)jsonObject["forfait"]["forfait_distance_max"];
                }

                // promo_code is read through CoreUtils.TryGetJsonValue and used only when the
                // result is not null. The null-conditional reads keep every promo field null if
                // PromoCode.FromJsonObject returns null.
                var promoCodeJsonObj = (JsonObject)CoreUtils.TryGetJsonValue(jsonObject, "promo_code", JsonType.Object);
                if (promoCodeJsonObj != null)
                {
                    var promoCode = VTCMobile_Core.PromoCode.FromJsonObject(promoCodeJsonObj);
                    result.PromoCodeCode = promoCode?.Code;
                    result.PromoCodeDiscountTypeCode = promoCode?.DiscountTypeCode;
                    result.PromoCodeDiscountAbsoluteValue = promoCode?.DiscountAbsoluteValue;
                    result.PromoCodeApplicableWhenNotForfait = promoCode?.ApplicableWhenNotForfait;
                    result.PromoCodeDiscountProportionalValue = promoCode?.DiscountProportionalValue;

                    // The applied flag sits inside the promo_code object, not at the top level, so
                    // without a promo object PromoCodeApplied stays null.
                    if ((appliedValue = CoreUtils.TryGetJsonValue(promoCodeJsonObj, "applied", JsonType.Boolean)) != null)
                    {
                        result.PromoCodeApplied = (bool)appliedValue;
                    }
                }

                // The night start string is split on colons: the first part gives the hours and
                // the second the minutes, each set only if it parses as an integer. 21:30 gives 21
                // and 30, 21:30:00 also gives 21 and 30, and 21 alone sets the hours but leaves
                // the minutes null, which makes isNight report day.
                if (jsonObject.ContainsKey("night_start") && jsonObject["night_start"] != null && jsonObject["night_start"].JsonType == JsonType.String)
                {
                    string[] splittedDuration = ((string)jsonObject["night_start"]).Split(new char[] { ':' });
                    int hours;
                    if (splittedDuration.Length > 0 && int.TryParse(splittedDuration[0], out hours))
                        result.NightStartHours = hours;

                    int minutes;
                    if (splittedDuration.Length > 1 && int.TryParse(splittedDuration[1], out minutes))
                        result.NightStartMinutes = minutes;
                }

                // Parsed like night_start into NightEndHours and NightEndMinutes; a part that
                // fails to parse leaves its field null rather than zero.
                if (jsonObject.ContainsKey("night_end") && jsonObject["night_end"] != null && jsonObject["night_end"].JsonType == JsonType.String)
                {
                    string[] splittedDuration = ((string)jsonObject["night_end"]).Split(new char[] { ':' });
                    int hours;
                    if (splittedDuration.Length > 0 && int.TryParse(splittedDuration[0], out hours))
                        result.NightEndHours = hours;

                    int minutes;
                    if (splittedDuration.Length > 1 && int.TryParse(splittedDuration[1], out minutes))
                        result.NightEndMinutes = minutes;
                }

                // Accepted only as a JSON number, so a string value leaves TCompany_tz null.
                if (jsonObject.ContainsKey("tcompany_tz") && jsonObject["tcompany_tz"] != null && jsonObject["tcompany_tz"].JsonType == JsonType.Number)
                    result.TCompany_tz = (int)jsonObject["tcompany_tz"];
            }

            return result;
        }

        /**
         * Structure les paramètres de calcul tarifaires.
         */
        public class PricingParametersSet
        {
            /// <summary>
            /// Flat bundle of one period's rates, produced by getParametersForDay or
            /// getParametersForNight, with public nullable fields carrying whatever value the
            /// source held.
            /// </summary>
            public double? KilometerPrice;
            public double? MinutesPerKilometer;
            public double? OvertimeMinutePrice;
            public double? WaitingMinutePrice;
            public int? WaitingMinutesFree;
            public double? TripMinimumPrice;
            /// <summary>
            /// The explicit null initializers match the default for nullable fields, so these two
            /// start null like the rest.
            /// </summary>
            public double? ForfaitBasePrice = null;
            public double? ForfaitKilometerPrice = null;
        }
    }
}
