/*
 * Stores one driver-side validation record as a SQLite row with an auto-increment local key,
 * keeping every value nullable so unset fields stay null. Each of Date, OrderStartDate and
 * OrderEndDate has a companion _tz column that holds its UTC offset in whole minutes.
 * UpdateDateTimeOffsets copies each date's current offset into its _tz column.
 * ApplyDateTimeOffsets hands each date and its _tz back to CoreUtils.Date.ApplyDateTimeOffset, so
 * an offset recorded by the first can be put back on the dates by the second.
 */
using System;
using SQLite;

namespace VTCMobile_Core
{
    public class ValidationDriver
    {
        /// <summary>
        /// Left null until the SQLite library assigns the auto-increment key.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? LocalId { get; set; }

        public int? OrderRemoteId { get; set; }
        public DateTimeOffset? Date { get; set; }
        public int? Date_tz { get; set; }
        public bool? Delayed { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public int? DistanceDay { get; set; }
        public int? DistanceNight { get; set; }
		/// <summary>
		/// The Measured variants are kept next to the plain distance and duration values as
		/// separate columns.
		/// </summary>
		public int? DistanceDayMeasured { get; set; }
		public int? DistanceNightMeasured { get; set; }
		public int? DistanceForfaitExtra { get; set; }
        public TimeSpan? DurationDay { get; set; }
        public TimeSpan? DurationNight { get; set; }
		public TimeSpan? DurationDayMeasured { get; set; }
		public TimeSpan? DurationNightMeasured { get; set; }
		public TimeSpan? WaitTime { get; set; }
		public TimeSpan? WaitTimeMeasured { get; set; }
        public DateTimeOffset? OrderStartDate { get; set; }
        public int? OrderStartDate_tz { get; set; }
        public DateTimeOffset? OrderEndDate { get; set; }
        public int? OrderEndDate_tz { get; set; }
        public double? PriceToll { get; set; }
        public double? PriceTotal { get; set; }
        public double? PriceWaiting { get; set; }
        public double? PriceDistanceDay { get; set; }
        public double? PriceDistanceNight { get; set; }
        public double? PriceDurationDay { get; set; }
        public double? PriceDurationNight { get; set; }
        public double? PriceDiscount { get; set; }
        public double? PriceDiscountPromoCode { get; set; }
        public double? PriceSurcharge { get; set; }
        public bool? PromoCodeApplied { get; set; }
		public double? PriceForfaitBase { get; set; }
		public double? PriceForfaitExtra { get; set; }

        /// <summary>
        /// Properties not set here, such as the Measured and forfait values, also start as null,
        /// because each property is a nullable type.
        /// </summary>
        public ValidationDriver()
        {
            LocalId = null;
            OrderRemoteId = null;
            Date = null;
            Date_tz = null;
            Delayed = null;
            Latitude = null;
            Longitude = null;
            DistanceDay = null;
            DistanceNight = null;
            DurationDay = null;
            DurationNight = null;
            WaitTime = null;
            OrderStartDate = null;
            OrderStartDate_tz = null;
            OrderEndDate = null;
            OrderEndDate_tz = null;
            PriceToll = null;
            PriceTotal = null;
            PriceWaiting = null;
            PriceDistanceDay = null;
            PriceDistanceNight = null;
            PriceDurationDay = null;
            PriceDurationNight = null;
            PriceDiscount = null;
            PriceSurcharge = null;
        }

        public void ApplyDateTimeOffsets()
        {
            Date = CoreUtils.Date.ApplyDateTimeOffset(Date, Date_tz);
            OrderStartDate = CoreUtils.Date.ApplyDateTimeOffset(OrderStartDate, OrderStartDate_tz);
            OrderEndDate = CoreUtils.Date.ApplyDateTimeOffset(OrderEndDate, OrderEndDate_tz);
        }

        /// <summary>
        /// A null date leaves its _tz value unchanged rather than clearing it. The offset is
        /// truncated to whole minutes, so +02:00 gives 120 and -03:30 gives -210.
        /// </summary>
        public void UpdateDateTimeOffsets()
        {
            if (Date != null)
            {
                Date_tz = (int)Date.Value.Offset.TotalMinutes;
            }
            if (OrderStartDate != null)
            {
                OrderStartDate_tz = (int)OrderStartDate.Value.Offset.TotalMinutes;
            }
            if (OrderEndDate != null)
            {
                OrderEndDate_tz = (int)OrderEndDate.Value.Offset.TotalMinutes;
            }
        }
    }
}
