/*
 * Holds a passenger record stored as a local SQLite row and mirrored from the server, including
 * saved payment card details. FromJsonObject builds a fresh Traveler from server JSON,
 * UpdateFromOther folds that copy into an existing record without erasing known values, and
 * profileToJsonObject sends the editable profile back. Because a merge never clears payment
 * fields, ClearPayment is needed to drop a stored card.
 */
using System;
using SQLite;
using System.Json;
using static VTCMobile_Core.CoreUtils;

namespace VTCMobile_Core {
	public class Traveler {
        #region Attributes
        // Local databank attributes
        [PrimaryKey, AutoIncrement]
        public int? LocalId { get; set; }
        // Remote server databank attributes
        public int? RemoteId { get; set; }
        public int? Title { get; set; }
        [MaxLength(75)]
        public string FirstName { get; set; }
        [MaxLength(75)]
        public string LastName { get; set; }
        [MaxLength(255)]
        public string Email { get; set; }
        [MaxLength(20)]
        public string PhoneNumber { get; set; }
        [MaxLength(2)]
        public string PhoneNumberCountry { get; set; }
        public bool? PhoneNumberConfirmed { get; set; }
        public byte[] PictureData { get; set; }
        public bool? PictureHasBeenFetched { get; set; }
        [MaxLength(255)]
        public string PaymentBrand { get; set; }
        /// <summary>
        /// Kept as a string of at most 16 characters in the schema; HasPayment depends on this one
        /// field alone, so a brand or expiry without a number still counts as no payment.
        /// </summary>
        [MaxLength(16)]
        public string PaymentNumber { get; set; }
        /// <summary>
        /// Year and month are separate nullable ints taken straight from the server numbers; no
        /// range check is made on either.
        /// </summary>
        public int? PaymentExpirationYear { get; set; }
        public int? PaymentExpirationMonth { get; set; }

        // Utility attributes
        [Ignore]
        public bool HasPayment { get { return PaymentNumber != null; } }
        public bool PictureIsLoading;
        #endregion

		/// <summary>
		/// PhoneNumberCountry is not listed but starts null by default, like every other property
		/// here.
		/// </summary>
		public Traveler () {
			LocalId = null;
			RemoteId = null;
			Title = null;
			FirstName = null;
			LastName = null;
			Email = null;
			PhoneNumber = null;
			PhoneNumberConfirmed = null;
			PictureData = null;
			PictureHasBeenFetched = null;
			PaymentBrand = null;
			PaymentNumber = null;
			PaymentExpirationYear = null;
			PaymentExpirationMonth = null;
		}


		/// <summary>
		/// Nulls the four payment fields, which turns HasPayment false; profile and picture fields
		/// are left untouched.
		/// </summary>
		public void ClearPayment() {
			PaymentBrand = null;
			PaymentNumber = null;
			PaymentExpirationYear = null;
			PaymentExpirationMonth = null;
		}

		/// <summary>
		/// Copies each non-null value from other; unlike Driver's merge, RemoteId is not taken, and
		/// LocalId and the picture fields are never copied either. Example: a server copy with no
		/// payment object leaves a stored card number in place.
		/// </summary>
		public void UpdateFromOther(Traveler other) {
			if (other == null) { return; }
			if ( other.Title != null ) Title = other.Title;
			if ( other.FirstName != null ) FirstName = other.FirstName;
			if ( other.LastName != null ) LastName = other.LastName;
			if ( other.Email != null ) Email = other.Email;
			if ( other.PhoneNumber != null ) PhoneNumber = other.PhoneNumber;
			if ( other.PhoneNumberCountry != null ) PhoneNumberCountry = other.PhoneNumberCountry;
			if ( other.PhoneNumberConfirmed != null ) PhoneNumberConfirmed = other.PhoneNumberConfirmed;
			if ( other.PaymentBrand != null ) PaymentBrand = other.PaymentBrand;
			if ( other.PaymentNumber != null ) PaymentNumber = other.PaymentNumber;
			if ( other.PaymentExpirationYear != null ) PaymentExpirationYear = other.PaymentExpirationYear;
			if ( other.PaymentExpirationMonth != null ) PaymentExpirationMonth = other.PaymentExpirationMonth;
		}

