/*
 * Calls the Google Maps place autocomplete web service through one lazily created shared instance.
 * PlaceAutoComplete builds the URL with GetAbsoluteUrl and AddQuerySegment and sends it with a new
 * HttpClient. It reads the body as text and parses it with DeserializeObject into the nested
 * response types. HTTP and JSON failures come back in a ClientResponse instead of as exceptions,
 * and a successful result always carries a non-null prediction list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;

namespace VTCMobile_Core
{
	public class GoogleWebServicesClient
	{
		private GoogleWebServicesClient ()
		{
		}

		/// <summary>
		/// Set on the first Instance read and returned on every later read; the private constructor
		/// makes Instance the only way to get a client.
		/// </summary>
		private static GoogleWebServicesClient _Instance = null;

		public static GoogleWebServicesClient Instance
		{
			get {

				if (_Instance == null)
				{
					_Instance = new GoogleWebServicesClient ();
				}

				return _Instance;
			}
		}

		/// <summary>
		/// Success is true only after a 200 reply was parsed; Exception is filled only for a
		/// WebException caught outside the request itself.
		/// </summary>
		public class ClientResponse
		{
			public ClientResponse()
			{
			}

			public bool Success
			{
				get;
				set;
			}

			public Exception Exception
			{
				get;
				set;
			}

			public GoogleWebServicesClient.PlaceAutoCompleteResponse PlaceAutoCompleteResponse {
				get;
				set;
			}
		}

		private HttpClient GetHttpClient() {

			return new HttpClient();
		}

		/// <summary>
		/// Adds language, then key, and joins the parts by plain concatenation, so the base address
		/// must end with a slash. For example, path place/autocomplete, format json and query
		/// input=x give base + place/autocomplete/json?input=x&amp;language=…&amp;key=….
		/// </summary>
		private string GetAbsoluteUrl(string relativeUrl, string format, string queryString) {

			queryString = AddQuerySegment(queryString, "language", global::VTCMobile_Core.Settings.GoogleResultLanguage);
			queryString = AddQuerySegment(queryString, "key", Settings.GoogleMapsWebServiceKey);

			return Settings.GoogleMapsWebServiceBaseAddress + relativeUrl + "/" + format + "?" + queryString;
		}

		/// <summary>
		/// Adds an ampersand only when the query already holds non-whitespace text, then appends
		/// name=value without escaping, so an empty query plus language gives just language=value.
		/// </summary>
		private string AddQuerySegment(string queryString, string name, string value) {

			if (!string.IsNullOrWhiteSpace(queryString))
				queryString += "&";

			queryString += name + "=" + value;

			return queryString;
		}

		private async Task<String> ReadResponseContentStringAsync(HttpResponseMessage httpResponse) {

			var httpContent = httpResponse.Content;

			return await httpContent.ReadAsStringAsync();
		}

		/// <summary>
		/// Returns null instead of throwing when Json.NET reports malformed JSON or a shape
		/// mismatch; any other exception type still propagates.
		/// </summary>
		private T DeserializeObject<T>(string input) where T: class {

			T nativeObject = null;

			try {
				nativeObject = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(input);
			}
			catch (Newtonsoft.Json.JsonReaderException e) {
				Console.WriteLine("GoogleWebServicesClient.DeserializeObject Caught Exception " + e.GetType() + " " + e.Message);
			}
			catch (Newtonsoft.Json.JsonSerializationException e) {
				Console.WriteLine("GoogleWebServicesClient.DeserializeObject Caught Exception " + e.GetType() + " " + e.Message);
			}

			return nativeObject;
		}

		/// <summary>
		/// Place auto complete.
		/// </summary>
		/// <returns>A place auto complete response.</returns>
		public async Task<GoogleWebServicesClient.ClientResponse> PlaceAutoComplete(string userQuery)
		{
			Console.WriteLine("GoogleWebServicesClient.PlaceAutoComplete " + userQuery);

			var clientResponse = new GoogleWebServicesClient.ClientResponse ();

			clientResponse.Success = false;

			try {

				var client = this.GetHttpClient();

				string path = "place/autocomplete";
				string format = "json";
				string queryString = "input=" + Uri.EscapeDataString(userQuery ?? string.Empty);

				string absoluteUrl = this.GetAbsoluteUrl (path, format, queryString);

				Console.WriteLine("GoogleWebServicesClient.PlaceAutoComplete Sending request to " + Settings.GoogleMapsWebServiceBaseAddress + path + "/" + format);

				// Errors from sending or reading are logged here, leaving Success false and
				// Exception null.
				try {

					var httpResponse = await client.GetAsync(absoluteUrl);

					var responseContent = await this.ReadResponseContentStringAsync (httpResponse);

					Console.WriteLine("GoogleWebServicesClient.PlaceAutoComplete Response " + responseContent);

					if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK) {

						clientResponse.PlaceAutoCompleteResponse = this.DeserializeObject<GoogleWebServicesClient.PlaceAutoCompleteResponse> (responseContent);

						// An unparsable body or missing predictions become empty objects, so
						// callers can enumerate Predictions whenever Success is true.
						if (clientResponse.PlaceAutoCompleteResponse == null) {

							clientResponse.PlaceAutoCompleteResponse = new PlaceAutoCompleteResponse ();
						}
						if (clientResponse.PlaceAutoCompleteResponse.Predictions == null) {

							clientResponse.PlaceAutoCompleteResponse.Predictions = new List<PlaceAutoCompletePrediction> ();
						}

						Console.WriteLine ("GoogleWebServicesClient.PlaceAutoComplete Success");

						clientResponse.Success = true;

					} else {
						Console.WriteLine("GoogleWebServicesClient.PlaceAutoComplete Unexpected HTTP Status Code " + httpResponse.StatusCode);
					}

				} catch (Exception e) {
					Console.WriteLine(e);
				}

			} catch (System.Net.WebException e) {
				// Only a WebException raised while creating the client or building the URL gets
				// here; other setup exceptions propagate to the awaiting caller.
				Console.WriteLine("GoogleWebServicesClient.PlaceAutoComplete Caught Exception " + e.GetType() + " " + e.Message);
				clientResponse.Exception = e;
			}

			return clientResponse;
		}

		/// <summary>
		/// OptIn maps only members marked JsonProperty, so the computed labels are ignored by the
		/// serializer.
		/// </summary>
		[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
		public class PlaceAutoCompleteResponse
		{
			public PlaceAutoCompleteResponse() {
			}

			[Newtonsoft.Json.JsonProperty("predictions")]
			public List<PlaceAutoCompletePrediction> Predictions
			{
				get;
				set;
			}
		}

		[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
		public class PlaceAutoCompletePrediction
		{
			public PlaceAutoCompletePrediction() {
			}

			[Newtonsoft.Json.JsonProperty("description")]
			public string Description
			{
				get;
				set;
			}

			[Newtonsoft.Json.JsonProperty("place_id")]
			public string PlaceId
			{
				get;
				set;
			}

			public string LabelPrimary
			{
				get {

					if (string.IsNullOrWhiteSpace(this.Description))
						return null;

					// Splits at the first comma only: "Tour Eiffel, Paris, France" gives Tour
					// Eiffel here and Paris, France as LabelSecondary; with no comma the whole
					// trimmed text is returned.
					var parts = this.Description.Split(new char[] { ',' }, 2);

					if (parts.Length < 1)
						return null;

					return parts[0].Trim();
				}
			}

			public string LabelSecondary
			{
				get {

					if (string.IsNullOrWhiteSpace(this.Description))
						return null;

					var parts = this.Description.Split(new char[] { ',' }, 2);

					// Null when Description contains no comma.
					if (parts.Length < 2)
						return null;

					return parts[1].Trim();
				}
			}
		}
	}
}
