/*
 * Represents a traveler address and converts it between a Google Maps result object, a flat JSON
 * object with keys such as id, street and city, and display strings. Raw text goes through
 * FromRawJson or FromGoogleResultRawJson, which parse it and pass the object to
 * FromGoogleResultJsonObject. The flat form is read by FromJsonObject through
 * CheckAndGetJsonValue, and ToJsonObject writes an object whose key names differ from the ones it
 * reads. The Google reader puts the place name in Label and keeps the raw text, while the flat
 * reader fills Name and RemoteId instead.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;

namespace VTCMobile_Core
{
    public class TravelerAddress
    {
        /// <summary>
        /// Every field starts null, with ClearAddressInformations reused here for the address and
        /// location part.
        /// </summary>
        public TravelerAddress()
        {
            RemoteId = null;
            Name = null;
            Label = null;
            ClearAddressInformations();
        }

        /// <summary>
        /// Chooses which parts ToReadableString joins: Road for number and street, City for postal
        /// code and city, and Full for label plus the whole address.
        /// </summary>
        public enum AddressFormat
        {
            Road,
            City,
            Full,
        }

        #region Properties

        public int? RemoteId { get; set; }

        /// <summary>
        /// Set only by the Google reader, to the re-serialized input object, and not written by
        /// ToJsonObject.
        /// </summary>
        public string RawJson { get; set; }

        // Attention, pour une raison inconnue, la variable ne peut pas etre appelee "Description"
        public string Name { get; set; }
        /// <summary>
        /// Filled from the Google result name and shown first by the Full format; FromJsonObject
        /// and ToJsonObject leave it aside.
        /// </summary>
        public string Label { get; set; }

        public string Street { get; set; }
        public string StreetNumber { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }

        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string PlaceId { get; set; }

        public string FullAddress { get; set; }

        /// <summary>
        /// Only null parts are skipped, so an empty string still brings its separators. With number
        /// N, street S, postal code P, city C and country K, Full gives "N S, P C, K", prefixed
        /// with "L, " when Label is L. Road gives "N S " with a trailing space, and City gives "P
        /// C".
        /// </summary>
        public string ToReadableString(AddressFormat format = AddressFormat.Full)
        {
            string str = String.Empty;
            if (format == AddressFormat.Full)
            {
                string label = Label;

                string address = string.Empty;
                if (StreetNumber != null)
                { address += StreetNumber + " "; }
                if (Street != null)
                { address += Street; }
                // The comma goes before the postal code only when something precedes it, and with
                // no city after it the trailing space stays, so only P set gives "P ".
                if (PostalCode != null)
                { address += (address.Length > 0 ? ", " : "") + PostalCode + " "; }
                if (City != null)
                { address += City; }
                if (Country != null)
                { address += (address.Length > 0 ? ", " : "") + Country; }

                // FullAddress replaces the built string only when no part produced text; it can
                // itself be null, and the check below then drops it.
                if (string.IsNullOrWhiteSpace(address))
                {
                    address = FullAddress;
                }

                List<string> result = new List<string>();
                if (!string.IsNullOrWhiteSpace(label))
                { result.Add(label); }
                if (!string.IsNullOrWhiteSpace(address))
                { result.Add(address); }

                // Label and address are joined with a comma only when both are non-blank, and both
                // blank gives an empty string.
                str = string.Join(", ", result);
            }
            else if (format == AddressFormat.Road)
            {
                if (StreetNumber != null)
                { str += StreetNumber + " "; }

                if (Street != null)
                { str += Street + " "; }
            } 
            else if (format == AddressFormat.City)
            {
                if (PostalCode != null)
                { str += PostalCode + " "; }

                if (City != null)
                { str += City; }
            }

            return str;
        }

        #endregion

        #region Json

        public static TravelerAddress FromRawJson(string json)
        {
            return FromGoogleResultRawJson(json);
        }

        public static TravelerAddress FromGoogleResultRawJson(string json)
        {
            try
            {
                // Invalid JSON, a null string or a root that is not an object throws here and ends
                // as null after a console message, whereas the object readers return an instance
                // in every case.
                return FromGoogleResultJsonObject((JsonObject)JsonValue.Parse(json));
            }
            catch (Exception ex)
            {
                Console.WriteLine("TravelerAddress.FromGoogleResultJsonRaw ERROR : " + ex.Message);
                return null;
            }
        }

        public static TravelerAddress FromGoogleResultJsonObject(JsonObject jsonObject)
        {
            TravelerAddress address = new VTCMobile_Core.TravelerAddress();
            if (jsonObject != null)
            {
                address.RawJson = jsonObject.ToString();

                if (jsonObject.ContainsKey("place_id") && jsonObject["place_id"] != null && jsonObject["place_id"].JsonType == JsonType.String)
                {
                    address.PlaceId = (string)jsonObject["place_id"];
                }

                if (jsonObject.ContainsKey("name") && jsonObject["name"] != null && jsonObject["name"].JsonType == JsonType.String)
                {
                    address.Label = (string)jsonObject["name"];
                }

                if (jsonObject.ContainsKey("formatted_address") && jsonObject["formatted_address"] != null && jsonObject["formatted_address"].JsonType == JsonType.String)
                {
                    address.FullAddress = (string)jsonObject["formatted_address"];
                }

                // Each component's long_name goes to the first field whose type it carries, in the
                // order street number, route, locality, postal code, country. A later component
                // with the same type overwrites an earlier one.
                if (jsonObject.ContainsKey("address_components") && jsonObject["address_components"] != null && jsonObject["address_components"].JsonType == JsonType.Array)
                {
                    JsonArray jsonAddressComponents = (JsonArray)jsonObject["address_components"];
                    if (jsonAddressComponents != null)
                    {
                        foreach (JsonValue componentValue in jsonAddressComponents)
                        {
                            JsonObject jsonAddressComponent = (JsonObject)componentValue;
                            if (jsonAddressComponent != null)
                            {
                                // longName stays null when the key is missing, and a matching type
                                // then stores null into the field.
                                string longName = null;
                                List<string> types = new List<string>();

                                if (jsonAddressComponent.ContainsKey("long_name") && jsonAddressComponent["long_name"] != null && jsonAddressComponent["long_name"].JsonType == JsonType.String)
                                {
                                    longName = (string)jsonAddressComponent["long_name"];
                                }

                                if (jsonAddressComponent.ContainsKey("types") && jsonAddressComponent["types"] != null && jsonAddressComponent["types"].JsonType == JsonType.Array)
                                {
                                    JsonArray jsonAddressComponentTypes = (JsonArray)jsonAddressComponent["types"];
                                    if (jsonAddressComponentTypes != null)
                                    {
                                        foreach (JsonValue typeValue in jsonAddressComponentTypes)
                                        {
                                            string type = (string)typeValue;
                                            if (type != null)
                                            { types.Add(type); }
                                        }
                                    }
                                }

                                if (types.Contains("street_number"))
                                {
                                    address.StreetNumber = longName;
                                }
                                else if (types.Contains("route") && longName != "Unnamed Rd")
                                {
                                    // A route named exactly "Unnamed Rd" is not stored and falls
                                    // through to the remaining type checks, leaving Street null so
                                    // readable strings omit it.
                                    address.Street = longName;
                                }
                                else if (types.Contains("locality"))
                                {
                                    address.City = longName;
                                }
                                else if (types.Contains("postal_code"))
                                {
                                    address.PostalCode = longName;
                                }
                                else if (types.Contains("country"))
                                {
                                    address.Country = longName;
                                }
                            }
                        }
                    }
                }

                // Coordinates come from geometry.location lat and lng, and each is set
                // independently, so one can be present without the other, which keeps
                // ContainAddress false.
                if (jsonObject.ContainsKey("geometry") && jsonObject["geometry"] != null && jsonObject["geometry"].JsonType == JsonType.Object)
                {
                    JsonObject jsonGeometry = (JsonObject)jsonObject["geometry"];
                    if (jsonGeometry.ContainsKey("location") && jsonGeometry["location"] != null && jsonGeometry["location"].JsonType == JsonType.Object)
                    {
                        JsonObject jsonLocation = (JsonObject)jsonGeometry["location"];

                        if (jsonLocation.ContainsKey("lat") && jsonLocation["lat"] != null && jsonLocation["lat"].JsonType == JsonType.Number)
                        {
                            address.Latitude = (double)jsonLocation["lat"];
                        }

                        if (jsonLocation.ContainsKey("lng") && jsonLocation["lng"] != null && jsonLocation["lng"].JsonType == JsonType.Number)
                        {
                            address.Longitude = (double)jsonLocation["lng"];
                        }
                    }
                }
            }
            return address;
        }

        #endregion

        #region Json

        /// <summary>
        /// Returns the value boxed as int, double, string or bool when the key exists with the
        /// requested JSON type, and null otherwise, including for any other JSON type. isDouble
        /// picks double over int for numbers, so callers must unbox to the matching nullable type.
        /// </summary>
        public static object CheckAndGetJsonValue(JsonObject jsonObject, string jsonValueToTest, JsonType jsonType, bool isDouble = false)
        {
            if (jsonObject.ContainsKey(jsonValueToTest) && jsonObject[jsonValueToTest] != null
                                                        && jsonObject[jsonValueToTest].JsonType == jsonType)
            {
                if (jsonType == JsonType.Number)
                {
                    if (isDouble)
                    { return (double)jsonObject[jsonValueToTest]; }
                    else
                    { return (int)jsonObject[jsonValueToTest]; }
                }
                else if (jsonType == JsonType.String)
                {
                    return (string)jsonObject[jsonValueToTest];
                }
                else if (jsonType == JsonType.Boolean)
                {
                    return (bool)jsonObject[jsonValueToTest];
                }
            }
            return null;
        }

        /// <summary>
        /// Resets the address parts, coordinates, place id and full address, but keeps RemoteId,
        /// Name, Label and RawJson.
        /// </summary>
        public void ClearAddressInformations()
        {
            Street = null;
            StreetNumber = null;
            City = null;
            PostalCode = null;
            Country = null;

            Latitude = null;
            Longitude = null;
            PlaceId = null;

            FullAddress = null;
        }

        /// <summary>
        /// Depends only on coordinates, so an address with a street and city but no latitude and
        /// longitude counts as having none.
        /// </summary>
        public bool ContainAddress { get { return Latitude != null && Longitude != null; } }

        /// <summary>
        /// Reads the flat form, where the place id arrives as google_place_id, and leaves Label,
        /// FullAddress and RawJson null; a null object gives an empty instance.
        /// </summary>
        public static TravelerAddress FromJsonObject(JsonObject jsonObject)
        {
            TravelerAddress address = new VTCMobile_Core.TravelerAddress();
            if (jsonObject != null) 
            {
                address.RemoteId = (int?)CheckAndGetJsonValue(jsonObject, "id", JsonType.Number);

                address.Name = (string)CheckAndGetJsonValue(jsonObject, "name", JsonType.String);

                address.Street = (string)CheckAndGetJsonValue(jsonObject, "street", JsonType.String);

                address.StreetNumber = (string)CheckAndGetJsonValue(jsonObject, "street_number", JsonType.String);

                address.City = (string)CheckAndGetJsonValue(jsonObject, "city", JsonType.String);

                address.PostalCode = (string)CheckAndGetJsonValue(jsonObject, "postal_code", JsonType.String);

                address.Country = (string)CheckAndGetJsonValue(jsonObject, "country", JsonType.String);

                // isDouble is needed because the result is unboxed to double?, and a boxed int
                // would make that cast throw.
                address.Latitude = (double?)CheckAndGetJsonValue(jsonObject, "latitude", JsonType.Number, true);

                address.Longitude = (double?)CheckAndGetJsonValue(jsonObject, "longitude", JsonType.Number, true);

                address.PlaceId = (string)CheckAndGetJsonValue(jsonObject, "google_place_id", JsonType.String);
            }
            return address;
        }

        /// <summary>
        /// id_address appears only when RemoteId is set, while every other key is added whether or
        /// not its value is present. Label, FullAddress and RawJson are not written.
        /// </summary>
        public JsonObject ToJsonObject()
        {
            JsonObject jsonObject = new JsonObject();

            if (RemoteId != null)
            { jsonObject.Add("id_address", RemoteId); }
        
            jsonObject.Add("nom", Name);
            jsonObject.Add("rue", Street);
            jsonObject.Add("numero_rue", StreetNumber);
            jsonObject.Add("ville", City);
            jsonObject.Add("code_postal", PostalCode);
            jsonObject.Add("pays", Country);
            // The explicit JsonValue cast gives both branches of the conditional one type.
            jsonObject.Add("latitude", Latitude != null ? (JsonValue)Latitude.Value : null);
            jsonObject.Add("longitude", Longitude != null ? (JsonValue)Longitude.Value : null);
            jsonObject.Add("google_place_id", PlaceId);

            return jsonObject;
        }

        #endregion

    }
}
