/*
 * Models a place or address as a set of nullable fields and converts it between three shapes: a
 * Google Places result object, a flat JSON string for storage, and readable address text.
 * FromGoogleResultJsonObject is the main parser, and FromRawJson and FromGoogleResultRawJson parse
 * a string and delegate to it. FromPlace copies a few fields from a Place. ToSerialized and
 * FromSerialized are a pair using the same lowercase keys, and ToReadableString builds display
 * text from the parsed address parts.
 */
using System.Collections.Generic;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using System.Linq;
using System.Json;
using Java.Lang;

namespace VTCMobile_Core
{
    /// <summary>
    /// A mutable holder whose properties are independent, so any combination of them can be null
    /// and consumers check each one.
    /// </summary>
    public class Placemark
    {
        /// <summary>
        /// Selects which parts ToReadableString joins: number and road, post code and city, or
        /// label plus the whole address.
        /// </summary>
        public enum AddressFormat
        {
            Road,
            City,
            Full
        }

        /// <summary>
        /// RawJson is not set here and keeps its default null.
        /// </summary>
        public Placemark()
        {
            this.Latitude = null;
            this.Longitude = null;
            this.PlaceId = null;
            this.FullAddress = null;
            this.Number = null;
            this.Road = null;
            this.PostCode = null;
            this.City = null;
            this.Country = null;
            this.Label = null;
            this.IconURL = null;
            this.Types = null;
        }

        /// <summary>
        /// Holds the Google result object as JSON text when built by FromGoogleResultJsonObject.
        /// ToSerialized stores it under rawjson.
        /// </summary>
        string rawJson;
        public string RawJson { get { return this.rawJson; } set { this.rawJson = value; } }

        double? latitude;
        public double? Latitude { get { return this.latitude; } set { this.latitude = value; } }

        double? longitude;
        public double? Longitude { get { return this.longitude; } set { this.longitude = value; } }

        string placeId;
        public string PlaceId { get { return this.placeId; } set { this.placeId = value; } }

        string fullAddress;
        public string FullAddress { get { return this.fullAddress; } set { this.fullAddress = value; } }

        string number;
        public string Number { get { return this.number; } set { this.number = value; } }

        string road;
        public string Road { get { return this.road; } set { this.road = value; } }

        string postCode;
        public string PostCode { get { return this.postCode; } set { this.postCode = value; } }
        /// <summary>
        /// Taken from the first two characters of PostCode, e.g. 75011 gives 75. It is null when
        /// PostCode is null.
        /// </summary>
        public string Departement { get { return this.postCode?.Substring(0, 2); } }

        string city;
        public string City { get { return this.city; } set { this.city = value; } }

        string country;
        public string Country { get { return this.country; } set { this.country = value; } }

        string label;
        public string Label { get { return this.label; } set { this.label = value; } }

        string iconURL;
        public string IconURL { get { return this.iconURL; } set { this.iconURL = value; } }

        /// <summary>
        /// Holds the place's Google type strings. The Google parser sets it to a list, possibly
        /// empty, whenever it is given an object.
        /// </summary>
        List<string> types;
        public List<string> Types { get { return this.types; } set { this.types = value; } }

        public string ToReadableString(AddressFormat format = AddressFormat.Full)
        {
            string res = string.Empty;
            if (format == AddressFormat.Full)
            {
                // Full format puts Label first, then number, road, post code and city separated by
                // spaces, joining the two groups with a comma. For Label Gare de Lyon, Number 20,
                // Road Boulevard Diderot, PostCode 75012 and City Paris, the result is Gare de
                // Lyon, 20 Boulevard Diderot 75012 Paris.
                string start = this.Label;
                string end = string.Empty;
                if (this.Number != null)
                    end += this.Number + " ";
                if (this.Road != null)
                    end += this.Road + " ";
                if (this.PostCode != null)
                    end += this.PostCode + " ";
                if (this.City != null)
                    end += this.City;

                // When none of the four parts is set, Google's single formatted address takes
                // their place.
                if (string.IsNullOrWhiteSpace(end))
                    end = this.FullAddress;

                List<string> componentList = new List<string>();

                // Blank parts are dropped, so no leading or doubled comma appears. With nothing
                // set at all, the result is an empty string.
                if (!string.IsNullOrWhiteSpace(start))
                    componentList.Add(start);

                if (!string.IsNullOrWhiteSpace(end))
                    componentList.Add(end);

                res = string.Join(", ", componentList);
            }
            else if (format == AddressFormat.Road)
            {
                // Each present part is followed by a space, so 20 and Boulevard Diderot give "20
                // Boulevard Diderot " with a trailing space.
                if (this.Number != null)
                    res += this.Number + " ";

                if (this.Road != null)
                    res += this.Road + " ";
            }
            else if (format == AddressFormat.City)
            {
                // E.g. 75012 and Paris give 75012 Paris; with only City set, the result is just
                // the city.
                if (this.PostCode != null)
                    res += this.PostCode + " ";
                if (this.City != null)
                    res += this.City;
            }
            return res;
        }

