/*
 * Parses place types from JSON, turning each object into a PlaceType with a nullable id and name,
 * while FromJsonArray feeds each object entry of an array to FromJsonObject.
 */
using System;
using System.Collections.Generic;
using System.Json;

namespace VTCMobile_Core
{
    public class PlaceType
    {
        public PlaceType()
        {
        }

        #region Properties

        public int? RemoteId { get; set; }            // == id => API > type_lieu()
        public string Name { get; set; }              // == name => API > type_lieu()

        #endregion

        #region Json

        /// <summary>
        /// Returns an empty list for a null array and skips entries that are null or not objects,
        /// so the list can be shorter than the array.
        /// </summary>
        public static List<PlaceType> FromJsonArray(JsonArray jsonArray)
        {
            List<PlaceType> placeTypes = new List<PlaceType>();
            if (jsonArray != null)
            {
                foreach (JsonValue jsonValue in jsonArray)
                {
                    if (jsonValue != null && jsonValue.JsonType == JsonType.Object)
                    {
                        PlaceType placeType = FromJsonObject((JsonObject)jsonValue);
                        if (placeType != null) { placeTypes.Add(placeType); }
                    }
                }
            }
            return placeTypes;
        }

        public static PlaceType FromJsonObject(JsonObject jsonObject)
        {
            PlaceType placeType = new VTCMobile_Core.PlaceType();
            // Null input yields an instance with both properties null, and a key with the wrong
            // JSON type, such as an id sent as a string, is ignored the same way.
            if (jsonObject != null) 
            {
                if (jsonObject.ContainsKey("id") && jsonObject["id"] != null && jsonObject["id"].JsonType == JsonType.Number)
                {
                    placeType.RemoteId = (int)jsonObject["id"];
                }

                if (jsonObject.ContainsKey("name") && jsonObject["name"] != null && jsonObject["name"].JsonType == JsonType.String)
                {
                    placeType.Name = (string)jsonObject["name"];
                }
            }
            return placeType;
        }
        #endregion

    }
}
