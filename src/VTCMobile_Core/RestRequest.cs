/*
 * Wraps one HttpClient call in an object that builds the URI, sends it by method, logs the request
 * and response to the console, raises start and end events, and hands the status and raw content
 * to a callback. The BuildRequest overloads fill the fields and connect that raw callback to a
 * pass-through, byte-array or JSON-parsing adapter, and the adapters read the body asynchronously.
 * Callers configure the fields and then call Execute, which returns before the response arrives.
 * UpdateRequest records which keys are wanted through its Set calls and turns them into a
 * JsonObject that holds only those keys.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace VTCMobile_Core
{
    // Implement RestRequestStart event handler prototype
    public delegate void RestRequestStartHandler(RestRequest request);
    // Implement RestRequestEnd event handler prototype
    public delegate void RestRequestEndHandler(RestRequest request);

    /// <summary>
    /// Execute starts the send and returns at once. The result arrives later through OnResponse on
    /// a task continuation, not on the caller's thread.
    /// </summary>
    public class RestRequest
    {
        public event RestRequestStartHandler Started;
        public event RestRequestEndHandler Complete;

        /// <summary>
        /// The static events fire for every RestRequest instance, so one listener can follow all
        /// requests without subscribing to each one.
        /// </summary>
        public static event RestRequestStartHandler StartedStatic;
        public static event RestRequestEndHandler CompleteStatic;

        /// <summary>
        /// The constructor sets this to a random value from 0 to 9998, and it is passed back to
        /// OnResponse to tell requests apart. Two requests can draw the same number.
        /// </summary>
        public int Id;
        public HttpClient HttpClient;
        public HttpMethod HttpMethod = HttpMethod.Get;
        public string Url = "/";
        public HttpContent Content;
        /// <summary>
        /// This receives the id, the status code and the response content. The status and content
        /// are both null when the send faulted or was cancelled.
        /// </summary>
        public Action<int, HttpStatusCode?, HttpContent> OnResponse;

        /// <summary>
        /// When this is true, Execute appends one "?name=value" pair to Url, joined exactly as
        /// given. For example, Url "/orders" with name "id" and value "7" becomes "/orders?id=7".
        /// </summary>
        public bool UseGetParam;
        public string GetParamName = string.Empty;
        public string GetParamValue = string.Empty;

        /// <summary>
        /// This is true from just before Started fires until the response continuation begins.
        /// </summary>
        public bool IsActive;

        public RestRequest()
        {
            Random rng = new Random();
            Id = rng.Next(0, 9999);

            // Each request owns its own HttpClient. Because no BaseAddress is set here, Url must
            // be absolute unless the caller sets HttpClient.BaseAddress first.
            HttpClient = new HttpClient();
            HttpClient.DefaultRequestHeaders.Add("User-Agent", "mobile-client.example");
        }

        public void Execute()
        {
            string Uri = Url;
            if (UseGetParam)
                Uri += "?" + GetParamName + "=" + GetParamValue;

            // Only GET, POST, PUT and DELETE are dispatched. POST and PUT send Content, while GET
            // and DELETE ignore it. The send starts before any logging happens.
            Task<HttpResponseMessage> task = null;
            if (HttpMethod == HttpMethod.Get)
                task = HttpClient.GetAsync(Uri);
            else if (HttpMethod == HttpMethod.Post)
                task = HttpClient.PostAsync(Uri, Content);
            else if (HttpMethod == HttpMethod.Put)
                task = HttpClient.PutAsync(Uri, Content);
            else if (HttpMethod == HttpMethod.Delete)
                task = HttpClient.DeleteAsync(Uri);

            Console.WriteLine("RestRequest Issuing new request");
            Console.WriteLine("RestRequest Id: " + Id);
            Console.WriteLine("RestRequest Method: " + HttpMethod);
            Console.WriteLine("RestRequest URL: " + Uri);
            if (Content != null)
            {
		        // The request body is read as text only for logging.
		        var contentLogTask = Content.ReadAsStringAsync().ContinueWith((contentReadTask) =>
		        {
                    string contentRaw = contentReadTask.Result;
		            Console.WriteLine("RestRequest Content (String) : " + contentRaw);
		        });
				// This blocks Execute until the body is printed, so the content line appears
				// before Started fires.
				contentLogTask.Wait();
            }
            else
            {
                Console.WriteLine("RestRequest Content: none");
            }

            IsActive = true;

            // Instance events fire before the static ones. Both run synchronously on the calling
            // thread while the send is already in flight.
            if (Started != null)
                Started(this);
            if (StartedStatic != null)
                StartedStatic(this);

            // This continuation runs whether the send completed, faulted or was cancelled.
            task.ContinueWith((requestTask) =>
            {
                IsActive = false;

                // Complete handlers run before OnResponse, so listeners see the request as
                // finished before the callback has processed the body.
                if (Complete != null)
                    Complete(this);
                if (CompleteStatic != null)
                    CompleteStatic(this);

                Console.WriteLine("RestRequest Got response");
                Console.WriteLine("RestRequest Request Id: " + Id);
                HttpStatusCode? statusCode = null;
                HttpContent responseContent = null;
                // IsFaulted and IsCanceled are checked before Result so that reading Result cannot
                // throw here. Any transport failure becomes a null response, which leaves the
                // status and content null.
                HttpResponseMessage response = requestTask.IsFaulted || requestTask.IsCanceled ? null : requestTask.Result;
                if (response == null)
                {
                    Console.WriteLine("RestRequest ERROR response is null");
                }
                else
                {
                    // status code
                    statusCode = response.StatusCode;
                    Console.WriteLine("RestRequest Status code: " + statusCode);

                    // content
                    responseContent = response.Content;
                    if (responseContent == null)
                    {
                        Console.WriteLine("RestRequest Response content: none");
                    }
                    else
                    {
				        var responseLogTask = responseContent.ReadAsStringAsync().ContinueWith((contentReadTask) =>
				        {
				            string contentRaw = contentReadTask.Result;
				            Console.WriteLine("RestRequest Response content: " + contentRaw);
				        });
						// This waits so the body is logged before OnResponse runs. HttpClient
						// buffers the response by default, so the callback can still read the
						// content after this read.
						responseLogTask.Wait();
                    }
                }

                // Non-success codes such as 404 still arrive here with their content. Only failed
                // or cancelled sends produce a null status.
                OnResponse(Id, statusCode, responseContent);
            });
        }

        /// <summary>
        /// In this overload the callback receives the raw HttpContent, unprocessed.
        /// </summary>
        public static RestRequest BuildRequest(HttpMethod method, string url, HttpContent content, Action<int, HttpStatusCode?, HttpContent> onResponse)
        {
            RestRequest req = new RestRequest();
            req.HttpMethod = method;
            req.Url = url;
            req.Content = content;
            req.OnResponse = delegate(int requestId, HttpStatusCode? statusCode, HttpContent responseContentRaw)
            {
                onResponse(requestId, statusCode, responseContentRaw);
            };
            return req;
        }

        /// <summary>
        /// Here the body is delivered as bytes. ProcessResponseAsByteArray never calls onError, so
        /// a failed send reaches onResponse with a null status and null bytes.
        /// </summary>
        public static RestRequest BuildRequest(HttpMethod method, string url, HttpContent content, Action<int, HttpStatusCode?, byte[]> onResponse, Action<int, HttpStatusCode?> onError)
        {
            RestRequest req = new RestRequest();
            req.HttpMethod = method;
            req.Url = url;
            req.Content = content;
            req.OnResponse = delegate(int requestId, HttpStatusCode? statusCode, HttpContent responseContentRaw)
            {
                ProcessResponseAsByteArray(requestId, statusCode, responseContentRaw, onResponse, onError);
            };
            return req;
        }

        /// <summary>
        /// In this overload the caller supplies the request body as HttpContent, and the response
        /// is parsed as JSON.
        /// </summary>
        public static RestRequest BuildRequest(HttpMethod method, string url, HttpContent content, Action<int, HttpStatusCode?, JsonValue> onResponse, Action<int, HttpStatusCode?> onError)
        {
            RestRequest req = new RestRequest();
            req.HttpMethod = method;
            req.Url = url;
            req.Content = content;
            req.OnResponse = delegate(int requestId, HttpStatusCode? statusCode, HttpContent responseContentRaw)
            {
                ProcessResponseAsJson(requestId, statusCode, responseContentRaw, onResponse, onError);
            };
            return req;
        }

        /// <summary>
        /// The JSON value is serialized to text and sent as a StringContent body. A null
        /// jsonContent sends an empty body.
        /// </summary>
        public static RestRequest BuildRequest(HttpMethod method, string url, JsonValue jsonContent, Action<int, HttpStatusCode?, JsonValue> onResponse, Action<int, HttpStatusCode?> onError)
        {
            string jsonText = jsonContent != null ? jsonContent.ToString() : string.Empty;
            HttpContent content = new StringContent(jsonText);
            RestRequest req = new RestRequest();
            req.HttpMethod = method;
            req.Url = url;
            req.Content = content;
            req.OnResponse = delegate(int requestId, HttpStatusCode? statusCode, HttpContent responseContentRaw)
            {
                ProcessResponseAsJson(requestId, statusCode, responseContentRaw, onResponse, onError);
            };
            return req;
        }

        private static void ProcessResponseAsByteArray(int requestId, HttpStatusCode? statusCode, HttpContent responseContentRaw, Action<int, HttpStatusCode?, byte[]> onResponse, Action<int, HttpStatusCode?> onError)
        {
            if (responseContentRaw != null)
            {
                // The bytes are read asynchronously, so onResponse runs on a later continuation,
                // after the outer OnResponse call has already returned.
                responseContentRaw.ReadAsByteArrayAsync().ContinueWith(delegate(Task<byte[]> responseTask)
                {
                    byte[] responseContent = responseTask.Result;
                    onResponse(requestId, statusCode, responseContent);
                });
            }
            else
            {
                onResponse(requestId, statusCode, null);
            }
        }

        private static void ProcessResponseAsJson(int requestId, HttpStatusCode? statusCode, HttpContent responseContentRaw, Action<int, HttpStatusCode?, JsonValue> onResponse, Action<int, HttpStatusCode?> onError)
        {
            // Null content, as from a failed send, is reported through onError.
            if (responseContentRaw != null)
            {
                // Parsing happens inside this continuation, after ProcessResponseAsJson has
                // returned.
                responseContentRaw.ReadAsStringAsync().ContinueWith(delegate(Task<string> responseTask)
                {
                    // The try covers the read result, the parse and onResponse itself. A failed
                    // read, a parse error, or an exception thrown inside onResponse all end in
                    // onError.
                    try
                    {
                        string result = responseTask.Result;
                        // An empty body fails to parse and is routed to onError.
                        JsonValue responseContent = JsonObject.Parse(result);
                        onResponse(requestId, statusCode, responseContent);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("RestRequest.ProcessResponseAsJson ERROR : " + e.Message);
                        Console.WriteLine("RestRequest.ProcessResponseAsJson ERROR : " + e.StackTrace);
                        onError(requestId, statusCode);
                    }
                });
            }
            else
            {
                onError(requestId, statusCode);
            }
        }
    }

    /// <summary>
    /// Each Set call marks one key as wanted and stores its value. Calling a setter again
    /// overwrites the earlier value. Keys that are never set are left out of the JSON.
    /// </summary>
    public class UpdateRequest
    {
        private bool IsSetProfile;
        private bool IsSetOrder;
        private bool IsSetRunningOrder;
        private bool IsSetNextOrder;
        private bool IsSetReservations;
        private bool IsSetPassedOrders;
        private bool IsSetPendingConfirmation;
        private bool IsSetPendingValidation;
        private bool IsSetPendingResponse;

        private int? Order;
        private int? RunningOrder;
        private int? NextOrder;
        private List<int> PassedOrders;
        private int? PendingConfirmation;
        private int? PendingValidation;
        private int? PendingResponse;

        public UpdateRequest()
        {

        }

        /// <summary>
        /// The JsonObject is rebuilt on every read, so Set calls made after one read show up in the
        /// next.
        /// </summary>
        public JsonObject JsonContent
        {
            get
            {
                return GetJsonContent();
            }
        }

        public void SetProfile()
        {
            IsSetProfile = true;
        }

        public void SetOrder(int? orderId)
        {
            IsSetOrder = true;
            Order = orderId;
        }

        public void SetRunningOrder(int? orderId)
        {
            IsSetRunningOrder = true;
            RunningOrder = orderId;
        }

        public void SetNextOrder(int? orderId)
        {
            IsSetNextOrder = true;
            NextOrder = orderId;
        }

        public void SetReservations()
        {
            IsSetReservations = true;
        }

        /// <summary>
        /// The list reference itself is stored, so changes made to that list later appear in
        /// JsonContent.
        /// </summary>
        public void SetPassedOrders(List<int> orderIds)
        {
            IsSetPassedOrders = true;
            PassedOrders = orderIds;
        }

        /// <summary>
        /// Calling this with no argument still adds the key, with a null value.
        /// </summary>
        public void SetPendingConfirmation(int? propositionId = null)
        {
            IsSetPendingConfirmation = true;
            PendingConfirmation = propositionId;
        }

        public void SetPendingValidation(int? orderId = null)
        {
            IsSetPendingValidation = true;
            PendingValidation = orderId;
        }

        public void SetPendingResponse(int? propositionId = null)
        {
            IsSetPendingResponse = true;
            PendingResponse = propositionId;
        }

        private JsonObject GetJsonContent()
        {
            JsonObject json = new JsonObject();

            // The profile and reservations keys always carry null, so only their presence matters.
            // For example, SetProfile followed by SetOrder(5) gives {"profile":null,"order":5}.
            if (IsSetProfile)
                json.Add("profile", null);

            if (IsSetOrder)
                json.Add("order", Order != null ? (JsonValue)Order : null);

            if (IsSetRunningOrder)
                json.Add("running_order", RunningOrder != null ? (JsonValue)RunningOrder : null);

            if (IsSetNextOrder)
                json.Add("next_order", NextOrder != null ? (JsonValue)NextOrder : null);

            if (IsSetReservations)
                json.Add("reservations", null);

            // passed_orders is always an array. It is empty when the list was null or empty.
            if (IsSetPassedOrders)
            {
                JsonArray jsonOrders = new JsonArray();
                if (PassedOrders != null)
                    foreach (int order in PassedOrders)
                        jsonOrders.Add(order);
                json.Add("passed_orders", jsonOrders);
            }

            if (IsSetPendingConfirmation)
                json.Add("pending_confirmation", PendingConfirmation != null ? (JsonValue)PendingConfirmation : null);

            if (IsSetPendingResponse)
                json.Add("pending_response", PendingResponse != null ? (JsonValue)PendingResponse : null);

            if (IsSetPendingValidation)
                json.Add("pending_validation", PendingValidation != null ? (JsonValue)PendingValidation : null);

            return json;
        }
    }
}