        /// <summary>
        /// Delegates to FromGoogleResultRawJson, so stored raw Google JSON such as RawJson can be
        /// parsed back.
        /// </summary>
        public static Placemark FromRawJson(string json)
        {
            return Placemark.FromGoogleResultRawJson(json);
        }

        public static Placemark FromGoogleResultRawJson(string json)
        {
            try
            {
                // Parse errors, a root that is not a JSON object and exceptions from the component
                // casts are logged and turned into a null return. FromGoogleResultJsonObject does
                // not itself return null, so null here means the input could not be read.
                return FromGoogleResultJsonObject((JsonObject)JsonValue.Parse(json));
            }
            catch (System.Exception exc)
            {
                System.Console.WriteLine("Placemark.FromGoogleResultJsonRaw ERROR : " + exc.Message);
                return null;
            }
        }

        public static Placemark FromGoogleResultJsonObject(JsonObject jsonObject)
        {
            // A null input gives a Placemark with every field null, Types included. A non-null
            // input always gets a Types list.
            Placemark res = new Placemark();
            if (jsonObject != null)
            {
                res.RawJson = jsonObject.ToString();
                // Each field is copied only when the key exists and holds the expected JSON type;
                // otherwise it stays null.
                if (jsonObject.ContainsKey("place_id") && jsonObject["place_id"] != null && jsonObject["place_id"].JsonType == JsonType.String)
                    res.PlaceId = (string)jsonObject["place_id"];

                if (jsonObject.ContainsKey("name") && jsonObject["name"] != null && jsonObject["name"].JsonType == JsonType.String)
                    res.Label = (string)jsonObject["name"];

                if (jsonObject.ContainsKey("formatted_address") && jsonObject["formatted_address"] != null && jsonObject["formatted_address"].JsonType == JsonType.String)
                    res.FullAddress = (string)jsonObject["formatted_address"];

                if (jsonObject.ContainsKey("address_components") && jsonObject["address_components"] != null && jsonObject["address_components"].JsonType == JsonType.Array)
                {
                    JsonArray addressComponentsArray = (JsonArray)jsonObject["address_components"];
                    if (addressComponentsArray != null)
                    {
                        foreach (JsonValue component in addressComponentsArray)
                        {
                            // A component that is not an object makes this cast throw.
                            // FromGoogleResultRawJson catches that, but callers passing a
                            // JsonObject directly get the exception.
                            JsonObject componentObject = (JsonObject)component;
                            if (componentObject != null)
                            {
                                string componentName = null;
                                List<string> componentTypes = new List<string>();
                                if (componentObject.ContainsKey("long_name") && componentObject["long_name"] != null && componentObject["long_name"].JsonType == JsonType.String)
                                    componentName = (string)componentObject["long_name"];

                                if (componentObject.ContainsKey("types") && componentObject["types"] != null && componentObject["types"].JsonType == JsonType.Array)
                                {
                                    JsonArray componentTypesArray = (JsonArray)componentObject["types"];
                                    if (componentTypesArray != null)
                                    {
                                        foreach (JsonValue type in componentTypesArray)
                                        {
                                            string typeStr = (string)type;
                                            if (typeStr != null)
                                                componentTypes.Add(typeStr);
                                        }
                                    }
                                }

                                // A component fills one field, chosen by the first match in this
                                // order: street_number, route, locality, postal_code, country. A
                                // later component of the same type overwrites an earlier one. A
                                // route named Unnamed Rd is not used as Road and falls through to
                                // the remaining checks.
                                if (componentTypes.Contains("street_number"))
                                    res.Number = componentName;
                                else if (componentTypes.Contains("route") && componentName != "Unnamed Rd")
                                    res.Road = componentName;
                                else if (componentTypes.Contains("locality"))
                                    res.City = componentName;
                                else if (componentTypes.Contains("postal_code"))
                                    res.PostCode = componentName;
                                else if (componentTypes.Contains("country"))
                                    res.Country = componentName;
                            }
                        }
                    }
                }

                if (jsonObject.ContainsKey("icon") && jsonObject["icon"] != null && jsonObject["icon"].JsonType == JsonType.String)
                    res.IconURL = (string)jsonObject["icon"];

                // Coordinates come from geometry.location.lat and lng. Each can be missing on its
                // own, leaving only that one null.
                if (jsonObject.ContainsKey("geometry") && jsonObject["geometry"] != null && jsonObject["geometry"].JsonType == JsonType.Object)
                {
                    JsonObject geometryObject = (JsonObject)jsonObject["geometry"];
                    if (geometryObject.ContainsKey("location") && geometryObject["location"] != null && geometryObject["location"].JsonType == JsonType.Object)
                    {
                        JsonObject locationObject = (JsonObject)geometryObject["location"];
                        if (locationObject.ContainsKey("lat") && locationObject["lat"] != null && locationObject["lat"].JsonType == JsonType.Number)
                            res.Latitude = (double)locationObject["lat"];

                        if (locationObject.ContainsKey("lng") && locationObject["lng"] != null && locationObject["lng"].JsonType == JsonType.Number)
                            res.Longitude = (double)locationObject["lng"];
                    }
                }

                res.Types = new List<string>();
                if (jsonObject.ContainsKey("types") && jsonObject["types"] != null && jsonObject["types"].JsonType == JsonType.Array)
                {
                    JsonArray typesArray = (JsonArray)jsonObject["types"];
                    if (typesArray != null)
                    {
                        foreach (JsonValue type in typesArray)
                        {
                            string typeStr = (string)type;
                            if (typeStr != null)
                                res.Types.Add(typeStr);
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Copies the name, coordinates, city and Google place id from a Place; the other address
        /// parts, Types and RawJson stay null. A null Place gives null.
        /// </summary>
        public static Placemark FromPlace(Place place)
        {
            if (place == null)
                return null;

            return new Placemark
            {
                Label = place.Name,
                Latitude = place.Latitude,
                Longitude = place.Longitude,
                City = place.City,
                PlaceId = place.GooglePlaceId
            };
        }

        /// <summary>
        /// Writes every field under a lowercase key into one flat JSON object. Null coordinates are
        /// written as JSON null. Types is flattened into one comma-joined string, e.g.
        /// restaurant,food, or an empty string when Types is null. The object is logged, then
        /// returned as text.
        /// </summary>
        public string ToSerialized()
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("rawjson", this.RawJson);
            jsonObject.Add("latitude", this.Latitude.HasValue ? (JsonValue)this.Latitude.Value : null);
            jsonObject.Add("longitude", this.Longitude.HasValue ? (JsonValue)this.Longitude.Value : null);
            jsonObject.Add("placeid", this.PlaceId);
            jsonObject.Add("fulladdress", this.FullAddress);
            jsonObject.Add("number", this.Number);
            jsonObject.Add("road", this.Road);
            jsonObject.Add("postcode", this.PostCode);
            jsonObject.Add("city", this.City);
            jsonObject.Add("country", this.Country);
            jsonObject.Add("label", this.Label);
            jsonObject.Add("iconurl", this.IconURL);
            jsonObject.Add("types", this.Types != null ? string.Join(",", this.Types) : string.Empty);

            System.Console.WriteLine("Serialized string : {0}", jsonObject);
            return jsonObject.ToString();
        }

        /// <summary>
        /// Reverses ToSerialized: each key is read only when it is present with the expected JSON
        /// type, so absent entries leave the property null. Unlike FromGoogleResultRawJson, this
        /// does not catch parse errors, which reach the caller.
        /// </summary>
        public static Placemark FromSerialized(string serializedString)
        {
            JsonValue json = JsonValue.Parse(serializedString);
            Placemark placemark = new Placemark();

            string fieldName = "rawjson";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.RawJson = (string)json[fieldName];

            fieldName = "latitude";
            // A coordinate stored as JSON null fails the Number check and stays null.
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.Number)
                placemark.Latitude = (double)json[fieldName];

            fieldName = "longitude";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.Number)
                placemark.Longitude = (double)json[fieldName];

            fieldName = "placeid";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.PlaceId = (string)json[fieldName];

            fieldName = "fulladdress";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.FullAddress = (string)json[fieldName];

            fieldName = "number";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.Number = (string)json[fieldName];

            fieldName = "road";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.Road = (string)json[fieldName];

            fieldName = "postcode";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.PostCode = (string)json[fieldName];

            fieldName = "city";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.City = (string)json[fieldName];

            fieldName = "country";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.Country = (string)json[fieldName];

            fieldName = "label";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.Label = (string)json[fieldName];

            fieldName = "iconurl";
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.IconURL = (string)json[fieldName];

            fieldName = "types";
            // Types is rebuilt by splitting the comma-joined string, e.g. restaurant,food gives
            // two entries.
            if (json.ContainsKey(fieldName) && json[fieldName] != null && json[fieldName].JsonType == JsonType.String)
                placemark.Types = ((string)json[fieldName]).Split(',').ToList();

            return placemark;
        }
    }
}
