/*
 * Holds one alternative-payment request for an order as a SQLite row whose fields are all
 * nullable. The date's offset is kept separately in Date_tz as whole minutes, so it can be
 * restored later.
 */
using System;
using SQLite;

namespace VTCMobile_Core
{
    public class AlternativePaymentRequest
    {
        public AlternativePaymentRequest()
        {
            LocalId = null;
            OrderRemoteId = null;
            Date = null;
            Date_tz = null;
            Delayed = null;
            Payment = null;
        }

        [PrimaryKey, AutoIncrement]
        public int? LocalId { get; set; }

        public int? OrderRemoteId { get; set; }

        public DateTimeOffset? Date { get; set; }
        public int? Date_tz { get; set; }

        public bool? Delayed { get; set; }

        public bool? Payment { get; set; }

        /// <summary>
        /// Passes Date together with the stored Date_tz minutes to
        /// CoreUtils.Date.ApplyDateTimeOffset and keeps its result as the new Date.
        /// </summary>
        public void ApplyDateTimeOffsets()
        {
            Date = CoreUtils.Date.ApplyDateTimeOffset(Date, Date_tz);
        }

        /// <summary>
        /// Example: a Date at +02:00 stores 120, and at -05:00 stores -300; a null Date leaves
        /// Date_tz unchanged.
        /// </summary>
        public void UpdateDateTimeOffsets()
        {
            if (Date != null)
                Date_tz = (int)Date.Value.Offset.TotalMinutes;
        }
    }
}
