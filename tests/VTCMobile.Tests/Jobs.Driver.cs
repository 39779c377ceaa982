using System;
using System.Net;
using System.Text.Json.Nodes;
using Xunit;

namespace VTCMobile.Tests
{
	/// <summary>
	/// The driver's shared steps: the traveler's side of a trip played through the server's API,
	/// the server's notifications typed on the driver's phone, and the offer answered on it.
	/// </summary>
	public static partial class Jobs
	{
		/// <summary>
		/// A GCM message as the booking server sends it; any type makes the phone sync.
		/// </summary>
		public static string Push(PhoneSession phone, string type = "sync", string data = "{}")
		{
			return phone.Do("push " + new JsonObject { ["from"] = "YOUR_GCM_SENDER_ID", ["type"] = type, ["data"] = data, ["meta"] = "{}" }.ToJsonString());
		}

		/// <summary>
		/// Whether the condition holds within five seconds (for what the app sends in the
		/// background, and the server's console).
		/// </summary>
		public static bool Eventually(Func<bool> condition)
		{
			for (int i = 0; i < 50 && !condition(); i++)
				System.Threading.Thread.Sleep(100);
			return condition();
		}

		/// <summary>
		/// Asserts that the screen shows the text, looking again for a while: what a sync brings
		/// may come after the phone went quiet. Returns the screen.
		/// </summary>
		public static string Shows(PhoneSession phone, string text)
		{
			for (int i = 0; i < 50 && !phone.Screen.Contains(text); i++)
			{
				System.Threading.Thread.Sleep(200);
				phone.Do("screen");
			}
			Assert.Contains(text, phone.Screen);
			return phone.Screen;
		}

		/// <summary>
		/// The token of a new traveler, with a card on file when asked.
		/// </summary>
		public static string Traveler(ServerProcess server, bool withCard = false)
		{
			string token = server.Login(NewTraveler(server), "secret12");
			if (withCard)
				Assert.Equal(HttpStatusCode.OK, server.Call("POST", "travelers/accounts/payments", "{\"card_number\":\"4111111111111111\",\"card_expiration\":\"1230\",\"card_cvx\":\"123\"}", token).Status);
			return token;
		}

		/// <summary>
		/// The traveler books Gare de Lyon to Gare du Nord (4.5 km), now or reservedIn seconds from
		/// now; returns the order id.
		/// </summary>
		public static int Book(ServerProcess server, string traveler, int? reservedIn = null)
		{
			var body = new JsonObject
			{
				["vehicle"] = 1, ["distance"] = 4500, ["duration"] = 900,
				["latitude_start"] = 48.8443, ["longitude_start"] = 2.3743, ["address_start_label"] = "Gare de Lyon",
				["latitude_end"] = 48.8809, ["longitude_end"] = 2.3553, ["address_end_label"] = "Gare du Nord",
				["date_start"] = reservedIn == null ? null : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + reservedIn.Value
			};
			var reply = server.Call("POST", "trips/booked", body.ToJsonString(), traveler);
			Assert.Equal(HttpStatusCode.OK, reply.Status);
			return (int)reply.Response["id"];
		}

		/// <summary>
		/// A section of the update sync as the given user sees it.
		/// </summary>
		public static JsonNode Sync(ServerProcess server, string token, string key, int? order = null)
		{
			var reply = server.Call("POST", "update", order == null ? "{\"profile\":null}" : "{\"order\":" + order + "}", token);
			return order == null ? reply.Response["actual"][key] : reply.Response["submitted"][key];
		}

		public static string Status(ServerProcess server, string token, int order)
		{
			return (string)Sync(server, token, "order", order)["status"];
		}

		/// <summary>
		/// The traveler confirms the driver who accepted the offer.
		/// </summary>
		public static void Confirm(ServerProcess server, string traveler)
		{
			int proposition = (int)Sync(server, traveler, "pending_confirmation")["proposition_id"];
			Assert.Equal(HttpStatusCode.OK, server.Call("POST", "trips/pending/" + proposition, "{\"accept\":true}", traveler).Status);
		}

		/// <summary>
		/// Through the API alone: the driver goes available and accepts the traveler's booking,
		/// the traveler confirms, and the driver moves the trip through the given statuses.
		/// </summary>
		public static int AssignedOrder(ServerProcess server, string driver, string traveler, int? reservedIn = null, params int[] statuses)
		{
			server.Call("POST", "drivers/availability", "{\"available\":true}", driver);
			int order = Book(server, traveler, reservedIn);
			int proposition = (int)Sync(server, driver, "pending_response")["proposition_id"];
			Assert.Equal(HttpStatusCode.OK, server.Call("POST", "trips/pending/" + proposition, "{\"accept\":true}", driver).Status);
			Confirm(server, traveler);
			foreach (int status in statuses)
				DriverSetsStatus(server, driver, order, status);
			return order;
		}

		/// <summary>
		/// AssignedOrder run to its end, then validated by the driver with the booked figures.
		/// </summary>
		public static int ValidatedByDriver(ServerProcess server, string driver, string traveler)
		{
			int order = AssignedOrder(server, driver, traveler, null, 2, 3, 4, 5);
			Assert.Equal(HttpStatusCode.OK, server.Call("POST", "trips/validated/by-driver/" + order, "{\"distance_day\":4500,\"distance_price_day\":8.55,\"total_price\":15}", driver).Status);
			return order;
		}

		/// <summary>
		/// On the logged-in driver's phone: the traveler books, the offer shows and is accepted,
		/// the traveler confirms and the phone, told so, shows the running order.
		/// </summary>
		public static string AcceptOnPhone(ServerProcess server, PhoneSession phone, string traveler)
		{
			Shows(phone, "home_btn_unavailable Button \"Indisponible\"\n");
			Book(server, traveler);
			Push(phone);
			Shows(phone, "btnAccept");
			phone.Do("tap btnAccept");
			Confirm(server, traveler);
			Push(phone, "trip_proposition_confirmed");
			Shows(phone, "Course confirmée");
			return phone.Do("dialog positive");
		}

		/// <summary>
		/// From the driver's home: the drawer's n-th entry (0 account, 1 orders, 2 logout).
		/// </summary>
		public static string Drawer(PhoneSession phone, int item)
		{
			phone.Do("menu home");
			return phone.Do("tap home_navigation_list " + item);
		}
	}
}
