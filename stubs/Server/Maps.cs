// Replacement for the Google Maps web services the client calls (place autocomplete, place details, directions), answered from the seed's addresses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Server
{
	public static class Maps
	{
		#region Helpers

		private static string Normalize(string text)
		{
			string decomposed = (text ?? string.Empty).Normalize(NormalizationForm.FormD);
			var builder = new StringBuilder();
			foreach (char c in decomposed)
			{
				if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
					builder.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
			}
			return builder.ToString();
		}

		private static string Street(MapAddress a)
		{
			if (a.Route == null)
				return null;
			return a.StreetNumber != null ? a.StreetNumber + " " + a.Route : a.Route;
		}

		private static string FormattedAddress(MapAddress a)
		{
			var parts = new List<string>();
			if (Street(a) != null)
				parts.Add(Street(a));
			parts.Add(((a.PostalCode ?? string.Empty) + " " + (a.Locality ?? string.Empty)).Trim());
			parts.Add(a.Country);
			return string.Join(", ", parts.Where(p => !string.IsNullOrEmpty(p)));
		}

		private static string Description(MapAddress a)
		{
			string formatted = FormattedAddress(a);
			return a.Name == Street(a) ? formatted : a.Name + ", " + formatted;
		}

		private static JsonArray Types(IEnumerable<string> types)
		{
			var array = new JsonArray();
			foreach (string t in types)
				array.Add(t);
			return array;
		}

		private static JsonObject Location(double lat, double lng)
		{
			return new JsonObject { ["lat"] = lat, ["lng"] = lng };
		}

		/// <summary>Google's encoded polyline algorithm (1e5 precision, zig-zag, 5-bit chunks).</summary>
		public static string EncodePolyline(IEnumerable<double[]> points)
		{
			var builder = new StringBuilder();
			long lastLat = 0, lastLng = 0;
			foreach (double[] point in points)
			{
				long lat = (long)Math.Round(point[0] * 1e5);
				long lng = (long)Math.Round(point[1] * 1e5);
				Encode(lat - lastLat, builder);
				Encode(lng - lastLng, builder);
				lastLat = lat;
				lastLng = lng;
			}
			return builder.ToString();
		}

		private static void Encode(long value, StringBuilder builder)
		{
			value = value < 0 ? ~(value << 1) : value << 1;
			while (value >= 0x20)
			{
				builder.Append((char)((0x20 | (value & 0x1f)) + 63));
				value >>= 5;
			}
			builder.Append((char)(value + 63));
		}

		private static bool ParseLatLng(string text, out double lat, out double lng)
		{
			lat = lng = 0;
			string[] parts = (text ?? string.Empty).Split(',');
			return parts.Length == 2
			       && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
			       && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lng)
			       && Math.Abs(lat) <= 90 && Math.Abs(lng) <= 180;
		}

		#endregion

		/// <summary>place/autocomplete/json: the addresses whose description holds every word of the input.</summary>
		public static Reply Autocomplete(Call call)
		{
			string[] words = Normalize(call.Query("input")).Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var predictions = new JsonArray();
			if (words.Length == 0)
				return Reply.Bare(new JsonObject { ["predictions"] = predictions, ["status"] = "INVALID_REQUEST" });
			foreach (MapAddress a in Store.MapAddresses)
			{
				string description = Description(a);
				string haystack = Normalize(description);
				// Unlike Google, which searches its own place database and matches words as they
				// are typed, this stub only returns seed addresses. An address is kept when its
				// accent-stripped, lowercased description contains every input word anywhere in
				// it, so "par" matches "Paris". Only "input" is read: parameters such as location,
				// radius and language are ignored.
				if (!words.All(w => haystack.Contains(w)))
					continue;
				string[] labels = description.Split(new[] { ',' }, 2);
				// Real predictions also carry matched_substrings and terms. These predictions have
				// only the four fields shown.
				predictions.Add(new JsonObject
				{
					["description"] = description,
					["place_id"] = a.PlaceId,
					["structured_formatting"] = new JsonObject { ["main_text"] = labels[0].Trim(), ["secondary_text"] = labels.Length > 1 ? labels[1].Trim() : string.Empty },
					["types"] = Types(a.Types),
				});
			}
			return Reply.Bare(new JsonObject { ["predictions"] = predictions, ["status"] = predictions.Count > 0 ? "OK" : "ZERO_RESULTS" });
		}

		/// <summary>place/details/json: the address with that place id.</summary>
		public static Reply Details(Call call)
		{
			MapAddress a = Store.MapAddress(call.Query("placeid"));
			if (a == null)
				return Reply.Bare(new JsonObject { ["html_attributions"] = new JsonArray(), ["status"] = "NOT_FOUND" });
			var components = new JsonArray();
			void Component(string value, string type)
			{
				if (value != null)
					components.Add(new JsonObject { ["long_name"] = value, ["short_name"] = value, ["types"] = Types(new[] { type }) });
			}
			Component(a.StreetNumber, "street_number");
			Component(a.Route, "route");
			Component(a.Locality, "locality");
			Component(a.PostalCode, "postal_code");
			Component(a.Country, "country");
			return Reply.Bare(new JsonObject
			{
				["html_attributions"] = new JsonArray(),
				["result"] = new JsonObject
				{
					["place_id"] = a.PlaceId,
					["name"] = a.Name,
					["formatted_address"] = FormattedAddress(a),
					["address_components"] = components,
					["geometry"] = new JsonObject { ["location"] = Location(a.Latitude, a.Longitude) },
					["types"] = Types(a.Types),
				},
				["status"] = "OK",
			});
		}

		/// <summary>directions/json: one straight leg, haversine distance, duration at the average speed.</summary>
		public static Reply Directions(Call call)
		{
			// Google also accepts addresses and place ids as origin and destination. Here anything
			// other than "lat,lng" gives INVALID_REQUEST. Google returns routes along roads, while
			// this stub returns one straight step timed at Store.AverageSpeedKmh. Parameters such
			// as mode, waypoints and avoid are ignored.
			if (!ParseLatLng(call.Query("origin"), out double lat1, out double lng1) || !ParseLatLng(call.Query("destination"), out double lat2, out double lng2))
				return Reply.Bare(new JsonObject { ["routes"] = new JsonArray(), ["status"] = "INVALID_REQUEST" });
			int distance = (int)Math.Round(Trips.Haversine(lat1, lng1, lat2, lng2));
			int duration = (int)Math.Round(distance / (Store.AverageSpeedKmh / 3.6));
			string polyline = EncodePolyline(new[] { new[] { lat1, lng1 }, new[] { lat2, lng2 } });
			// Unlike Google, this stub ignores the language parameter and always formats the text
			// in French, so 12345 m gives "12,3 km".
			var distanceJson = new JsonObject { ["text"] = (distance / 1000.0).ToString("0.0", CultureInfo.GetCultureInfo("fr-FR")) + " km", ["value"] = distance };
			var durationJson = new JsonObject { ["text"] = Math.Max(1, (int)Math.Round(duration / 60.0)) + " min", ["value"] = duration };
			var leg = new JsonObject
			{
				["distance"] = distanceJson,
				["duration"] = durationJson,
				["start_location"] = Location(lat1, lng1),
				["end_location"] = Location(lat2, lng2),
				["steps"] = new JsonArray(new JsonObject
				{
					["distance"] = distanceJson.DeepClone(),
					["duration"] = durationJson.DeepClone(),
					["start_location"] = Location(lat1, lng1),
					["end_location"] = Location(lat2, lng2),
					["polyline"] = new JsonObject { ["points"] = polyline },
					["travel_mode"] = "DRIVING",
				}),
			};
			var route = new JsonObject
			{
				["bounds"] = new JsonObject
				{
					["northeast"] = Location(Math.Max(lat1, lat2), Math.Max(lng1, lng2)),
					["southwest"] = Location(Math.Min(lat1, lat2), Math.Min(lng1, lng2)),
				},
				["legs"] = new JsonArray(leg),
				["overview_polyline"] = new JsonObject { ["points"] = polyline },
				["summary"] = "Trajet direct",
				["warnings"] = new JsonArray(),
			};
			return Reply.Bare(new JsonObject { ["routes"] = new JsonArray(route), ["status"] = "OK" });
		}
	}
}
