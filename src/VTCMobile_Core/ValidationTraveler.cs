/*
 * Stores one traveler-side validation record as a SQLite row, with nullable fields and an
 * auto-increment local key. The Date property has a companion Date_tz column that holds its UTC
 * offset in whole minutes. UpdateDateTimeOffsets writes that offset from Date, and
 * ApplyDateTimeOffsets passes the pair back through CoreUtils.Date.ApplyDateTimeOffset.
 */
using System;
using SQLite;

namespace VTCMobile_Core
{
    public class ValidationTraveler
    {
        [PrimaryKey, AutoIncrement]
        public int? LocalId { get; set; }

        public int? OrderRemoteId { get; set; }
        public DateTimeOffset? Date { get; set; }
        public int? Date_tz { get; set; }
        public bool? Delayed { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public bool? Problem { get; set; }

        /// <summary>
        /// Limits the stored comment column to 10000 characters through the SQLite MaxLength
        /// attribute.
        /// </summary>
        [MaxLength(10000)]
        public string Comment { get; set; }
		public bool? ViaDriver { get; set; }

        public ValidationTraveler()
        {
            LocalId = null;
            OrderRemoteId = null;
            Date = null;
            Date_tz = null;
            Delayed = null;
            Latitude = null;
            Longitude = null;
            Problem = null;
            Comment = null;
			ViaDriver = null;
        }

        public void ApplyDateTimeOffsets()
        {
            Date = CoreUtils.Date.ApplyDateTimeOffset(Date, Date_tz);
        }

        /// <summary>
        /// When Date is null, Date_tz keeps its previous value. Otherwise an offset of +01:00 is
        /// stored as 60.
        /// </summary>
        public void UpdateDateTimeOffsets()
        {
            if (Date != null)
            {
                Date_tz = (int)Date.Value.Offset.TotalMinutes;
            }
        }
    }
}
