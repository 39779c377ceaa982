/*
 * Builds Place values from JSON, one object at a time or from an array, and derives location and
 * selectability flags from the parsed fields. FromJsonArray walks the array and hands each object
 * entry to FromJsonObject. FromJsonObject fills only the fields whose key is present with the
 * expected JSON type and leaves the rest null. There is no shared state, and every call returns
 * new instances.
 */
using System;
using System.Collections.Generic;
using System.Json;

namespace VTCMobile_Core
{
    public class Place
    {
        public Place()
        {
        }

        #region Properties

        public int? RemoteId { get; set; }            // == id => API > place()
        public string Name { get; set; }              // == name => API > place()
        public int? TypeRemoteId { get; set; }        // == type->id => API > place()

        public double? Latitude { get; set; }         // == latitude => API > place()
        public double? Longitude { get; set; }        // == longitude => API > place()

        /// <summary>
        /// True only when both coordinates were parsed; one coordinate alone does not count.
        /// </summary>
        public bool HasLocation { get { return Latitude != null && Longitude != null; } }

        public string City { get; set; }              // == city => API > place()
        /// <summary>
        /// A city made only of spaces counts as no city.
        /// </summary>
        public bool HasCity { get { return !string.IsNullOrWhiteSpace(City); } }

        public string GooglePlaceId { get; set; }     // == google_place_id => API > place()

        /// <summary>
        /// True only for a place with coordinates and no city: latitude and longitude set with City
        /// null or blank gives true, while any city text gives false.
        /// </summary>
        public bool IsChoosableByUser { get { return !HasCity && HasLocation; } }

        #endregion

        #region Json

        /// <summary>
        /// A null array gives an empty list, not null, and entries that are null or not JSON
        /// objects, such as a bare number in the array, are skipped without error.
        /// </summary>
        public static List<Place> FromJsonArray(JsonArray jsonArray)
        {
            List<Place> places = new List<Place>();
            if (jsonArray != null)
            {
                foreach (JsonValue jsonValue in jsonArray)
                {
                    if (jsonValue != null && jsonValue.JsonType == JsonType.Object)
                    {
                        Place place = FromJsonObject((JsonObject)jsonValue);
                        if (place != null) { places.Add(place); }
                    }
                }
            }
            return places;
        }

        public static Place FromJsonObject(JsonObject jsonObject)
        {
            Place place = new VTCMobile_Core.Place();
            // A null object still yields a Place with every property null, so callers get an
            // instance either way.
            if (jsonObject != null) 
            {
                if (jsonObject.ContainsKey("id") && jsonObject["id"] != null && jsonObject["id"].JsonType == JsonType.Number)
                {
                    place.RemoteId = (int)jsonObject["id"];
                }

                if (jsonObject.ContainsKey("name") && jsonObject["name"] != null && jsonObject["name"].JsonType == JsonType.String)
                {
                    place.Name = (string)jsonObject["name"];
                }

                if (jsonObject.ContainsKey("latitude") && jsonObject["latitude"] != null && jsonObject["latitude"].JsonType == JsonType.Number)
                {
                    place.Latitude = (double)jsonObject["latitude"];
                }

                if (jsonObject.ContainsKey("longitude") && jsonObject["longitude"] != null && jsonObject["longitude"].JsonType == JsonType.Number)
                {
                    place.Longitude = (double)jsonObject["longitude"];
                }

                if (jsonObject.ContainsKey("city") && jsonObject["city"] != null && jsonObject["city"].JsonType == JsonType.String)
                {
                    place.City = (string)jsonObject["city"];
                }

                if (jsonObject.ContainsKey("google_place_id") && jsonObject["google_place_id"] != null && jsonObject["google_place_id"].JsonType == JsonType.String)
                {
                    place.GooglePlaceId = (string)jsonObject["google_place_id"];
                }

                // The type id is read from the nested object at type.id; a type sent as a plain
                // number or string leaves TypeRemoteId null.
                if (jsonObject.ContainsKey("type") && jsonObject["type"] != null && jsonObject["type"].JsonType == JsonType.Object
                                                   && jsonObject["type"].ContainsKey("id") && jsonObject["type"]["id"] != null && jsonObject["type"]["id"].JsonType == JsonType.Number)
                {
                    place.TypeRemoteId = (int)jsonObject["type"]["id"];
                }
            }
            return place;
        }
        #endregion

    }
}