		/// <summary>
		/// Returns a new Traveler even for null input; a field is set only when its key is present,
		/// not JSON null and of the expected JSON type, otherwise it stays null.
		/// </summary>
		public static Traveler FromJsonObject(JsonObject jsonObject) {
			Traveler traveler = new Traveler();
			if (jsonObject != null) {
				if (jsonObject.ContainsKey("id") && jsonObject["id"] != null && jsonObject["id"].JsonType == JsonType.Number) {
					traveler.RemoteId = jsonObject["id"];
				}
				if (jsonObject.ContainsKey("title") && jsonObject["title"] != null && jsonObject["title"].JsonType == JsonType.Number) {
					traveler.Title = jsonObject["title"];
				}
				if (jsonObject.ContainsKey("firstname") && jsonObject["firstname"] != null && jsonObject["firstname"].JsonType == JsonType.String) {
					traveler.FirstName = jsonObject["firstname"];
				}
				if (jsonObject.ContainsKey("lastname") && jsonObject["lastname"] != null && jsonObject["lastname"].JsonType == JsonType.String) {
					traveler.LastName = jsonObject["lastname"];
				}
				if (jsonObject.ContainsKey("email") && jsonObject["email"] != null && jsonObject["email"].JsonType == JsonType.String) {
					traveler.Email = jsonObject["email"];
				}
				if (jsonObject.ContainsKey("phonenumber") && jsonObject["phonenumber"] != null && jsonObject["phonenumber"].JsonType == JsonType.String) {
					traveler.PhoneNumber = jsonObject["phonenumber"];
				}
				if (jsonObject.ContainsKey("phonenumber_country") && jsonObject["phonenumber_country"] != null && jsonObject["phonenumber_country"].JsonType == JsonType.String) {
					traveler.PhoneNumberCountry = jsonObject["phonenumber_country"];
				}
				if (jsonObject.ContainsKey("phonenumber_confirmed") && jsonObject["phonenumber_confirmed"] != null && jsonObject["phonenumber_confirmed"].JsonType == JsonType.Boolean) {
					traveler.PhoneNumberConfirmed = jsonObject["phonenumber_confirmed"];
				}
				// Payment values are read only from the nested payment object, and a payment
				// object missing some keys fills only the ones present.
				if (jsonObject.ContainsKey("payment") && jsonObject["payment"] != null && jsonObject["payment"].JsonType == JsonType.Object) {
					if (jsonObject["payment"].ContainsKey("brand") && jsonObject["payment"]["brand"] != null && jsonObject["payment"]["brand"].JsonType == JsonType.String) {
						traveler.PaymentBrand = jsonObject["payment"]["brand"];
					}
					if (jsonObject["payment"].ContainsKey("number") && jsonObject["payment"]["number"] != null && jsonObject["payment"]["number"].JsonType == JsonType.String) {
						traveler.PaymentNumber = jsonObject["payment"]["number"];
					}
					if (jsonObject["payment"].ContainsKey("expirationmonth") && jsonObject["payment"]["expirationmonth"] != null && jsonObject["payment"]["expirationmonth"].JsonType == JsonType.Number) {
						traveler.PaymentExpirationMonth = jsonObject["payment"]["expirationmonth"];
					}
					if (jsonObject["payment"].ContainsKey("expirationyear") && jsonObject["payment"]["expirationyear"] != null && jsonObject["payment"]["expirationyear"].JsonType == JsonType.Number) {
						traveler.PaymentExpirationYear = jsonObject["payment"]["expirationyear"];
					}
				}
			}
			return traveler;
		}

		/// <summary>
		/// Sends only six profile keys; email and all payment fields are never included in this
		/// body.
		/// </summary>
		public JsonObject profileToJsonObject () {
			return new JsonObject (
				new System.Collections.Generic.KeyValuePair<string, JsonValue> ("title", Title),
				new System.Collections.Generic.KeyValuePair<string, JsonValue> ("lastname", LastName),
				new System.Collections.Generic.KeyValuePair<string, JsonValue> ("firstname", FirstName),
				new System.Collections.Generic.KeyValuePair<string, JsonValue> ("phonenumber", PhoneNumber),
				new System.Collections.Generic.KeyValuePair<string, JsonValue> ("phonenumber_country", PhoneNumberCountry),
				new System.Collections.Generic.KeyValuePair<string, JsonValue> ("phonenumber_confirmed", PhoneNumberConfirmed)
			);
		}
	}
}
