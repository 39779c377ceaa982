/*
 * Wraps the server's REST endpoints as static methods that build a JSON or binary body, send it
 * through RestRequest and turn the reply into typed callbacks. Endpoint methods hand their url,
 * body and two delegates to a MakeRequest overload. That overload prefixes the base address, adds
 * the token as a "token" query parameter on authenticated calls and executes the request; JSON
 * replies are first unwrapped from their "response" member. A successful Login stores the token
 * and credentials in static fields, which later let MakeRequest log in again and replay a request
 * whose token is expiring. Most non-200 replies yield a numeric code read from the body, while
 * transport failures report code 0.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Json;
using static VTCMobile_Core.CoreUtils;

namespace VTCMobile_Core
{
    /// <summary>
    /// Every member is static, so one token and one set of stored credentials serve the whole
    /// process. Every endpoint method returns the RestRequest it started, or null when it rejects
    /// its input before sending anything. Results never come back through the return value: they
    /// arrive later through the onSuccess and onError delegates, each carrying the request id that
    /// RestRequest assigned.
    /// </summary>
    public static class VtcAPI
    {
        /// <summary>
        /// Login fills this from the "user_type" string of its reply: "traveler" maps to Traveler
        /// and "driver" to Driver. A missing or non-string value, or any other text, leaves the
        /// value at Undefined, and that is what onSuccess receives.
        /// </summary>
        public enum UserType
        {
            Traveler,
            Driver,
            Undefined,
        };

        /// <summary>
        /// Holds the token, which stays null until a Login reply contains a string "token".
        /// MakeRequest copies the value into each authenticated request when it builds that
        /// request, and ReloginThenReplay copies it again after a relogin. IsConnected only tests
        /// it for null, so it says nothing about whether the token has expired.
        /// </summary>
        private static string Token = null;
        public static bool IsConnected { get { return Token != null; } }

        /// <summary>
        /// These three are written together only in Login's 200 branch, and only ReloginThenReplay
        /// reads them. ChangePassword also replaces UserPassword after a successful change.
        /// ClearToken does not reset them. Until some Login has succeeded, all three are null, and
        /// a relogin started at that point sends null email and password to the server.
        /// </summary>
        private static string UserEmail = null;
        private static string UserPassword = null;
        private static string UserCompanyCode = null;

        /// <summary>
        /// Tells MakeRequest whether to attach the token. Authenticated adds it as a query
        /// parameter and may start a relogin first. Anonymous sends no query parameter and never
        /// relogs in; Login, Signup and GetTransporteurParameters use it.
        /// </summary>
        private enum VtcRequestAuthentication
        {
            Authenticated,
            Anonymous
        };

		/// <summary>
		/// Drops only the token, so IsConnected becomes false at once. The stored email, password
		/// and company code remain, and the next successful Login puts a new token in place.
		/// </summary>
		public static void ClearToken(){
			Token = null;
		}

        /// <summary>
        /// Does the shared work for every overload: it finishes the URL, decides how the token is
        /// sent, and either executes the request at once or defers it behind a relogin. A null
        /// request, which RestRequest.BuildRequest could return, is passed back as null without
        /// being sent. The same object comes back in every other case, so a caller holds the
        /// request even when it has not been executed yet.
        /// </summary>
        private static RestRequest MakeRequest(RestRequest request, VtcRequestAuthentication authentication)
        {
            if (request == null)
                return null;
            // Endpoint paths such as "sessions" have no leading slash and are appended to
            // Settings.VtcApiBaseAddress as they are. The base address must therefore supply the
            // separator. This line runs exactly once per request, so a replay after relogin keeps
            // the already prefixed URL.
            request.Url = Settings.VtcApiBaseAddress + request.Url;
            if (authentication == VtcRequestAuthentication.Authenticated)
            {
                // The token goes in the query string as "token=<value>" rather than in a header.
                // The value is copied here, at build time. A relogin changes the static Token but
                // not this copy, which is why ReloginThenReplay writes GetParamValue again before
                // executing.
                request.UseGetParam = true;
                request.GetParamName = "token";
                request.GetParamValue = Token;
                // The value 10000 is passed unchanged as the margin to JWT.IsExpiredOrAboutTo.
                // When the check is true, the request is not executed here: ReloginThenReplay runs
                // it once Login completes. The caller gets back a request that has not been sent
                // yet and whose callbacks will fire later.
                if (JWT.IsExpiredOrAboutTo(Token, 10000))
                {
                    ReloginThenReplay(request);
                    return request;
                }
            }
            else
            {
                // The query parameter is switched off explicitly, so anonymous endpoints never
                // carry a token, even one left over from an earlier session. Anonymous requests
                // also skip the expiry check, which keeps the relogin's own Login call from
                // triggering another relogin.
                request.UseGetParam = false;
            }
            // Execute starts the request, and its outcome reaches the delegates given to
            // BuildRequest. Authenticated requests with a fresh token and all anonymous requests
            // pass through here. Only the expiring-token branch above returns before this point.
            request.Execute();
            return request;
        }

        /// <summary>
        /// Used for raw binary replies, such as the picture downloads. The byte[] callback gets the
        /// body unparsed and no "response" unwrapping takes place. The callback therefore receives
        /// non-200 replies too, and the status decides what they mean. The anonymous methods only
        /// forward to onResponse and onError unchanged.
        /// </summary>
        private static RestRequest MakeRequest(HttpMethod method,
                                               string url,
                                               VtcRequestAuthentication authentication,
                                               HttpContent content,
                                               Action<int, HttpStatusCode?, byte[]> onResponse,
                                               Action<int, HttpStatusCode?> onError)
        {
            var request = MakeRequest(
                RestRequest.BuildRequest(method,
                                         url,
                                         content,
                                         delegate(int requestId, HttpStatusCode? statusCode, byte[] responseContentRaw)
                                         {
                                             onResponse(requestId, statusCode, responseContentRaw);
                                         },
                                         delegate(int requestId, HttpStatusCode? statusCode)
                                         {
                                             onError(requestId, statusCode);
                                         }),
                          authentication);
            return request;
        }

        /// <summary>
        /// Sends an HttpContent body, or none when passed (HttpContent)null, and expects a JSON
        /// reply. SetPicture uses it for binary uploads, and the GET endpoints for calls, transport
        /// parameters and pictures use it. Every reply goes through PreProcessJsonResponse before
        /// the endpoint's handler sees it.
        /// </summary>
        private static RestRequest MakeRequest(HttpMethod method,
                                               string url,
                                               VtcRequestAuthentication authentication,
                                               HttpContent content,
                                               Action<int, HttpStatusCode?, JsonValue> onResponse,
                                               Action<int, HttpStatusCode?> onError)
        {
            var request = MakeRequest(
                RestRequest.BuildRequest(method,
                                         url,
                                         content,
                                         delegate(int requestId, HttpStatusCode? statusCode, JsonValue responseContentJson)
                                         {
                                             // Because of this step, the endpoint handler receives
                                             // the value inside the reply's "response" member,
                                             // never the whole body. A body without that member is
                                             // turned into an onError call here and never reaches
                                             // the endpoint's status checks.
                                             PreProcessJsonResponse(requestId, statusCode, responseContentJson, onResponse, onError);
                                         },
                                         delegate(int requestId, HttpStatusCode? statusCode)
                                         {
                                             onError(requestId, statusCode);
                                         }),
                          authentication);
            return request;
        }


        /// <summary>
        /// Most endpoints use this overload: a JsonValue body and a JSON reply. Endpoints without a
        /// body pass (JsonValue)null, and the cast is what picks this overload over the HttpContent
        /// one. Reply handling is the same as in the HttpContent overload.
        /// </summary>
        private static RestRequest MakeRequest(HttpMethod method,
                                               string url,
                                               VtcRequestAuthentication authentication,
                                               JsonValue jsonContent,
                                               Action<int, HttpStatusCode?, JsonValue> onResponse,
                                               Action<int, HttpStatusCode?> onError)
        {
            var request = MakeRequest(
                RestRequest.BuildRequest(method,
                                         url,
                                         jsonContent,
                                         delegate (int requestId, HttpStatusCode? statusCode, JsonValue responseContentJson)
                                         {
                                             PreProcessJsonResponse(requestId, statusCode, responseContentJson, onResponse, onError);
                                         },
                                         delegate (int requestId, HttpStatusCode? statusCode)
                                         {
                                             onError(requestId, statusCode);
                                         }),
                          authentication);
            return request;
        }
        /// <summary>
        /// Logs in again with the stored credentials and then executes the deferred request. The
        /// new token is read at replay time, not when the relogin starts. The relogin's own Login
        /// call is anonymous, so it cannot recurse back into this method.
        /// </summary>
        private static void ReloginThenReplay(RestRequest request)
        {
            Action next = delegate ()
            {
                if (request != null)
                {
                    // The request captured the old token when it was built, so the current static
                    // Token is copied in before sending. If the relogin produced no new token,
                    // Token still holds the old value, and the request goes out with it.
                    request.GetParamValue = Token;
                    request.Execute();
                }
            };

            // Each of Login's three callbacks ends in next. The request is replayed whether the
            // relogin succeeded, came back ambiguous with a company list, or failed; in the last
            // two cases the token is unchanged. The relogin's outcome is not reported to the
            // original caller, which only sees the replayed request's own result.
            Login(UserEmail,
                  UserPassword,
                  UserCompanyCode,
                  (requestId, userType, tcompanyName, tcompanyLogo, tcompanyRequiresCreditCard, tcompanyAcceptsRtOrders, delayMinimumReservation, companyTimeZone, routingAvoid, placeTypes, places, messageParameters) => next(),
                  (tcompanies) => next(),
                  (requestId, statusCode, code) => next());
        }
        /// <summary>
        /// Unwraps the server's envelope. A body like {"response": {"id": 5}} calls onResponse with
        /// {"id": 5} and the original status. The status is not checked here, so an error reply
        /// that still has a "response" member, for example a 400 with {"response": {"code": 12}},
        /// goes to onResponse. There the endpoint's own status branch sends it on to
        /// RequestNormalError. A null body, or one without "response", goes to the two-argument
        /// onError. The endpoint then reports it exactly like a transport failure, with code 0.
        /// </summary>
        private static void PreProcessJsonResponse(int requestId,
                                                   HttpStatusCode? statusCode,
                                                   JsonValue responseContentJson,
                                                   Action<int, HttpStatusCode?, JsonValue> onResponse,
                                                   Action<int, HttpStatusCode?> onError)
        {
            if (responseContentJson != null
                && responseContentJson.ContainsKey("response"))
            {
                var response = responseContentJson["response"];
                onResponse(requestId, statusCode, response);
            }
            else
            {
                onError(requestId, statusCode);
            }
        }
        /// <summary>
        /// Turns an error reply into onError's third argument. With a response of {"code": 12} and
        /// status 400, it calls onError(id, 400, 12). A missing, null or non-numeric "code", or a
        /// null response, gives 0, the same value transport failures use. A null onError is allowed
        /// and simply ends the call, which suits SetDriverAvailability's optional callbacks.
        /// </summary>
        private static void RequestNormalError(int requestId,
                                               HttpStatusCode? statusCode,
                                               JsonValue response,
                                               Action<int, HttpStatusCode?, int> onError = null)
        {
            // Code 0 is the fallback for "no server code", so a caller cannot tell a server code
            // of 0 from a missing one. A string code such as {"code": "12"} also ends up as 0,
            // because only JsonType.Number is read.
            int code = 0;
            if (response != null
                && response.ContainsKey("code")
                && response["code"] != null
                && response["code"].JsonType == JsonType.Number)
            {
                code = (int)response["code"];
            }
            if (onError == null)
                return;
            onError(requestId, statusCode, code);
        }
        /// <summary>
        /// Opens a session with email and password, optionally for one transportation company. It
        /// reports one of three outcomes. onSuccess carries the user type and the company's
        /// settings and lists. onAmbiguous carries the server's company list when the server
        /// answers 400 with one. onError covers everything else. On success the token and the
        /// credentials are stored, and every later authenticated call and silent relogin depends on
        /// them.
        /// </summary>
        public static RestRequest Login(string email,
                                        string pwd,
                                        string tcompanyCode,
                                        Action<int, UserType, string, byte[], bool, bool, TimeSpan?, int, List<string>, List<PlaceType>, List<Place>, MessageParameters> onSuccess,
                                        Action<JsonArray> onAmbiguous,
                                        Action<int, HttpStatusCode?, int> onError)
        {
            // The body always carries email, pwd and a fixed package_name, the same value
            // SetGCMRegistrationId sends. Both strings are added as given, without checks.
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("email", email);
            jsonContent.Add("pwd", pwd);
            jsonContent.Add("package_name", "com.cydaria.app");
            // The company key is left out entirely when no code is given. Signup, by contrast,
            // always adds it.
            if (tcompanyCode != null)
            {
                jsonContent.Add("transportation_company", tcompanyCode);
            }

            // The call is anonymous because no token exists yet. It also means a relogin started
            // from ReloginThenReplay cannot start another relogin through MakeRequest.
            var request = MakeRequest(HttpMethod.Post,
                                      "sessions",
                                      VtcRequestAuthentication.Anonymous,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              // The credentials are saved as soon as the status is
                                              // 200, before the body's shape is checked. A 200
                                              // reply that is not a JSON object still replaces
                                              // them, even though that path ends in onError.
                                              UserEmail = email;
                                              UserPassword = pwd;
                                              UserCompanyCode = tcompanyCode;

                                              // Token
                                              JsonObject o = response as JsonObject;
                                              // A 200 reply whose unwrapped value is not a JSON
                                              // object is treated as a failure and goes to onError
                                              // with code 0. The credentials stored above stay
                                              // stored.
                                              if (o != null)
                                              {
                                                  // These locals are the values onSuccess reports when
                                                  // the reply omits a field. No company name or logo
                                                  // gives null. Both company flags default to true, no
                                                  // minimum reservation delay gives null, and the time
                                                  // zone defaults to 0. The three lists and the
                                                  // message parameters start empty rather than null.
                                                  string token = null;
                                                  UserType userType = UserType.Undefined;
                                                  string tcompanyName = null;
                                                  byte[] tcompanyLogo = null;
                                                  bool tcompanyRequiresCreditCard = true;
                                                  bool tcompanyAcceptsRtOrders = true;
                                                  TimeSpan? delayMinimumReservation = null;
                                                  int tCompanyTimeZone = 0;
                                                  MessageParameters messageParameters = new MessageParameters();
                                                  
                                                  List<string> routingAvoid = new List<string>();
                                                  List<PlaceType> placeTypes = new List<PlaceType>();
                                                  List<Place> places = new List<Place>();

                                                  // Token changes only when the reply has a string
                                                  // "token". Otherwise the previous value stays, so
                                                  // after a reply without a token IsConnected still
                                                  // reflects any earlier session, and a relogin keeps
                                                  // using the old token.
                                                  if (o.ContainsKey("token")
                                                      && o["token"] != null
                                                      && o["token"].JsonType == JsonType.String)
                                                  {
                                                      token = (string)o["token"];
                                                      Token = token;
                                                  }
                                                  if (o.ContainsKey("user_type")
                                                      && o["user_type"] != null
                                                      && o["user_type"].JsonType == JsonType.String)
                                                  {
                                                      string userTypeValue = (string)o["user_type"];
                                                      // Only these two exact lowercase strings are
                                                      // recognised. "Driver" or "admin", for example,
                                                      // leave userType at Undefined without any error.
                                                      switch (userTypeValue)
                                                      {
                                                          case "traveler": userType = UserType.Traveler; break;
                                                          case "driver": userType = UserType.Driver; break;
                                                      }
                                                  }
                                                  // Every company setting below depends on "tcompany"
                                                  // being a JSON object. If it is missing or has
                                                  // another type, all of them keep the defaults set
                                                  // above, and routingAvoid stays empty.
                                                  if (o.ContainsKey("tcompany")
                                                      && o["tcompany"] != null
                                                      && o["tcompany"].JsonType == JsonType.Object)
                                                  {
                                                      if (o["tcompany"].ContainsKey("name")
                                                          && o["tcompany"]["name"] != null
                                                          && o["tcompany"]["name"].JsonType == JsonType.String)
                                                      {
                                                          tcompanyName = (string)o["tcompany"]["name"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("logo")
                                                          && o["tcompany"]["logo"] != null
                                                          && o["tcompany"]["logo"].JsonType == JsonType.String)
                                                      {
                                                          // The logo arrives as base64 text and is decoded
                                                          // into bytes. An empty string decodes to an empty
                                                          // array. Text that is not valid base64 makes
                                                          // Convert.FromBase64String throw FormatException
                                                          // inside this response callback.
                                                          var base64StringData = (string)o["tcompany"]["logo"];
                                                          if (base64StringData != null)
                                                          {
                                                              tcompanyLogo = Convert.FromBase64String(base64StringData);
                                                          }
                                                      }
                                                      if (o["tcompany"].ContainsKey("requires_credit_card")
                                                          && o["tcompany"]["requires_credit_card"] != null
                                                          && o["tcompany"]["requires_credit_card"].JsonType == JsonType.Boolean)
                                                      {
                                                          tcompanyRequiresCreditCard = (bool)o["tcompany"]["requires_credit_card"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("accepts_real_time_order")
                                                          && o["tcompany"]["accepts_real_time_order"] != null
                                                          && o["tcompany"]["accepts_real_time_order"].JsonType == JsonType.Boolean)
                                                      {
                                                          tcompanyAcceptsRtOrders = (bool)o["tcompany"]["accepts_real_time_order"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("delay_minimum_reservation")
                                                          && o["tcompany"]["delay_minimum_reservation"] != null
                                                          && o["tcompany"]["delay_minimum_reservation"].JsonType == JsonType.Number)
                                                      {
                                                          // The number is read as a count of seconds, so 900
                                                          // becomes a TimeSpan of 15 minutes. When it is
                                                          // absent, the value stays null rather than zero.
                                                          delayMinimumReservation = TimeSpan.FromSeconds((int)o["tcompany"]["delay_minimum_reservation"]);
                                                      }
                                                      if (o["tcompany"].ContainsKey("timezone")
                                                          && o["tcompany"]["timezone"] != null
                                                          && o["tcompany"]["timezone"].JsonType == JsonType.Number)
                                                      {
                                                          // The number is passed to onSuccess unchanged as the
                                                          // company time zone, with 0 when absent. This method
                                                          // does not interpret it any further.
                                                          tCompanyTimeZone = (int)o["tcompany"]["timezone"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("titre_message_voyageur")
                                                          && o["tcompany"]["titre_message_voyageur"] != null
                                                          && o["tcompany"]["titre_message_voyageur"].JsonType == JsonType.String)
                                                      {
                                                          // Each of the six message settings, a title, a text
                                                          // and an enabled flag for both traveler and driver,
                                                          // is read separately. A missing or wrongly typed one
                                                          // leaves that MessageParameters property at its
                                                          // initial value.
                                                          messageParameters.TravelerTitle = (string)o["tcompany"]["titre_message_voyageur"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("texte_message_voyageur")
                                                          && o["tcompany"]["texte_message_voyageur"] != null
                                                          && o["tcompany"]["texte_message_voyageur"].JsonType == JsonType.String)
                                                      {
                                                          messageParameters.TravelerText = (string)o["tcompany"]["texte_message_voyageur"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("message_voyageur_actif")
                                                          && o["tcompany"]["message_voyageur_actif"] != null
                                                          && o["tcompany"]["message_voyageur_actif"].JsonType == JsonType.Boolean)
                                                      {
                                                          messageParameters.TravelerEnabled = (bool)o["tcompany"]["message_voyageur_actif"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("titre_message_chauffeur")
                                                          && o["tcompany"]["titre_message_chauffeur"] != null
                                                          && o["tcompany"]["titre_message_chauffeur"].JsonType == JsonType.String)
                                                      {
                                                          messageParameters.DriverTitle = (string)o["tcompany"]["titre_message_chauffeur"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("texte_message_chauffeur")
                                                          && o["tcompany"]["texte_message_chauffeur"] != null
                                                          && o["tcompany"]["texte_message_chauffeur"].JsonType == JsonType.String)
                                                      {
                                                          messageParameters.DriverText = (string)o["tcompany"]["texte_message_chauffeur"];
                                                      }
                                                      if (o["tcompany"].ContainsKey("message_chauffeur_actif")
                                                          && o["tcompany"]["message_chauffeur_actif"] != null
                                                          && o["tcompany"]["message_chauffeur_actif"].JsonType == JsonType.Boolean)
                                                      {
                                                          messageParameters.DriverEnabled = (bool)o["tcompany"]["message_chauffeur_actif"];
                                                      }
                                                      // Only string entries are kept, in their original
                                                      // order. An array such as ["a", 5, "b"] gives the
                                                      // list ["a", "b"]. An empty or missing array leaves
                                                      // an empty list.
                                                      if (o["tcompany"].ContainsKey("routing_avoid")
                                                          && o["tcompany"]["routing_avoid"] != null
                                                          && o["tcompany"]["routing_avoid"].JsonType == JsonType.Array)
                                                      {
                                                          var routingAvoidArray = (JsonArray)o["tcompany"]["routing_avoid"];
                                                          foreach (var routingAvoidValue in routingAvoidArray)
                                                          {
                                                              if (routingAvoidValue.JsonType == JsonType.String)
                                                              {
                                                                  var routingAvoidValueString = (string)routingAvoidValue;
                                                                  routingAvoid.Add(routingAvoidValueString);
                                                              }
                                                          }
                                                      }
                                                  }
                                                  // Parsing of place types and places is left to
                                                  // PlaceType.FromJsonArray and Place.FromJsonArray.
                                                  // When a key is absent, the empty list created above
                                                  // is reported instead of null. Both keys are read
                                                  // from the top-level object, not from "tcompany".
                                                  if (o.ContainsKey("place_types")
                                                      && o["place_types"] != null
                                                      && o["place_types"].JsonType == JsonType.Array)
                                                  {
                                                      placeTypes = PlaceType.FromJsonArray((JsonArray)o["place_types"]);
                                                  }
                                                  if (o.ContainsKey("places")
                                                      && o["places"] != null
                                                      && o["places"].JsonType == JsonType.Array)
                                                  {
                                                      places = Place.FromJsonArray((JsonArray)o["places"]);
                                                  }
                                                  // The token itself is not passed on. Callers learn
                                                  // they are connected through IsConnected, and Token
                                                  // has already been set by the time this callback
                                                  // runs.
                                                  onSuccess(requestId,
                                                            userType,
                                                            tcompanyName,
                                                            tcompanyLogo,
                                                            tcompanyRequiresCreditCard,
                                                            tcompanyAcceptsRtOrders,
                                                            delayMinimumReservation,
                                                            tCompanyTimeZone,
                                                            routingAvoid,
                                                            placeTypes,
                                                            places,
                                                            messageParameters);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.Login ERROR");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else if (statusCode == HttpStatusCode.BadRequest)
                                          {
                                              // On 400 the reply is checked for a
                                              // "transportation_companies" array. When one is
                                              // present, it is handed to onAmbiguous unchanged and
                                              // onError is not called. A 400 without that array
                                              // goes to onError with code 0 and does not read any
                                              // "code" field.
                                              if (response != null
                                                  && response.ContainsKey("transportation_companies")
                                                  && response["transportation_companies"] != null
                                                  && response["transportation_companies"].JsonType == JsonType.Array)
                                              {
                                                  JsonArray tcompanies = (JsonArray)response["transportation_companies"];
                                                  onAmbiguous(tcompanies);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.Login ERROR");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              // Statuses other than 200 and 400, such as 401 or
                                              // 500, go through RequestNormalError. A numeric
                                              // "code" in the reply reaches onError in that case.
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          // Transport failures, and bodies without "response" (see
                                          // PreProcessJsonResponse), reach onError with code 0.
                                          // Nothing stored is changed.
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Creates a traveler account. It sends no token and changes neither the token nor the
        /// stored credentials, so a separate Login is still needed afterwards. onSuccess receives
        /// only the request id.
        /// </summary>
        public static RestRequest Signup(int title,
                                         string firstname,
                                         string lastname,
                                         string email,
                                         string pwd,
                                         string phonenumber,
                                         string phoneNumberCountry,
                                         DateTime birthdate,
                                         string nationality,
                                         string country,
                                         string tcompanyCode,
                                         Action<int> onSuccess,
                                         Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("pwd", pwd);
            jsonContent.Add("email", email);
            jsonContent.Add("title", title);
            jsonContent.Add("lastname", lastname);
            jsonContent.Add("firstname", firstname);
            jsonContent.Add("phonenumber", phonenumber);
            jsonContent.Add("phonenumber_country", phoneNumberCountry);
            // The birth date goes through Date.ToTimestamp, the same helper that turns other dates
            // into request timestamps in this class, so the server receives a number rather than
            // date text.
            jsonContent.Add("birthdate", Date.ToTimestamp(birthdate));
            jsonContent.Add("nationality", nationality);
            jsonContent.Add("country", country);
            // The company code is added even when tcompanyCode is null. Login, in contrast, leaves
            // the key out.
            jsonContent.Add("transportation_company", tcompanyCode);

            var request = MakeRequest(HttpMethod.Post,
                                      "travelers/accounts",
                                      VtcRequestAuthentication.Anonymous,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Asks the server to send a validation code for a phone number. It needs a token, so a
        /// successful Login must have happened first. An expiring token leads to a relogin before
        /// this request is sent.
        /// </summary>
        public static RestRequest RequestPhoneValidationCode(string phonenumber,
                                                             string phoneNumberCountry,
                                                             Action<int> onSuccess,
                                                             Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("phonenumber", phonenumber);
            jsonContent.Add("phonenumber_country", phoneNumberCountry);

            var request = MakeRequest(HttpMethod.Post,
                                      "phonenumbers/confirmations/send",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Sends back the code the user received after RequestPhoneValidationCode. Every non-200
        /// status goes through RequestNormalError, so a numeric "code" in the reply reaches
        /// onError.
        /// </summary>
        public static RestRequest SubmitPhoneValidationCode(string validationCode,
                                                            Action<int> onSuccess,
                                                            Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("code", validationCode);

            var request = MakeRequest(HttpMethod.Post,
                                      "phonenumbers/confirmations/submit",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Registers card details for the traveler. On 200 it reports the traveler as the server
        /// returns it and the card brand. Either of them can be null when the reply lacks the
        /// matching object or string.
        /// </summary>
        public static RestRequest SetPayment(string cardNumber,
                                             string cardExpiration,
                                             string cardSecurity,
                                             Action<int, Traveler, string> onSuccess,
                                             Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("card_number", cardNumber);
            jsonContent.Add("card_expiration", cardExpiration);
            // The security code is sent under the key "card_cvx". All three card values are sent
            // as the caller supplied them, without any checks here.
            jsonContent.Add("card_cvx", cardSecurity);

            var request = MakeRequest(HttpMethod.Post,
                                      "travelers/accounts/payments",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              string brand = null;
                                              Traveler traveler = null;

                                              // Here a 200 reply that is not a JSON object still
                                              // counts as success: onSuccess runs with a null
                                              // traveler and a null brand. Login and several trip
                                              // calls treat the same case as an error.
                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  if (o.ContainsKey("payment")
                                                      && o["payment"] != null
                                                      && o["payment"].JsonType == JsonType.Object)
                                                  {
                                                      JsonObject payment = (JsonObject)o["payment"];
                                                      if (payment.ContainsKey("brand")
                                                          && payment["brand"] != null
                                                          && payment["brand"].JsonType == JsonType.String)
                                                      {
                                                          brand = (string)payment["brand"];
                                                      }
                                                  }
                                                  if (o.ContainsKey("traveler")
                                                      && o["traveler"] != null
                                                      && o["traveler"].JsonType == JsonType.Object)
                                                  {
                                                      traveler = Traveler.FromJsonObject((JsonObject)o["traveler"]);
                                                  }
                                              }
                                              onSuccess(requestId, traveler, brand);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Removes the stored payment means. The (JsonValue)null argument picks the JSON-body
        /// overload and sends no body. Only a 200 status counts as success; the reply body is
        /// ignored in that case.
        /// </summary>
        public static RestRequest DeletePayment(Action<int> onSuccess,
                                                Action<int, HttpStatusCode?, int> onError)
        {
            var request = MakeRequest(HttpMethod.Delete,
                                      "travelers/accounts/payments",
                                      VtcRequestAuthentication.Authenticated,
                                      (JsonValue)null,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        public static RestRequest SetTravelerProfile(Traveler traveler,
                                                     Action<int, Traveler> onSuccess,
                                                     Action<int, HttpStatusCode?, int> onError)
        {
            // A null traveler returns null at once. No request is sent and neither callback runs,
            // so callers must check the return value instead of waiting for a callback.
            if (traveler == null)
                return null;

            // The body is whatever traveler.profileToJsonObject produces; this method adds no keys
            // of its own.
            JsonObject jsonContent = traveler.profileToJsonObject();
            var request = MakeRequest(HttpMethod.Post,
                                      "travelers/profiles",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              Traveler newTraveler = null;

                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  if (o.ContainsKey("traveler")
                                                      && o["traveler"] != null
                                                      && o["traveler"].JsonType == JsonType.Object)
                                                  {
                                                      newTraveler = Traveler.FromJsonObject((JsonObject)o["traveler"]);
                                                  }
                                              }
                                              // onSuccess can receive a null traveler if the 200
                                              // reply has no "traveler" object. A reply that is
                                              // not a JSON object also counts as success here.
                                              onSuccess(requestId, newTraveler);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        public static RestRequest SetDriverProfile(Driver driver,
                                                   Action<int, Driver> onSuccess,
                                                   Action<int, HttpStatusCode?, int> onError)
        {
            // A null driver returns null without sending a request or calling either callback, the
            // same as in SetTravelerProfile.
            if (driver == null)
                return null;

            JsonObject jsonContent = driver.profileToJsonObject();
            var request = MakeRequest(HttpMethod.Post,
                                      "drivers/profiles",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              Driver newDriver = null;

                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  if (o.ContainsKey("driver")
                                                      && o["driver"] != null
                                                      && o["driver"].JsonType == JsonType.Object)
                                                  {
                                                      newDriver = Driver.FromJsonObject((JsonObject)o["driver"]);
                                                  }
                                              }
                                              // newDriver stays null when the 200 reply has no
                                              // "driver" object. onSuccess is still called, so
                                              // callers must handle a null driver.
                                              onSuccess(requestId, newDriver);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Changes the password on the server, and on success the password kept for silent
        /// re-login.
        /// </summary>
        public static RestRequest ChangePassword(string pwdCurrent,
                                                 string pwdNew,
                                                 Action<int> onSuccess,
                                                 Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("current", pwdCurrent);
            jsonContent.Add("new", pwdNew);

            var request = MakeRequest(HttpMethod.Post,
                                      "passwords",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              // The stored password is replaced only after a 200
                                              // and before onSuccess runs. Any relogin from then
                                              // on uses the new password. When the change fails,
                                              // the old password stays stored and relogins keep
                                              // using it.
                                              UserPassword = pwdNew;
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Registers a push registration id for the logged-in user. The package_name value is the
        /// same one Login sends.
        /// </summary>
        public static RestRequest SetGCMRegistrationId(string registrationId,
                                                       Action<int> onSuccess,
                                                       Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("registration_id", registrationId);
            jsonContent.Add("package_name", "com.cydaria.app");

            var request = MakeRequest(HttpMethod.Post,
                                      "gcm-registration-id",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        public static RestRequest SetPicture(byte[] data,
                                             Action<int> onSuccess,
                                             Action<int, HttpStatusCode?, int> onError)
        {
            // The picture bytes are sent as they are, as ByteArrayContent, through the HttpContent
            // overload; no content type is set here. A null data array makes the ByteArrayContent
            // constructor throw ArgumentNullException before any request exists.
            var httpContent = new ByteArrayContent(data);

            var request = MakeRequest(HttpMethod.Post,
                                      "pictures",
                                      VtcRequestAuthentication.Authenticated,
                                      httpContent,
                                      delegate (int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate (int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Downloads the user's picture as raw bytes. Its error callback has no code argument. A
        /// non-200 status, including one whose body explains the error, is reported only through
        /// its status.
        /// </summary>
        public static RestRequest GetPicture(Action<int, byte[]> onSuccess,
                                             Action<int, HttpStatusCode?> onError)
        {
            // The content is an untyped null, and the callback's declared byte[] parameter is what
            // selects the raw-bytes overload. The reply is neither parsed as JSON nor unwrapped.
            var request = MakeRequest(HttpMethod.Get,
                                      "pictures",
                                      VtcRequestAuthentication.Authenticated,
                                      null,
                                      delegate (int requestId, HttpStatusCode? statusCode, byte[] data)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId, data);
                                          }
                                          else
                                          {
                                              onError(requestId, statusCode);
                                          }
                                      },
                                      delegate (int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode);
                                      });
            return request;
        }
        public static RestRequest GetPictureForDriver(int driver_id, Action<int, byte[]> onSuccess, Action<int, HttpStatusCode?> onError)
        {
            // The driver id is appended as a decimal number, so driver_id 42 requests
            // "pictures/drivers/42". The status handling is the same as in GetPicture.
            var request = MakeRequest(HttpMethod.Get,
                                      "pictures/drivers/" + driver_id,
                                      VtcRequestAuthentication.Authenticated,
                                      null,
                                      delegate (int requestId, HttpStatusCode? statusCode, byte[] data)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId, data);
                                          }
                                          else
                                          {
                                              onError(requestId, statusCode);
                                          }
                                      },
                                      delegate (int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode);
                                      });
            return request;
        }
        public static RestRequest GetPictureForTraveler(int travelerId, Action<int, byte[]> onSuccess, Action<int, HttpStatusCode?> onError)
        {
            // The traveler id is appended the same way, so travelerId 7 requests
            // "pictures/travelers/7".
            var request = MakeRequest(HttpMethod.Get,
                                      "pictures/travelers/" + travelerId,
                                      VtcRequestAuthentication.Authenticated,
                                      null,
                                      delegate (int requestId, HttpStatusCode? statusCode, byte[] data)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId, data);
                                          }
                                          else
                                          {
                                              onError(requestId, statusCode);
                                          }
                                      },
                                      delegate (int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode);
                                      });
            return request;
        }

        /// <summary>
        /// Asks the server for trip estimates for a route and an optional start date and promo
        /// code. On 200 the unwrapped reply is passed on as a JsonArray and is not parsed further.
        /// Every input can be null, and each null becomes a null value, or 0 for fare, in the body.
        /// </summary>
        public static RestRequest GetTripEstimatedInfos(int? distance,
                                                        TimeSpan? duration,
                                                        double? fare,
                                                        Place startPlace,
                                                        Place endPlace,
                                                        Placemark addressStart,
                                                        Placemark addressEnd,
                                                        DateTime? startDate,
                                                        string promoCode,
                                                        Action<int, JsonArray> onSuccess,
                                                        Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("distance", distance);
            // The duration is sent as whole seconds: the double from TotalSeconds is cast to int?,
            // which truncates toward zero, so 90.7 seconds is sent as 90. A null duration stays
            // null through the ?. operator.
            jsonContent.Add("duration", (int?)duration?.TotalSeconds);
            // Only fare gets a numeric default: a null fare is sent as 0, while a null distance is
            // sent as null.
            jsonContent.Add("fare", fare ?? 0);
            // A missing place gives a null id through ?. instead of throwing. A trip can therefore
            // use a known place at one end and a free address at the other.
            jsonContent.Add("place_id_start", startPlace?.RemoteId);
            jsonContent.Add("place_id_end", endPlace?.RemoteId);
            // When a placemark is null, every one of its eight address fields is sent as null. The
            // start and end blocks are filled independently of each other.
            jsonContent.Add("address_start_city", addressStart?.City);
            jsonContent.Add("address_start_post_code", addressStart?.PostCode);
            jsonContent.Add("address_start_departement", addressStart?.Departement);
            jsonContent.Add("address_start_street_number", addressStart?.Number);
            jsonContent.Add("address_start_street", addressStart?.Road);
            jsonContent.Add("address_start_country", addressStart?.Country);
            jsonContent.Add("address_start_longitude", addressStart?.Longitude);
            jsonContent.Add("address_start_latitude", addressStart?.Latitude);
            jsonContent.Add("address_end_city", addressEnd?.City);
            jsonContent.Add("address_end_post_code", addressEnd?.PostCode);
            jsonContent.Add("address_end_departement", addressEnd?.Departement);
            jsonContent.Add("address_end_street_number", addressEnd?.Number);
            jsonContent.Add("address_end_street", addressEnd?.Road);
            jsonContent.Add("address_end_country", addressEnd?.Country);
            jsonContent.Add("address_end_longitude", addressEnd?.Longitude);
            jsonContent.Add("address_end_latitude", addressEnd?.Latitude);
            // The start date is converted with Date.ToTimestamp only when present; otherwise the
            // explicit (int?)null keeps both branches of the conditional the same type.
            jsonContent.Add("date_start", (startDate.HasValue ? Date.ToTimestamp(startDate.Value) : (int?)null));
            jsonContent.Add("promo_code", promoCode);

            var request = MakeRequest(HttpMethod.Post,
                                      "trips/estimated-data",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              // The unwrapped reply must be a JSON array: the
                                              // explicit cast expects one. A null reply goes to
                                              // onError with code 0 after a console message.
                                              if (response != null)
                                              {
                                                  onSuccess(requestId, (JsonArray)response);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.GetTripEstimatedInfos ERROR");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate (int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Builds the timestamp sent as an order's reserved start. DateTimeOffset.DateTime drops
        /// the offset and gives an Unspecified time, which ToLocalTime treats as UTC. For example,
        /// 10:00+00:00 on a device at UTC+2 becomes 12:00. The company offset is then subtracted in
        /// minutes, so with DataManager.TCompanyTimeZoneOffset at 120 the value returns to 10:00
        /// before Date.ToLocalTimestamp converts it.
        /// </summary>
        private static int ConvertTravelerDateTimeOffsetUtcToCompanyTimestamp(DateTimeOffset StartDateReserved)
        {
            DateTime sdrLocal = StartDateReserved.DateTime.ToLocalTime();
            DateTime sdrCompany = sdrLocal.AddMinutes(-DataManager.TCompanyTimeZoneOffset);
            return Date.ToLocalTimestamp(sdrCompany);
        }
        /// <summary>
        /// Books a trip from a filled TripOrder and an optional promo code. A null order returns
        /// null without a request. On 200 it reports the server's copy of the order, the order id,
        /// a validation code and the reserved start date with the server's time zone applied. Any
        /// of these can be null when the reply lacks them.
        /// </summary>
        public static RestRequest OrderTrip(TripOrder order,
                                            string promoCode,
                                            Action<int /*requestId*/, TripOrder, int? /* orderRemoteId */, string /*order_validation_code*/, DateTimeOffset? /*start date reserved*/> onSuccess,
                                            Action<int, HttpStatusCode?, int> onError)
        {
            if (order == null)
                return null;

            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("latitude_start", order.StartLatitude);
            jsonContent.Add("longitude_start", order.StartLongitude);
            jsonContent.Add("address_start_label", order.StartAddressLabel);
            jsonContent.Add("address_start_number", order.StartAddressNumber);
            jsonContent.Add("address_start_road", order.StartAddressRoad);
            jsonContent.Add("address_start_postcode", order.StartAddressPostCode);
            jsonContent.Add("address_start_city", order.StartAddressCity);
            jsonContent.Add("address_start_country", order.StartAddressCountry);
            // The null-conditional chain means a missing StartPlace or EndPlace sends a null place
            // id instead of throwing. The order itself is never null here because of the guard
            // above.
            jsonContent.Add("place_id_start", order?.StartPlace?.RemoteId);

            jsonContent.Add("latitude_end", order.EndLatitude);
            jsonContent.Add("longitude_end", order.EndLongitude);
            jsonContent.Add("address_end_label", order.EndAddressLabel);
            jsonContent.Add("address_end_number", order.EndAddressNumber);
            jsonContent.Add("address_end_road", order.EndAddressRoad);
            jsonContent.Add("address_end_postcode", order.EndAddressPostCode);
            jsonContent.Add("address_end_city", order.EndAddressCity);
            jsonContent.Add("address_end_country", order.EndAddressCountry);
            jsonContent.Add("place_id_end", order?.EndPlace?.RemoteId);

            jsonContent.Add("geometry", order.Geometry);
            jsonContent.Add("distance", order.DistanceEstimated);
            // The estimated duration is truncated to whole seconds, as in GetTripEstimatedInfos.
            jsonContent.Add("duration", (int?)order.DurationEstimated?.TotalSeconds);
            jsonContent.Add("price", order.PriceTotalEstimated);
            jsonContent.Add("toll_price", order.PriceTollEstimated);
            // The vehicle category is sent by its RemoteId, or null when no category was chosen.
            jsonContent.Add("vehicle", order?.RequestedVehicleCategory?.RemoteId);
            jsonContent.Add("passengers", order.Passengers);
            jsonContent.Add("luggage", order.Luggage);
            // A reserved start date goes through
            // ConvertTravelerDateTimeOffsetUtcToCompanyTimestamp, so it is shifted by the company
            // offset. GetTripEstimatedInfos, by contrast, sends its date through Date.ToTimestamp
            // unchanged.
            jsonContent.Add("date_start", (order.StartDateReserved == null ? (int?)null : ConvertTravelerDateTimeOffsetUtcToCompanyTimestamp(order.StartDateReserved.Value)));
            jsonContent.Add("promo_code", promoCode);

            var request = MakeRequest(HttpMethod.Post,
                                      "trips/booked",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              TripOrder newOrder = null;
                                              int? orderId = null;
                                              string validationCode = null;
                                              DateTimeOffset? dateReserved = null;
                                              int? dateReservedTz = null;

                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  if (o.ContainsKey("order")
                                                      && o["order"] != null
                                                      && o["order"].JsonType == JsonType.Object)
                                                  {
                                                      newOrder = TripOrder.FromJsonObject((JsonObject)o["order"]);
                                                  }
                                                  if (o.ContainsKey("id")
                                                      && o["id"] != null
                                                      && o["id"].JsonType == JsonType.Number)
                                                  {
                                                      orderId = (int)o["id"];
                                                  }
                                                  if (o.ContainsKey("validation_code")
                                                      && o["validation_code"] != null
                                                      && o["validation_code"].JsonType == JsonType.String)
                                                  {
                                                      validationCode = (string)o["validation_code"];
                                                  }
                                                  if (o.ContainsKey("date")
                                                      && o["date"] != null
                                                      && o["date"].JsonType == JsonType.Number)
                                                  {
                                                      // The "date" timestamp is first turned into a
                                                      // DateTimeOffset by Date.DateTimeOffsetFromTimestamp
                                                      // with 0 as its second argument. The "date_tz" value
                                                      // read next is applied afterwards.
                                                      dateReserved = Date.DateTimeOffsetFromTimestamp((int)o["date"], 0);
                                                  }
                                                  if (o.ContainsKey("date_tz")
                                                      && o["date_tz"] != null
                                                      && o["date_tz"].JsonType == JsonType.Number)
                                                  {
                                                      dateReservedTz = (int)o["date_tz"];
                                                  }
                                                  // ApplyDateTimeOffset runs even when "date" or
                                                  // "date_tz" was missing. Its result, which may be
                                                  // null, is what onSuccess receives as the reserved
                                                  // date.
                                                  dateReserved = Date.ApplyDateTimeOffset(dateReserved, dateReservedTz);
                                                  onSuccess(requestId, newOrder, orderId, validationCode, dateReserved);
                                              }
                                              else
                                              {
                                                  // A 200 reply that is not a JSON object counts as a
                                                  // failure here: it goes to onError with code 0,
                                                  // after a console message.
                                                  Console.WriteLine("VtcAPI.OrderTrip ERROR");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// The traveler accepts or refuses a proposition for an order. On success it reports the
        /// updated order, the assigned driver, the estimated arrival time with its time zone
        /// applied and a pre-authorisation URL. Any of these can be null. Unlike most methods, its
        /// error callback also receives the updated order when the server included one.
        /// </summary>
        public static RestRequest RespondToOrderPropositionTraveler(int propositionId,
                                                                    bool accept,
                                                                    Action<int, TripOrder, Driver, DateTimeOffset?, string> onSuccess,
                                                                    Action<int, HttpStatusCode?, int, TripOrder> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("accept", accept);

            var request = MakeRequest(HttpMethod.Post,
                                      "trips/pending/" + propositionId,
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          Driver newDriver = null;
                                          TripOrder updatedOrder = null;
                                          DateTimeOffset? estimatedArrival = null;
                                          int? estimatedArrivalTz = null;
                                          string paymentPreauthSecureModeUrl = null;

                                          // The order is parsed before the status is checked. This
                                          // way an error reply that still carries an "order"
                                          // object can pass it to onError, for example so the
                                          // caller can refresh a proposition that is no longer
                                          // valid.
                                          JsonObject o = response as JsonObject;
                                          if (o != null)
                                          {
                                              if (o.ContainsKey("order")
                                                  && o["order"] != null
                                                  && o["order"].JsonType == JsonType.Object)
                                              {
                                                  updatedOrder = TripOrder.FromJsonObject((JsonObject)o["order"]);
                                              }
                                          }

                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              // On 200 the reply must be a JSON object. Otherwise
                                              // onError gets code 0 and whatever order was parsed,
                                              // which is null in that case.
                                              if (o != null)
                                              {
                                                  if (o.ContainsKey("driver")
                                                      && o["driver"] != null
                                                      && o["driver"].JsonType == JsonType.Object)
                                                  {
                                                      JsonObject driverObject = (JsonObject)o["driver"];
                                                      newDriver = Driver.FromJsonObject(driverObject);
                                                  }
                                                  if (o.ContainsKey("estimated_arrival")
                                                      && o["estimated_arrival"] != null
                                                      && o["estimated_arrival"].JsonType == JsonType.Number)
                                                  {
                                                      estimatedArrival = Date.DateTimeOffsetFromTimestamp((int)o["estimated_arrival"], 0);
                                                  }
                                                  if (o.ContainsKey("estimated_arrival_tz")
                                                      && o["estimated_arrival_tz"] != null
                                                      && o["estimated_arrival_tz"].JsonType == JsonType.Number)
                                                  {
                                                      estimatedArrivalTz = (int)o["estimated_arrival_tz"];
                                                  }
                                                  if (o.ContainsKey("payment_preauth_secure_mode_url")
                                                      && o["payment_preauth_secure_mode_url"] != null
                                                      && o["payment_preauth_secure_mode_url"].JsonType == JsonType.String)
                                                  {
                                                      paymentPreauthSecureModeUrl = (string)o["payment_preauth_secure_mode_url"];
                                                  }

                                                  // The estimated arrival gets the same two-step
                                                  // treatment as OrderTrip's date: parse with offset
                                                  // argument 0, then apply "estimated_arrival_tz" when
                                                  // present.
                                                  estimatedArrival = Date.ApplyDateTimeOffset(estimatedArrival, estimatedArrivalTz);

                                                  onSuccess(requestId,
                                                            updatedOrder,
                                                            newDriver,
                                                            estimatedArrival,
                                                            paymentPreauthSecureModeUrl);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.RespondToOrderPropositionTraveler ERROR : response could not be cast to JSON object");
                                                  onError(requestId, statusCode, 0, updatedOrder);
                                              }
                                          }
                                          else
                                          {
                                              // The lambda adapts RequestNormalError's
                                              // three-argument callback to this method's
                                              // four-argument onError. The order parsed from the
                                              // error reply is sent along with the server's code.
                                              RequestNormalError(requestId, statusCode, response, (_requestId, _statusCode, _code) => onError(_requestId, _statusCode, _code, updatedOrder));
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          // Transport failures, and replies without a "response"
                                          // member, carry no body, so the order argument is null
                                          // here.
                                          onError(requestId, statusCode, 0, null);
                                      });
            return request;
        }
        /// <summary>
        /// The driver's answer to a proposition. It posts the same body to the same
        /// "trips/pending/{id}" path as the traveler version but ignores the 200 reply, so
        /// onSuccess receives only the request id.
        /// </summary>
        public static RestRequest RespondToOrderPropositionDriver(int propositionId,
                                                                  bool accept,
                                                                  Action<int> onSuccess,
                                                                  Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("accept", accept);

            var request = MakeRequest(HttpMethod.Post,
                                      "trips/pending/" + propositionId,
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Sends the driver's final figures for a trip: position, day and night distances and
        /// durations, both the entered and the measured values, waiting time, start and end dates
        /// and every price component. On 200 it reports the order and three dates, each with its
        /// own time zone applied. A null validation returns null without sending a request.
        /// </summary>
        public static RestRequest SetDriverValidation(ValidationDriver validation,
                                                      Action<int, TripOrder, DateTimeOffset?, DateTimeOffset?, DateTimeOffset?> onSuccess,
                                                      Action<int, HttpStatusCode?, int> onError)
        {
            if (validation == null)
                return null;

            JsonObject jsonContent = new JsonObject();
            // A "date" key is added only when Delayed is exactly true and a Date exists. A null
            // Delayed counts as false, and the server then receives no "date" at all.
            if (validation.Delayed == true)
            {
                if (validation.Date != null)
                {
                    jsonContent.Add("date", Date.ToTimestamp(validation.Date.Value));
                }
            }
            // Every missing numeric value is sent as 0 instead of null. The server cannot tell an
            // unmeasured distance or price from a real zero.
            jsonContent.Add("longitude", validation.Longitude ?? 0);
            jsonContent.Add("latitude", validation.Latitude ?? 0);
            jsonContent.Add("distance_day", validation.DistanceDay ?? 0);
            jsonContent.Add("distance_day_measured", validation.DistanceDayMeasured ?? 0);
            jsonContent.Add("distance_night", validation.DistanceNight ?? 0);
            jsonContent.Add("distance_night_measured", validation.DistanceNightMeasured ?? 0);
            // Durations are sent as double seconds from TotalSeconds, without the int cast used in
            // OrderTrip, so 1 minute 30.5 seconds goes out as 90.5. A null duration becomes a zero
            // TimeSpan, which is sent as 0.
            jsonContent.Add("duration_day", (validation.DurationDay ?? new TimeSpan()).TotalSeconds);
            jsonContent.Add("duration_day_measured", (validation.DurationDayMeasured ?? new TimeSpan()).TotalSeconds);
            jsonContent.Add("duration_night", (validation.DurationNight ?? new TimeSpan()).TotalSeconds);
            jsonContent.Add("duration_night_measured", (validation.DurationNightMeasured ?? new TimeSpan()).TotalSeconds);
            jsonContent.Add("wait_time", (validation.WaitTime ?? new TimeSpan()).TotalSeconds);
            jsonContent.Add("wait_time_measured", (validation.WaitTimeMeasured ?? new TimeSpan()).TotalSeconds);
            // Unlike the numbers above, missing start and end dates are sent as null, not 0.
            jsonContent.Add("start_date", (validation.OrderStartDate.HasValue ? Date.ToTimestamp(validation.OrderStartDate.Value) : (int?)null));
            jsonContent.Add("end_date", (validation.OrderEndDate.HasValue ? Date.ToTimestamp(validation.OrderEndDate.Value) : (int?)null));
            jsonContent.Add("distance_price_day", validation.PriceDistanceDay ?? 0);
            jsonContent.Add("distance_price_night", validation.PriceDistanceNight ?? 0);
            jsonContent.Add("overtime_price_day", validation.PriceDurationDay ?? 0);
            jsonContent.Add("overtime_price_night", validation.PriceDurationNight ?? 0);
            jsonContent.Add("toll_price", validation.PriceToll ?? 0);
            jsonContent.Add("wait_price", validation.PriceWaiting ?? 0);
            jsonContent.Add("surcharge", validation.PriceSurcharge ?? 0);
            jsonContent.Add("discount", validation.PriceDiscount ?? 0);
            jsonContent.Add("total_price", validation.PriceTotal ?? 0);
            jsonContent.Add("forfait_price_base", validation.PriceForfaitBase ?? 0);
            jsonContent.Add("forfait_price_surcharge", validation.PriceForfaitExtra ?? 0);
            jsonContent.Add("forfait_distance_extra", validation.DistanceForfaitExtra ?? 0);
            // A missing promo flag is sent as false, and a missing promo discount as 0.
            jsonContent.Add("promo_code_applied", validation.PromoCodeApplied ?? false);
            jsonContent.Add("promo_code_discount", validation.PriceDiscountPromoCode ?? 0);

            // A missing OrderRemoteId puts 0 into the path, giving "trips/validated/by-driver/0",
            // and the request is still sent.
            var request = MakeRequest(HttpMethod.Post,
                                      "trips/validated/by-driver/" + (validation.OrderRemoteId ?? 0),
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  TripOrder order = null;
                                                  DateTimeOffset? date = null;
                                                  int? dateTz = null;
                                                  DateTimeOffset? startDate = null;
                                                  int? startDateTz = null;
                                                  DateTimeOffset? endDate = null;
                                                  int? endDateTz = null;

                                                  if (o.ContainsKey("order")
                                                      && o["order"] != null
                                                      && o["order"].JsonType == JsonType.Object)
                                                  {
                                                      order = TripOrder.FromJsonObject((JsonObject)o["order"]);
                                                  }
                                                  if (o.ContainsKey("date")
                                                      && o["date"] != null
                                                      && o["date"].JsonType == JsonType.Number)
                                                  {
                                                      date = Date.DateTimeOffsetFromTimestamp((int)o["date"], 0);
                                                  }
                                                  if (o.ContainsKey("date_tz")
                                                      && o["date_tz"] != null
                                                      && o["date_tz"].JsonType == JsonType.Number)
                                                  {
                                                      dateTz = (int)o["date_tz"];
                                                  }
                                                  if (o.ContainsKey("start_date")
                                                      && o["start_date"] != null
                                                      && o["start_date"].JsonType == JsonType.Number)
                                                  {
                                                      startDate = Date.DateTimeOffsetFromTimestamp((int)o["start_date"], 0);
                                                  }
                                                  if (o.ContainsKey("start_date_tz")
                                                      && o["start_date_tz"] != null
                                                      && o["start_date_tz"].JsonType == JsonType.Number)
                                                  {
                                                      startDateTz = (int)o["start_date_tz"];
                                                  }
                                                  if (o.ContainsKey("end_date")
                                                      && o["end_date"] != null
                                                      && o["end_date"].JsonType == JsonType.Number)
                                                  {
                                                      endDate = Date.DateTimeOffsetFromTimestamp((int)o["end_date"], 0);
                                                  }
                                                  if (o.ContainsKey("end_date_tz")
                                                      && o["end_date_tz"] != null
                                                      && o["end_date_tz"].JsonType == JsonType.Number)
                                                  {
                                                      endDateTz = (int)o["end_date_tz"];
                                                  }

                                                  // Each date is paired with its own "_tz" value. A
                                                  // date whose time zone is absent still goes through
                                                  // ApplyDateTimeOffset with a null offset.
                                                  date = Date.ApplyDateTimeOffset(date, dateTz);
                                                  startDate = Date.ApplyDateTimeOffset(startDate, startDateTz);
                                                  endDate = Date.ApplyDateTimeOffset(endDate, endDateTz);

                                                  onSuccess(requestId,
                                                            order,
                                                            date,
                                                            startDate,
                                                            endDate);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.SetWaitStartDate ERROR : response could not be cast to JSON object");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Sends the traveler's confirmation of a finished trip: position, an optional problem flag
        /// and a comment. The driver can send it on the traveler's behalf. On 200 it reports the
        /// order, the validation date, whether payment succeeded and an optional payment
        /// secure-mode URL.
        /// </summary>
        public static RestRequest SetTravelerValidation(ValidationTraveler validation,
                                                        Action<int, TripOrder, DateTimeOffset?, bool, string> onSuccess,
                                                        Action<int, HttpStatusCode?, int> onError)
        {
            if (validation == null)
                return null;

            JsonObject jsonContent = new JsonObject();
            if (validation.Delayed == true)
            {
                if (validation.Date != null)
                {
                    jsonContent.Add("date", Date.ToTimestamp(validation.Date.Value));
                }
            }
            jsonContent.Add("longitude", validation.Longitude ?? 0);
            jsonContent.Add("latitude", validation.Latitude ?? 0);
            jsonContent.Add("problem", validation.Problem ?? false);
            jsonContent.Add("comment", validation.Comment);

            string url = null;
            // Only ViaDriver == true chooses the driver-relayed path. False and null both use
            // "trips/validated/by-traveler/".
            if (validation.ViaDriver == true)
            {
                url = "trips/validated/by-driver/for-traveler/";
            }
            else
            {
                url = "trips/validated/by-traveler/";
            }

            // The order id, or 0 when it is missing, is appended to the chosen path. For id 15
            // sent by the traveler, the path is "trips/validated/by-traveler/15".
            var request = MakeRequest(HttpMethod.Post,
                                      url + (validation.OrderRemoteId ?? 0),
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  TripOrder order = null;
                                                  DateTimeOffset? date = null;
                                                  int? dateTz = null;
                                                  // A reply without "payment_success" reports false,
                                                  // meaning not successful. CancelOrder and
                                                  // UpdateTripStatus treat a missing flag the opposite
                                                  // way.
                                                  bool paymentSuccess = false;
                                                  string paymentSecureMode = null;

                                                  if (o.ContainsKey("order")
                                                      && o["order"] != null
                                                      && o["order"].JsonType == JsonType.Object)
                                                  {
                                                      order = TripOrder.FromJsonObject((JsonObject)o["order"]);
                                                  }
                                                  if (o.ContainsKey("date")
                                                      && o["date"] != null
                                                      && o["date"].JsonType == JsonType.Number)
                                                  {
                                                      date = Date.DateTimeOffsetFromTimestamp((int)o["date"], 0);
                                                  }
                                                  if (o.ContainsKey("date_tz")
                                                      && o["date_tz"] != null
                                                      && o["date_tz"].JsonType == JsonType.Number)
                                                  {
                                                      dateTz = (int)o["date_tz"];
                                                  }
                                                  if (o.ContainsKey("payment_secure_mode_url")
                                                      && o["payment_secure_mode_url"] != null
                                                      && o["payment_secure_mode_url"].JsonType == JsonType.String)
                                                  {
                                                      paymentSecureMode = (string)o["payment_secure_mode_url"];
                                                  }
                                                  if (o.ContainsKey("payment_success")
                                                      && o["payment_success"] != null
                                                      && o["payment_success"].JsonType == JsonType.Boolean)
                                                  {
                                                      paymentSuccess = (bool)o["payment_success"];
                                                  }

                                                  date = Date.ApplyDateTimeOffset(date, dateTz);

                                                  onSuccess(requestId,
                                                            order,
                                                            date,
                                                            paymentSuccess,
                                                            paymentSecureMode);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.SetTravelerValidation ERROR : response could not be cast to JSON object");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Records a payment made by another means for an order, with an optional delayed date. On
        /// 200 it reports the order as the server returns it, possibly null. A null paymentRequest
        /// returns null without sending a request.
        /// </summary>
        public static RestRequest SetAlternatePayment(AlternativePaymentRequest paymentRequest,
                                                      Action<int, TripOrder> onSuccess,
                                                      Action<int, HttpStatusCode?, int> onError)
        {
            if (paymentRequest == null)
                return null;

            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("payment", paymentRequest.Payment);
            // The "date" key is sent only when Delayed is exactly true and Date is set, the same
            // rule as the two validation methods.
            if (paymentRequest.Delayed == true)
            {
                if (paymentRequest.Date != null)
                {
                    jsonContent.Add("date", Date.ToTimestamp(paymentRequest.Date.Value));
                }
            }

            // OrderRemoteId is appended as it is, with no default: unlike the validation methods,
            // no 0 is put in its place.
            var request = MakeRequest(HttpMethod.Post,
                                      "trips/payment/alternate/" + paymentRequest.OrderRemoteId,
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  TripOrder order = null;

                                                  if (o.ContainsKey("order")
                                                      && o["order"] != null
                                                      && o["order"].JsonType == JsonType.Object)
                                                  {
                                                      order = TripOrder.FromJsonObject((JsonObject)o["order"]);
                                                  }

                                                  onSuccess(requestId,
                                                            order);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.SetAlternatePayment ERROR : response could not be cast to JSON object");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Asks for the fee that cancelling an order would cost, with no request body. The method
        /// is POST even though nothing changes on the client.
        /// </summary>
        public static RestRequest GetCancellationFees(int orderId,
                                                      Action<int, double> onSuccess,
                                                      Action<int, HttpStatusCode?, int> onError)
        {
            var request = MakeRequest(HttpMethod.Post,
                                      "trips/booked/" + orderId + "/cancellation-fees",
                                      VtcRequestAuthentication.Authenticated,
                                      (JsonValue)null,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              // The fee must be a number inside the unwrapped
                                              // reply. It is read as a double, so a reply {"fee":
                                              // 12.5} gives 12.5. A missing or non-numeric fee on
                                              // a 200 goes to onError with code 0.
                                              if (response != null
                                                  && response.ContainsKey("fee")
                                                  && response["fee"] != null
                                                  && response["fee"].JsonType == JsonType.Number)
                                              {
                                                  double fees = (double)response["fee"];
                                                  onSuccess(requestId, fees);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.GetCancellationFees ERROR");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Cancels a booked order. It reports the order as the server returns it and whether the
        /// payment for the cancellation failed.
        /// </summary>
        public static RestRequest CancelOrder(int orderId,
                                              Action<int, TripOrder, bool> onSuccess,
                                              Action<int, HttpStatusCode?, int> onError)
        {
            var request = MakeRequest(HttpMethod.Post,
                                      "trips/booked/cancel/" + orderId,
                                      VtcRequestAuthentication.Authenticated,
                                      (JsonValue)null,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  TripOrder order = null;
                                                  bool hadPaymentError = false;

                                                  if (o.ContainsKey("payment_success")
                                                      && o["payment_success"] != null
                                                      && o["payment_success"].JsonType == JsonType.Boolean)
                                                  {
                                                      // The flag is inverted: "payment_success": false
                                                      // gives hadPaymentError true. A missing flag leaves
                                                      // it false, so no error is reported.
                                                      hadPaymentError = !(bool)o["payment_success"];
                                                  }
                                                  if (o.ContainsKey("order")
                                                      && o["order"] != null
                                                      && o["order"].JsonType == JsonType.Object)
                                                  {
                                                      order = TripOrder.FromJsonObject((JsonObject)o["order"]);
                                                  }

                                                  onSuccess(requestId,
                                                            order,
                                                            hadPaymentError);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.CancelOrder ERROR : response could not be cast to JSON object");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Both callbacks are optional. Every call goes through ?.Invoke, or through
        /// RequestNormalError, which accepts a null callback. The request can therefore be fired
        /// without any handler.
        /// </summary>
        public static RestRequest SetDriverAvailability(bool available,
                                                        Action<int, bool?> onSuccess = null,
                                                        Action<int, HttpStatusCode?, int> onError = null)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("available", available);

            var request = MakeRequest(HttpMethod.Post,
                                      "drivers/availability",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  bool? availability = null;

                                                  if (o.ContainsKey("availability")
                                                      && o["availability"] != null
                                                      && o["availability"].JsonType == JsonType.Boolean)
                                                  {
                                                      // The availability the server confirms is passed on
                                                      // and may differ from the value requested. It is
                                                      // null when the reply omits it.
                                                      availability = (bool)o["availability"];
                                                  }

                                                  onSuccess?.Invoke(requestId,
                                                                    availability);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.SetDriverAvailability ERROR : response could not be cast to JSON object");
                                                  onError?.Invoke(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError?.Invoke(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Sends the driver's current coordinates as plain doubles, latitude first. onSuccess
        /// receives only the request id, because the 200 reply's content is not read.
        /// </summary>
        public static RestRequest UpdateDriverPosition(double latitude,
                                                       double longitude,
                                                       Action<int> onSuccess,
                                                       Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("latitude", latitude);
            jsonContent.Add("longitude", longitude);

            var request = MakeRequest(HttpMethod.Post,
                                      "drivers/positions",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Moves an order to a new state. The state goes out as the code that
        /// TripOrder.StateCodeForState returns. On 200 it reports the order, a date shown in the
        /// server's time zone or a fallback zone, and whether payment failed.
        /// </summary>
        public static RestRequest UpdateTripStatus(int orderId,
                                                   TripState state,
                                                   Action<int, TripOrder, DateTimeOffset?, bool> onSuccess,
                                                   Action<int, HttpStatusCode?, int> onError)
        {
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("status", TripOrder.StateCodeForState(state));

            var request = MakeRequest(HttpMethod.Post,
                                      "trips/status/" + orderId,
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              JsonObject o = response as JsonObject;
                                              if (o != null)
                                              {
                                                  TripOrder order = null;
                                                  DateTimeOffset? date = null;
                                                  int? dateTz = null;
                                                  bool hasPaymentError = false;

                                                  if (o.ContainsKey("order")
                                                      && o["order"] != null
                                                      && o["order"].JsonType == JsonType.Object)
                                                  {
                                                      order = TripOrder.FromJsonObject((JsonObject)o["order"]);
                                                  }
                                                  if (o.ContainsKey("date")
                                                      && o["date"] != null
                                                      && o["date"].JsonType == JsonType.Number)
                                                  {
                                                      date = Date.DateTimeOffsetFromTimestamp((int)o["date"], 0);
                                                  }
                                                  if (o.ContainsKey("date_tz")
                                                      && o["date_tz"] != null
                                                      && o["date_tz"].JsonType == JsonType.Number)
                                                  {
                                                      dateTz = (int)o["date_tz"];
                                                  }
                                                  if (o.ContainsKey("payment_success")
                                                      && o["payment_success"] != null
                                                      && o["payment_success"].JsonType == JsonType.Boolean)
                                                  {
                                                      hasPaymentError = !(bool)o["payment_success"];
                                                  }

                                                  // The time zone is applied here directly instead of
                                                  // through Date.ApplyDateTimeOffset. When "date_tz"
                                                  // is missing, the offset from Date.GetUTCOffset is
                                                  // used. With "date_tz" 120 the date is shown at
                                                  // +02:00. ToOffset keeps the same instant and
                                                  // changes only the clock time shown.
                                                  if (date != null)
                                                  {
                                                      TimeSpan offset;
                                                      if (dateTz == null)
                                                      {
                                                          offset = Date.GetUTCOffset();
                                                      }
                                                      else
                                                      {
                                                          offset = TimeSpan.FromMinutes(dateTz.Value);
                                                      }
                                                      date = date.Value.ToOffset(offset);
                                                  }

                                                  onSuccess(requestId,
                                                            order,
                                                            date,
                                                            hasPaymentError);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.UpdateTripStatus ERROR : response could not be cast to JSON object");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Sends a prepared JSON body to the single "update" endpoint and gives the whole reply
        /// object to UpdateResponse.FromJsonContent. A null updateRequest returns null without
        /// sending anything.
        /// </summary>
        public static RestRequest Update(UpdateRequest updateRequest,
                                         Action<int, UpdateResponse> onSuccess,
                                         Action<int, HttpStatusCode?, int> onError)
        {
            if (updateRequest == null)
                return null;
            JsonObject jsonContent = updateRequest.JsonContent;

            var request = MakeRequest(HttpMethod.Post,
                                      "update",
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              // The check uses JsonType rather than an as-cast.
                                              // Any non-object reply on 200, including an array,
                                              // goes to onError with code 0.
                                              if (response != null
                                                  && response.JsonType == JsonType.Object)
                                              {
                                                  var updateResponse = UpdateResponse.FromJsonContent((JsonObject)response);
                                                  onSuccess(requestId, updateResponse);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.Update ERROR");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// A GET with no body, for the driver of the given order; only the status matters and the
        /// reply is not read. The order must not be null, because its RemoteId is read while the
        /// URL is built, before any request exists.
        /// </summary>
        public static RestRequest PrepareForCallToMyDriverForOrder(TripOrder order,
                                                                   Action<int> onSuccess,
                                                                   Action<int, HttpStatusCode?, int> onError)
        {
            var request = MakeRequest(HttpMethod.Get,
                                      "mrt/call-my-driver-for-order/" + order.RemoteId,
                                      VtcRequestAuthentication.Authenticated,
                                      (HttpContent)null,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// The traveler-side counterpart: the same GET pattern, with the traveler in the path. The
        /// order also must not be null.
        /// </summary>
        public static RestRequest PrepareForCallToMyTravelerForOrder(TripOrder order,
                                                                     Action<int> onSuccess,
                                                                     Action<int, HttpStatusCode?, int> onError)
        {
            var request = MakeRequest(HttpMethod.Get,
                                      "mrt/call-my-traveler-for-order/" + order.RemoteId,
                                      VtcRequestAuthentication.Authenticated,
                                      (HttpContent)null,
                                      delegate (int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate (int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Fetches a transportation company's public settings without a token, so it works before
        /// Login. Its onSuccess receives no request id, unlike the other methods. A parameters
        /// object that is missing or wrongly typed gives a TransporteurParameters with its default
        /// values.
        /// </summary>
        public static RestRequest GetTransporteurParameters(string transporteurCode,
                                                            Action<TransporteurParameters> onSuccess,
                                                            Action<int, HttpStatusCode?, int> onError)
        {
            // The code is inserted into the path as it is, so "abc" requests
            // "transporteur/abc/parameters".
            var request = MakeRequest(HttpMethod.Get,
                                      string.Format("transporteur/{0}/parameters", transporteurCode),
                                      VtcRequestAuthentication.Anonymous,
                                      (HttpContent)null,
                                      delegate (int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode != null && statusCode == HttpStatusCode.OK)
                                          {
                                              if (response != null)
                                              {
                                                  JsonObject o = response as JsonObject;
                                                  if (o != null)
                                                  {
                                                      TransporteurParameters transporteurParameters = new TransporteurParameters();
                                                      if (o.ContainsKey("parameters")
                                                          && o["parameters"] != null
                                                          && o["parameters"].JsonType == JsonType.Object)
                                                      {
                                                          JsonObject parameters = (JsonObject)o["parameters"];
                                                          if (parameters.ContainsKey("is_plateform")
                                                              && parameters["is_plateform"] != null
                                                              && parameters["is_plateform"].JsonType == JsonType.Boolean)
                                                          {
                                                              transporteurParameters.IsPlateform = (bool)parameters["is_plateform"];
                                                          }
                                                          if (parameters.ContainsKey("driver_signup_url")
                                                              && parameters["driver_signup_url"] != null
                                                              && parameters["driver_signup_url"].JsonType == JsonType.String)
                                                          {
                                                              transporteurParameters.DriverSignupUrl = (string)parameters["driver_signup_url"];
                                                          }
                                                      }
                                                      // Either of the two settings can keep its default
                                                      // value when the reply lacks "is_plateform" or
                                                      // "driver_signup_url".
                                                      onSuccess(transporteurParameters);
                                                  }
                                                  else
                                                  {
                                                      Console.WriteLine("VtcAPI.GetTransporteurParameters() response could not be cast to JSON object");
                                                      // Here, unlike the other methods, a non-object or
                                                      // null reply on 200 also goes through
                                                      // RequestNormalError. Any numeric "code" it carries
                                                      // would be reported, where other methods report a
                                                      // fixed 0.
                                                      RequestNormalError(requestId, statusCode, response, onError);
                                                  }
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.GetTransporteurParameters() response is null");
                                                  RequestNormalError(requestId, statusCode, response, onError);
                                              }
                                          }
                                          else
                                          {
                                              Console.WriteLine("VtcAPI.GetTransporteurParameters() ERROR HTTP status is not 200");
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        /// <summary>
        /// Lists the traveler's saved addresses. On 200 the unwrapped reply must contain a
        /// "traveler_addresses" array. An empty array gives an empty list and still counts as
        /// success.
        /// </summary>
        public static RestRequest GetTravelerAddresses(Action<int, List<TravelerAddress>> onSuccess,
                                                       Action<int, HttpStatusCode?, int> onError)
        {
            var request = MakeRequest(HttpMethod.Get,
                                      "personal-addresses",
                                      VtcRequestAuthentication.Authenticated,
                                      (JsonValue)null,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              if (response != null
                                                  && response.ContainsKey("traveler_addresses")
                                                  && response["traveler_addresses"] != null
                                                  && response["traveler_addresses"].JsonType == JsonType.Array)
                                              {
                                                  JsonArray travelerAddresses = (JsonArray)response["traveler_addresses"];
                                                  List<TravelerAddress> addresses = new List<TravelerAddress>();

                                                  for (int i = 0; i < travelerAddresses.Count; ++i)
                                                  {
                                                      // Every element adds exactly one entry, so the list
                                                      // always has the same length as the array. An
                                                      // element that is not an object reaches
                                                      // TravelerAddress.FromJsonObject as null through the
                                                      // as-cast.
                                                      addresses.Add(TravelerAddress.FromJsonObject(travelerAddresses[i] as JsonObject));
                                                  }
                                                  onSuccess(requestId, addresses);
                                              }
                                              else
                                              {
                                                  Console.WriteLine("VtcAPI.GetTravelerAddresses ERROR");
                                                  onError(requestId, statusCode, 0);
                                              }
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }

        /// <summary>
        /// Saves a traveler address. One without a RemoteId is created with POST; one with a
        /// RemoteId is replaced with PUT. Keys such as "nom", "rue" and "ville" are sent as they
        /// stand. travelerAddress must not be null, because its fields are read right away.
        /// </summary>
        public static RestRequest AddOrUpdateTravelerAddress(TravelerAddress travelerAddress,
                                                             Action<int> onSuccess,
                                                             Action<int, HttpStatusCode?, int> onError)
        {
            HttpMethod method = HttpMethod.Post;
            JsonObject jsonContent = new JsonObject();
            jsonContent.Add("nom", travelerAddress.Name);
            jsonContent.Add("rue", travelerAddress.Street);
            jsonContent.Add("numero_rue", travelerAddress.StreetNumber);
            jsonContent.Add("ville", travelerAddress.City);
            jsonContent.Add("code_postal", travelerAddress.PostalCode);
            jsonContent.Add("pays", travelerAddress.Country);
            jsonContent.Add("latitude", travelerAddress.Latitude);
            jsonContent.Add("longitude", travelerAddress.Longitude);
            jsonContent.Add("google_place_id", travelerAddress.PlaceId);

            string url = "personal-addresses";
            // The RemoteId decides create or update. With RemoteId 7 the request is PUT
            // "personal-addresses/7"; with null it is POST "personal-addresses".
            if (travelerAddress.RemoteId != null)
            {
                method = HttpMethod.Put;
                url += "/" + travelerAddress.RemoteId;
            }

            var request = MakeRequest(method,
                                      url,
                                      VtcRequestAuthentication.Authenticated,
                                      jsonContent,
                                      delegate(int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate(int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
        public static RestRequest DeleteTravelerAddress(TravelerAddress travelerAddress,
                                                        Action<int> onSuccess,
                                                        Action<int, HttpStatusCode?, int> onError)
        {
            // An address that was never saved has no RemoteId. For it, the method logs to the
            // console and returns null: no request is sent and neither callback runs.
            if (travelerAddress.RemoteId == null)
            {
                Console.WriteLine("Error: TravelerAddress remote id is null");
                return null;
            }
            // Deletes by RemoteId with no body, using (JsonValue)null to pick the JSON overload.
            // Only a 200 status counts as success, and any numeric "code" in an error reply
            // reaches onError.
            var request = MakeRequest(HttpMethod.Delete,
                                      "personal-addresses/" + travelerAddress.RemoteId,
                                      VtcRequestAuthentication.Authenticated,
                                      (JsonValue)null,
                                      delegate (int requestId, HttpStatusCode? statusCode, JsonValue response)
                                      {
                                          if (statusCode == HttpStatusCode.OK)
                                          {
                                              onSuccess(requestId);
                                          }
                                          else
                                          {
                                              RequestNormalError(requestId, statusCode, response, onError);
                                          }
                                      },
                                      delegate (int requestId, HttpStatusCode? statusCode)
                                      {
                                          onError(requestId, statusCode, 0);
                                      });
            return request;
        }
    }
}
