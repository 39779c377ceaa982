/*
 * Holds a vehicle as a local SQLite row filled from server JSON, with FromJsonObject parsing a
 * server object into a fresh Vehicle and UpdateFromOther folding such a copy into an existing one,
 * keeping any value the copy leaves null.
 */
using SQLite;
using System.Json;

namespace VTCMobile_Core {
    public class Vehicle {
		#region Attributes
		// Local databank attributes
        [PrimaryKey, AutoIncrement]
		public int? LocalId { get; set; }
		// Remote server databank attributes
		public int? CategoryRemoteId { get; set; }
		[MaxLength(255)]
		public string CategoryName { get; set; }
        [MaxLength(255)]
        public string Brand { get; set; }
        [MaxLength(255)]
        public string Model { get; set; }
        [MaxLength(255)]
        public string Plate { get; set; }
        [MaxLength(255)]
        public string Color { get; set; }
		#endregion

		public Vehicle() {
			LocalId = null;
			CategoryRemoteId = null;
            CategoryName = null;
            Brand = null;
            Model = null;
            Plate = null;
            Color = null;
		}

		/// <summary>
		/// LocalId is never copied, so the target keeps its own row identity; for example a server
		/// copy carrying only a new plate changes Plate alone.
		/// </summary>
		public void UpdateFromOther(Vehicle other) {
			if (other == null) { return; }
			if (other.CategoryRemoteId != null) CategoryRemoteId = other.CategoryRemoteId;
			if (other.CategoryName != null) CategoryName = other.CategoryName;
			if (other.Brand != null) Brand = other.Brand;
			if (other.Model != null) Model = other.Model;
			if (other.Plate != null) Plate = other.Plate;
			if (other.Color != null) Color = other.Color;
		}

		/// <summary>
		/// Returns a new Vehicle even for null input; each field is set only when its key holds a
		/// non-null value of the expected JSON type.
		/// </summary>
		public static Vehicle FromJsonObject(JsonObject jsonObject) {
			Vehicle vehicle = new Vehicle ();
			if (jsonObject != null) {
				// The category comes in two shapes: a bare string fills CategoryName only, while
				// an object can fill CategoryRemoteId from id and CategoryName from name; any
				// other JSON type leaves both null.
				if (jsonObject.ContainsKey ("category") && jsonObject ["category"] != null) {
					if (jsonObject ["category"].JsonType == JsonType.String) {
						vehicle.CategoryName = jsonObject ["category"];
					} else if (jsonObject ["category"].JsonType == JsonType.Object) {
						if (jsonObject ["category"].ContainsKey ("id") && jsonObject ["category"]["id"] != null && jsonObject ["category"]["id"].JsonType == JsonType.Number) {
							vehicle.CategoryRemoteId = jsonObject ["category"]["id"];
						}
						if (jsonObject ["category"].ContainsKey ("name") && jsonObject ["category"]["name"] != null && jsonObject ["category"]["name"].JsonType == JsonType.String) {
							vehicle.CategoryName = jsonObject ["category"]["name"];
						}
					}
				}
				if (jsonObject.ContainsKey ("brand") && jsonObject ["brand"] != null && jsonObject ["brand"].JsonType == JsonType.String) {
					vehicle.Brand = jsonObject ["brand"] ;
				}
				if (jsonObject.ContainsKey ("model") && jsonObject ["model"] != null && jsonObject ["model"].JsonType == JsonType.String) {
					vehicle.Model = jsonObject ["model"] ;
				}
				if (jsonObject.ContainsKey ("plate") && jsonObject ["plate"] != null && jsonObject ["plate"].JsonType == JsonType.String) {
					vehicle.Plate = jsonObject ["plate"] ;
				}
				if (jsonObject.ContainsKey ("color") && jsonObject ["color"] != null && jsonObject ["color"].JsonType == JsonType.String) {
					vehicle.Color = jsonObject ["color"] ;
				}
			}
			return vehicle;
		}
	}
}
