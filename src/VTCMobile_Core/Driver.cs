/*
 * Holds a driver record that is both a local SQLite row and the client copy of the server's driver
 * data. FromJsonObject builds a fresh Driver from a server JSON object, UpdateFromOther folds such
 * a fresh copy into an existing record, and profileToJsonObject turns the editable profile back
 * into JSON. The attached Vehicle object travels with the driver but is not a column of the driver
 * row; only the Vehicle_fk integer is stored.
 */
using System;
using SQLite;
using System.Json;
using static VTCMobile_Core.CoreUtils;

namespace VTCMobile_Core {
	public class Driver {
        #region Attributes
        // Local databank attributes
        [PrimaryKey, AutoIncrement]
        public int? LocalId { get; set; }
        // Remote server databank attributes
        public int? RemoteId { get; set; }
        public int? Title { get; set; }
        /// <summary>
        /// MaxLength only sizes the column in the schema; the setters do not trim, so a longer
        /// string from the server reaches the property as is.
        /// </summary>
        [MaxLength(75)]
        public string FirstName { get; set; }
        [MaxLength(75)]
        public string LastName { get; set; }
        [MaxLength(75)]
        public string Nickname { get; set; }
        [MaxLength(255)]
        public string Email { get; set; }
        [MaxLength(20)]
        public string PhoneNumber { get; set; }
        [MaxLength(2)]
        public string PhoneNumberCountry { get; set; }
        public bool? PhoneNumberConfirmed { get; set; }
        /// <summary>
        /// Neither FromJsonObject nor UpdateFromOther touches the picture fields, so a local record
        /// keeps its picture across server updates.
        /// </summary>
        public byte[] PictureData { get; set; }
        public bool? PictureHasBeenFetched { get; set; }
        // Position attributes
        public DateTimeOffset? PositionDate { get; set; }
        public double? PositionLatitude { get; set; }
        public double? PositionLongitude { get; set; }
        // FK attributes
        [Ignore]
        public Vehicle Vehicle { get; set; }
        /// <summary>
        /// Stored link to the vehicle row; no method in this class sets it from Vehicle or from the
        /// vehicle's LocalId.
        /// </summary>
        public int? Vehicle_fk { get; set; }

        // Utility attributes
        public bool PictureIsLoading;
        #endregion

        /// <summary>
        /// Every property starts null so a missing JSON key reads as unknown; PhoneNumberCountry
        /// and the three position fields are not listed but start null by default anyway.
        /// </summary>
        public Driver () {
			LocalId = null;
			RemoteId = null;
			Title = null;
			FirstName = null;
			LastName = null;
			Nickname = null;
			Email = null;
			PhoneNumber = null;
			PhoneNumberConfirmed = null;
			PictureData = null;
			PictureHasBeenFetched = null;
			Vehicle = null;
			Vehicle_fk = null;
		}

		/// <summary>
		/// Merges server data into this record: a null in other never erases a known value, except
		/// for the position, copied unconditionally below.
		/// </summary>
		public void UpdateFromOther(Driver other) {
			if (other == null) { return; }
			// LocalId, PictureData, PictureHasBeenFetched and Vehicle_fk are never taken from
			// other, so the local row identity and picture survive a merge.
			if ( other.RemoteId != null ) RemoteId = other.RemoteId;
			if ( other.Title != null ) Title = other.Title;
			if ( other.FirstName != null ) FirstName = other.FirstName;
			if ( other.LastName != null ) LastName = other.LastName;
			if ( other.Nickname != null ) Nickname = other.Nickname;
			if ( other.Email != null ) Email = other.Email;
			if ( other.PhoneNumber != null ) PhoneNumber = other.PhoneNumber;
			if ( other.PhoneNumberCountry != null ) PhoneNumberCountry = other.PhoneNumberCountry;
			if ( other.PhoneNumberConfirmed != null ) PhoneNumberConfirmed = other.PhoneNumberConfirmed;
			// The reference itself is taken rather than merged through Vehicle.UpdateFromOther, so
			// both drivers then share one Vehicle object and Vehicle_fk keeps its old value.
			if ( other.Vehicle != null ) Vehicle = other.Vehicle ;
            // Example: if other was built from JSON with no position object, all three fields
            // become null here.
            PositionDate = other.PositionDate;
            PositionLatitude = other.PositionLatitude;
            PositionLongitude = other.PositionLongitude;
		}

