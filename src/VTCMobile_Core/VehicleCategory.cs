/*
 * Represents a vehicle category that can be parsed from a JSON object and stored as a SQLite row.
 * FromJsonObject fills fields only from keys that are present and of the expected type, and it
 * lifts the nested company name into TCompanyName. UpdateFromOther merges a freshly parsed
 * category into an existing one without wiping fields that the new data lacks. The two maximum
 * counts are plain ints that default to 0, so they are never null.
 */
using System;
using System.Json;
using SQLite;

namespace VTCMobile_Core
{
    public class VehicleCategory
    {
        [PrimaryKey, AutoIncrement]
        public int? LocalId { get; set; }

        /// <summary>
        /// The id from the JSON "id" key, kept apart from the SQLite LocalId.
        /// </summary>
        public int? RemoteId { get; set; }
        public string Name { get; set; }
        public string Picto { get; set; }
        public string TCompanyName { get; set; }
        public int MaximumPassengers { get; set; }
        public int MaximumLuggage { get; set; }
        public int? TypeId { get; set; }

        public VehicleCategory()
        {
            RemoteId = null;
            Name = null;
            Picto = null;
            TCompanyName = null;
            TypeId = null;
        }

        /// <summary>
        /// A null argument changes nothing. Nullable fields are copied only when other has a value.
        /// MaximumPassengers and MaximumLuggage are always copied, so a category parsed without
        /// those keys overwrites them with 0. RemoteId and LocalId are never touched.
        /// </summary>
        public void UpdateFromOther(VehicleCategory other)
        {
            if (other == null)
            {
                return;
            }

            if (other.Name != null)
            {
                Name = other.Name;
            }
            if (other.Picto != null)
            {
                Picto = other.Picto;
            }
            if (other.TCompanyName != null)
            {
                TCompanyName = other.TCompanyName;
            }
            MaximumPassengers = other.MaximumPassengers;
            MaximumLuggage = other.MaximumLuggage;
            if (other.TypeId != null)
            {
                TypeId = other.TypeId;
            }
        }

        /// <summary>
        /// A null jsonObject gives an empty category whose maximum counts are 0 rather than an
        /// exception.
        /// </summary>
        public static VehicleCategory FromJsonObject(JsonObject jsonObject)
        {
            VehicleCategory ret = new VehicleCategory();

            if (jsonObject != null)
            {
                if (jsonObject.ContainsKey("id") && jsonObject["id"] != null && jsonObject["id"].JsonType == JsonType.Number)
                {
                    ret.RemoteId = (int)jsonObject["id"];
                }

                if (jsonObject.ContainsKey("name") && jsonObject["name"] != null && jsonObject["name"].JsonType == JsonType.String)
                {
                    ret.Name = (string)jsonObject["name"];
                }

                if (jsonObject.ContainsKey("picto") && jsonObject["picto"] != null && jsonObject["picto"].JsonType == JsonType.String)
                {
                    ret.Picto = (string)jsonObject["picto"];
                }

                if (jsonObject.ContainsKey("passengers_max") && jsonObject["passengers_max"] != null && jsonObject["passengers_max"].JsonType == JsonType.Number)
                {
                    ret.MaximumPassengers = (int)jsonObject["passengers_max"];
                }

                if (jsonObject.ContainsKey("luggage_max") && jsonObject["luggage_max"] != null && jsonObject["luggage_max"].JsonType == JsonType.Number)
                {
                    ret.MaximumLuggage = (int)jsonObject["luggage_max"];
                }

                // Only the "name" inside the nested "tcompany" object is kept, and the rest of
                // that object is ignored.
                if (jsonObject.ContainsKey("tcompany") && jsonObject["tcompany"] != null && jsonObject["tcompany"].JsonType == JsonType.Object)
                {
                    if (jsonObject["tcompany"].ContainsKey("name") && jsonObject["tcompany"]["name"] != null && jsonObject["tcompany"]["name"].JsonType == JsonType.String)
                    {
                        ret.TCompanyName = (string)jsonObject["tcompany"]["name"];
                    }
                }

                if (jsonObject.ContainsKey("type_id") && jsonObject["type_id"] != null && jsonObject["type_id"].JsonType == JsonType.Number)
                {
                    ret.TypeId = (int)jsonObject["type_id"];
                }
            }

            return ret;
        }
    }
}
