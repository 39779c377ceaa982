/*
 * Wraps three Google Maps web service calls, place text search, place details and directions, as
 * GET requests sent through RestRequest. Each public method builds a URL from
 * Settings.GoogleMapsWebServiceBaseAddress and its arguments and hands it to MakeRequest. It also
 * supplies a response handler that checks for HTTP 200, reads the JSON with System.Json and turns
 * it into Placemark objects or route figures. Results and failures arrive only through the
 * callbacks, while the returned RestRequest is the handle to the call. Search and PlaceDetails
 * pass the request id through to their callbacks, and GetRouting drops it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;

using Android.Gms.Maps.Model;
using Android.Locations;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using System.Linq;
using System.Json;
using Android.Gms.Maps;

namespace VTCMobile_Core
{
    /// <summary>
    /// Holds no fields, so the methods share no state between calls.
    /// </summary>
    public static class GoogleAPI
    {
        /// <summary>
        /// Builds a GET with no body and starts it only when BuildRequest returns a request. The
        /// same reference is returned, possibly null, so callers can keep it or test it.
        /// </summary>
        public static RestRequest MakeRequest(string url, Action<int, HttpStatusCode?, JsonValue> onResponse, Action<int, HttpStatusCode?> onError)
        {
            RestRequest request = RestRequest.BuildRequest(HttpMethod.Get, url, (HttpContent)null, onResponse, onError);
            if (request != null)
                request.Execute();

            return request;
        }

        /// <summary>
        /// Runs a Places text search and delivers the parsed results as a list of Placemark, in the
        /// order of the JSON results array.
        /// </summary>
        public static RestRequest Search(string query, double? latitude, double? longitude, Action<int, List<Placemark>> onSuccess, Action<int, HttpStatusCode?> onError)
        {
            // ToString on a double follows the current culture, which may write a comma separator
            // such as 48,8566; swapping it gives 48.8566 for the URL. A null value gives an empty
            // string, which is not used, because the location part needs both coordinates.
            string latitudeString = latitude.ToString().Replace(',', '.');
            string longitudeString = longitude.ToString().Replace(',', '.');
            // The location bias and Settings.GoogleSearchRadius are appended only when both
            // latitude and longitude have values. Results are requested in French.
            return GoogleAPI.MakeRequest(Settings.GoogleMapsWebServiceBaseAddress + $"place/textsearch/json?query={query}" + (latitude != null && longitude != null ? $"&location={latitudeString},{longitudeString}&radius={Settings.GoogleSearchRadius}" : string.Empty) + "&language=fr&key=YOUR_GOOGLE_API_KEY", (requestId, statusCode, response) =>
            {
                // Any status other than 200, including a null one, goes to onError with that
                // status. Transport failures reach onError directly through the last argument to
                // MakeRequest.
                if (statusCode == HttpStatusCode.OK)
                {
                    try
                    {
                        // The cast gives null for a null response and throws for a JSON value that
                        // is not an object. That throw is caught below and turned into onError.
                        JsonObject root = (JsonObject)response;
                        if (root != null && root.ContainsKey("results") && root["results"] != null && root["results"].JsonType == JsonType.Array)
                        {
                            JsonArray resultsArray = (JsonArray)root["results"];
                            List<Placemark> placemarks = new List<Placemark>();
                            if (resultsArray != null)
                            {
                                foreach (JsonValue result in resultsArray)
                                {
                                    // A results element that is not an object makes this cast
                                    // throw. That abandons the whole list and reports onError,
                                    // rather than skipping the element.
                                    JsonObject placeResult = (JsonObject)result;
                                    if (placeResult != null)
                                    {
                                        Placemark placemark = Placemark.FromGoogleResultJsonObject(placeResult);
                                        placemarks.Add(placemark);
                                    }
                                }
                            }

                            // An empty results array still reaches onSuccess, with an empty list.
                            onSuccess.Invoke(requestId, (placemarks));
                        }
                    }
                    catch (Exception exc)
                    {
                        // This catch also covers exceptions thrown by onSuccess, so a failing
                        // success handler leads to onError for the same request, with status 200.
                        Console.WriteLine("GoogleAPI.Search ERROR : " + exc.Message);
                        onError.Invoke(requestId, statusCode);
                    }
                }
                else
                    onError.Invoke(requestId, statusCode);
            }, onError);
        }

        /// <summary>
        /// Fetches one place by its Google place id and maps the single result object to a
        /// Placemark.
        /// </summary>
        public static RestRequest PlaceDetails(string placeId, Action<int, Placemark> onSuccess, Action<int, HttpStatusCode?> onError)
        {
            return GoogleAPI.MakeRequest(Settings.GoogleMapsWebServiceBaseAddress + $"place/details/json?placeid={placeId}&key=YOUR_GOOGLE_API_KEY", (requestId, statusCode, response) =>
            {
                if (statusCode == HttpStatusCode.OK)
                {
                    try
                    {
                        JsonObject root = (JsonObject)response;
                        // A missing, null or non-object result gives onError with status 200, so
                        // callers see a failure even though the HTTP call succeeded.
                        if (root != null && root.ContainsKey("result") && root["result"] != null && root["result"].JsonType == JsonType.Object)
                        {
                            JsonObject placeResult = (JsonObject)root["result"];
                            if (placeResult != null)
                            {
                                Placemark placemark = Placemark.FromGoogleResultJsonObject(placeResult);
                                onSuccess.Invoke(requestId, placemark);
                            }
                            else
                                onError.Invoke(requestId, statusCode);
                        }
                        else
                            onError.Invoke(requestId, statusCode);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("GoogleAPI.PlaceDetails ERROR : " + exc.Message);
                        onError.Invoke(requestId, statusCode);
                    }
                }
                else
                    onError.Invoke(requestId, statusCode);
            }, onError);
        }

        /// <summary>
        /// Requests a route between two points and reports the encoded overview polyline, the
        /// distance in metres, the duration and a euro fare. Each of these is null when the
        /// response lacks it. onError receives only the HTTP status, with no request id.
        /// </summary>
        public static RestRequest GetRouting(double latitude1, double longitude1, double latitude2, double longitude2, List<string> avoid, Action<string, int?, TimeSpan?, double?> onSuccess, Action<HttpStatusCode?> onError)
        {
            string latitude1String = latitude1.ToString().Replace(',', '.');
            string longitude1String = longitude1.ToString().Replace(',', '.');
            string latitude2String = latitude2.ToString().Replace(',', '.');
            string longitude2String = longitude2.ToString().Replace(',', '.');
            // A null avoid list becomes empty, so the URL carries an empty avoid parameter.
            // Otherwise entries are pipe-separated, e.g. tolls and highways give
            // avoid=tolls|highways.
            avoid = avoid ?? new List<string>();
            string avoidString = String.Join("|", avoid);
            // The transport error callback is wrapped so the request id is dropped, matching the
            // status-only onError.
            return GoogleAPI.MakeRequest(Settings.GoogleMapsWebServiceBaseAddress + $"directions/json?origin={latitude1String},{longitude1String}&destination={latitude2String},{longitude2String}&avoid={avoidString}&language=fr&key=YOUR_GOOGLE_API_KEY", (requestId, statusCode, response) =>
            {
                if (statusCode == HttpStatusCode.OK)
                {
                    JsonObject root = (JsonObject)response;
                    if (root != null)
                    {
                        string encodedPolyline = null;
                        int? totalDistanceMeters = null;
                        TimeSpan? totalDuration = null;
                        double? totalFare = null;

                        // The body's own status field decides success: a string other than OK,
                        // such as ZERO_RESULTS, sends onError with HTTP status 200. If the field
                        // is missing or is not a string, the response counts as OK.
                        bool isOKStatus = true;
                        if (root.ContainsKey("status") && root["status"] != null && root["status"].JsonType == JsonType.String)
                        {
                            string status = (string)root["status"];
                            isOKStatus = (status == "OK");
                        }

                        if (isOKStatus)
                        {
                            if (root.ContainsKey("routes") && root["routes"] != null && root["routes"].JsonType == JsonType.Array)
                            {
                                JsonArray routesArray = (JsonArray)root["routes"];
                                // Only the first route is read. A missing or empty routes array
                                // still calls onSuccess, with every value null.
                                if (routesArray.Count > 0 && routesArray[0] != null && routesArray[0].JsonType == JsonType.Object)
                                {
                                    JsonObject routeObject = (JsonObject)routesArray[0];
                                    if (routeObject.ContainsKey("overview_polyline") && routeObject["overview_polyline"] != null && routeObject["overview_polyline"].JsonType == JsonType.Object)
                                    {
                                        JsonObject overviewPolylineObject = (JsonObject)routeObject["overview_polyline"];
                                        if (overviewPolylineObject.ContainsKey("points") && overviewPolylineObject["points"] != null && overviewPolylineObject["points"].JsonType == JsonType.String)
                                        {
                                            encodedPolyline = (string)overviewPolylineObject["points"];
                                        }
                                    }

                                    if (routeObject.ContainsKey("legs") && routeObject["legs"] != null && routeObject["legs"].JsonType == JsonType.Array)
                                    {
                                        JsonArray legsArray = (JsonArray)routeObject["legs"];
                                        // Only the first leg is read; the request sets no
                                        // waypoints.
                                        if (legsArray.Count > 0 && legsArray[0] != null && legsArray[0].JsonType == JsonType.Object)
                                        {
                                            JsonObject legObject = (JsonObject)legsArray[0];
                                            if (legObject.ContainsKey("distance") && legObject["distance"] != null && legObject["distance"].JsonType == JsonType.Object)
                                            {
                                                JsonObject distanceObject = (JsonObject)legObject["distance"];
                                                if (distanceObject.ContainsKey("value") && distanceObject["value"] != null && distanceObject["value"].JsonType == JsonType.Number)
                                                    totalDistanceMeters = (int)distanceObject["value"];
                                            }

                                            if (legObject.ContainsKey("duration") && legObject["duration"] != null && legObject["duration"].JsonType == JsonType.Object)
                                            {
                                                JsonObject durationObject = (JsonObject)legObject["duration"];
                                                // The duration value is in seconds, e.g. 754 becomes
                                                // a TimeSpan of 12 minutes 34 seconds.
                                                if (durationObject.ContainsKey("value") && durationObject["value"] != null && durationObject["value"].JsonType == JsonType.Number)
                                                    totalDuration = TimeSpan.FromSeconds((int)durationObject["value"]);
                                            }
                                        }
                                    }

                                    if (routeObject.ContainsKey("fare") && routeObject["fare"] != null && routeObject["fare"].JsonType == JsonType.Object)
                                    {
                                        JsonObject fareObject = (JsonObject)routeObject["fare"];
                                        double? fare = null;
                                        string currency = null;
                                        if (fareObject.ContainsKey("value") && fareObject["value"] != null && fareObject["value"].JsonType == JsonType.Number)
                                            fare = (double)fareObject["value"];

                                        if (fareObject.ContainsKey("currency") && fareObject["currency"] != null && fareObject["currency"].JsonType == JsonType.String)
                                            currency = (string)fareObject["currency"];

                                        // The fare is kept only when its currency is EUR. Any
                                        // other currency, or none, leaves totalFare null even when
                                        // a value was read.
                                        if (currency == "EUR")
                                            totalFare = fare;
                                    }
                                }
                            }

                            onSuccess.Invoke(encodedPolyline, totalDistanceMeters, totalDuration, totalFare);
                        }
                        else
                            onError.Invoke(statusCode);
                    }
                    else
                        onError.Invoke(statusCode);
                }
                else
                    onError.Invoke(statusCode);
            }, (requestId, statusCode) => { onError.Invoke(statusCode); });
        }
    }
}