		/// <summary>
		/// Returns a new Driver even for null input; each field is set only when its key exists, is
		/// not JSON null and has the expected JSON type, otherwise it stays null. For example an id
		/// sent as the string "7" leaves RemoteId null.
		/// </summary>
		public static Driver FromJsonObject(JsonObject jsonObject) {
			Driver driver = new Driver();
			if (jsonObject != null) {
				if (jsonObject.ContainsKey("id") && jsonObject["id"] != null && jsonObject["id"].JsonType == JsonType.Number) {
					driver.RemoteId = jsonObject["id"];
				}
				if (jsonObject.ContainsKey("title") && jsonObject["title"] != null && jsonObject["title"].JsonType == JsonType.Number) {
					driver.Title = jsonObject["title"];
				}
				if (jsonObject.ContainsKey("firstname") && jsonObject["firstname"] != null && jsonObject["firstname"].JsonType == JsonType.String) {
					driver.FirstName = jsonObject["firstname"];
				}
				if (jsonObject.ContainsKey("lastname") && jsonObject["lastname"] != null && jsonObject["lastname"].JsonType == JsonType.String) {
					driver.LastName = jsonObject["lastname"];
				}
				if (jsonObject.ContainsKey("nickname") && jsonObject["nickname"] != null && jsonObject["nickname"].JsonType == JsonType.String) {
					driver.Nickname = jsonObject["nickname"] ;
				}
				if (jsonObject.ContainsKey("email") && jsonObject["email"] != null && jsonObject["email"].JsonType == JsonType.String) {
					driver.Email = jsonObject["email"];
				}
				if (jsonObject.ContainsKey("phonenumber") && jsonObject["phonenumber"] != null && jsonObject["phonenumber"].JsonType == JsonType.String) {
					driver.PhoneNumber = jsonObject["phonenumber"];
				}
				if (jsonObject.ContainsKey("phonenumber_country") && jsonObject["phonenumber_country"] != null && jsonObject["phonenumber_country"].JsonType == JsonType.String) {
					driver.PhoneNumberCountry = jsonObject["phonenumber_country"];
				}
				if (jsonObject.ContainsKey("phonenumber_confirmed") && jsonObject["phonenumber_confirmed"] != null && jsonObject["phonenumber_confirmed"].JsonType == JsonType.Boolean) {
					driver.PhoneNumberConfirmed = jsonObject["phonenumber_confirmed"];
				}
				// The server key is car; it is parsed into a new Vehicle with no LocalId, and
				// Vehicle_fk is not filled in.
				if (jsonObject.ContainsKey ("car") && jsonObject ["car"] != null && jsonObject ["car"].JsonType == JsonType.Object) {
					driver.Vehicle = Vehicle.FromJsonObject ((JsonObject)jsonObject ["car"]);
				}
                // Position is a nested object whose date, latitude and longitude are each checked
                // on their own, so a partial object fills only the fields it carries.
                if (jsonObject.ContainsKey("position") && jsonObject["position"] != null && jsonObject["position"].JsonType == JsonType.Object) {
                    if (jsonObject["position"].ContainsKey("date") && jsonObject["position"]["date"] != null && jsonObject["position"]["date"].JsonType == JsonType.Number) {
                        driver.PositionDate = Date.DateTimeOffsetFromTimestamp((int)jsonObject["position"]["date"]);
                    }
                    if (jsonObject["position"].ContainsKey("latitude") && jsonObject["position"]["latitude"] != null && jsonObject["position"]["latitude"].JsonType == JsonType.Number) {
                        driver.PositionLatitude = jsonObject["position"]["latitude"];
                    }
                    if (jsonObject["position"].ContainsKey("longitude") && jsonObject["position"]["longitude"] != null && jsonObject["position"]["longitude"].JsonType == JsonType.Number) {
                        driver.PositionLongitude = jsonObject["position"]["longitude"];
                    }
                }
			}
			return driver;
		}

		/// <summary>
		/// Builds a profile body with six keys only; email, nickname, picture, position and vehicle
		/// are not sent.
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
