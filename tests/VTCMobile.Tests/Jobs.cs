using System;
using System.Text.Json.Nodes;
using Xunit;

namespace VTCMobile.Tests
{
	/// <summary>
	/// Steps that several job tests go through: accounts made through the server's API, and the
	/// phone screens of login and booking as a person types them.
	/// </summary>
	public static partial class Jobs
	{
		/// <summary>
		/// Assert.Contains for a screen, printing the whole screen when it fails.
		/// </summary>
		public static void Shows(string expected, string screen)
		{
			if (!screen.Contains(expected))
				throw new Xunit.Sdk.XunitException("The screen does not show: " + expected + "\n" + screen);
		}

		public static void ShowsNot(string unexpected, string screen)
		{
			if (screen.Contains(unexpected))
				throw new Xunit.Sdk.XunitException("The screen shows: " + unexpected + "\n" + screen);
		}

		public const string Driver1 = "chauffeur1@transports-etoile.example";

		public static string NewTraveler(ServerProcess server, string password = "secret12")
		{
			string email = "t" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@exemple.fr";
			var reply = server.Call("POST", "travelers/accounts", new JsonObject
			{
				["email"] = email, ["pwd"] = password, ["title"] = 1, ["firstname"] = "Jeanne", ["lastname"] = "Martin",
				["phonenumber"] = "+33612345678", ["phonenumber_country"] = "FR", ["birthdate"] = 642643200,
				["nationality"] = "FR", ["country"] = "FR", ["transportation_company"] = "978753"
			}.ToJsonString());
			Assert.Equal(System.Net.HttpStatusCode.OK, reply.Status);
			return email;
		}

		/// <summary>
		/// Logs in on the phone's login screen, remembering the account, and closes the
		/// company's welcome message if one shows.
		/// </summary>
		public static string LogIn(PhoneSession phone, string email, string password)
		{
			phone.Do("tap btnLogin");
			phone.Do("type login_et_email " + email);
			phone.Do("type login_et_password " + password);
			phone.Do("tap login_cb_rememberme");
			string screen = phone.Do("tap login_button_login");
			if (screen.Contains("--- dialog AlertDialog \"Bienvenue\""))
				screen = phone.Do("dialog positive");
			return screen;
		}

		/// <summary>
		/// From the traveler's home: start at the n-th company place, end at the m-th, then the
		/// summary with its estimate.
		/// </summary>
		public static string EstimateTrip(PhoneSession phone, int start = 0, int end = 4)
		{
			phone.Do("tap aivTravelerHomeStart");
			phone.Do("tap tvName " + start);
			phone.Do("tap btnTravelerHomeInputHint");
			phone.Do("tap aivTravelerHomeEnd");
			phone.Do("tap tvName " + end);
			phone.Do("tap btnTravelerHomeInputHint");
			return phone.Do("tap btnTravelerHomeNext");
		}

		/// <summary>
		/// The first driver, through the API: logged in, available, near the stations.
		/// </summary>
		public static string DriverOnline(ServerProcess server)
		{
			string token = server.Login(Driver1, "chauffeur1");
			server.Call("POST", "drivers/availability", "{\"available\":true}", token);
			server.Call("POST", "drivers/positions", "{\"latitude\":48.845,\"longitude\":2.373}", token);
			return token;
		}

		/// <summary>
		/// The driver takes the offer the dispatch made them; returns the order's id.
		/// </summary>
		public static int DriverAcceptsOffer(ServerProcess server, string driverToken)
		{
			for (int i = 0; i < 40; i++)
			{
				var actual = server.Call("POST", "update", "{\"pending_response\":null}", driverToken).Response["actual"];
				var offer = actual["pending_response"];
				if (offer != null)
				{
					Assert.Equal(System.Net.HttpStatusCode.OK, server.Call("POST", "trips/pending/" + (int)offer["proposition_id"], "{\"accept\":true}", driverToken).Status);
					return (int)offer["trip"]["id"];
				}
				System.Threading.Thread.Sleep(250);
			}
			throw new InvalidOperationException("no offer came");
		}

		public static void DriverSetsStatus(ServerProcess server, string driverToken, int orderId, int status)
		{
			Assert.Equal(System.Net.HttpStatusCode.OK, server.Call("POST", "trips/status/" + orderId, "{\"status\":" + status + "}", driverToken).Status);
		}

		/// <summary>
		/// An immediate trip ordered on the phone, taken by the driver and confirmed on the phone;
		/// returns the driver's token and the order's id.
		/// </summary>
		public static (string Driver, int Order) TripWithDriver(ServerProcess server, PhoneSession phone)
		{
			EstimateTrip(phone);
			OrderWithoutCard(phone);
			string driver = DriverOnline(server);
			int order = DriverAcceptsOffer(server, driver);
			Shows("=== TravelerOrderConfirmationActivity ===", Push(phone, "trip_proposition"));
			phone.Do("tap TravelerOrderConfirmationView_ConfirmButton");
			Shows("tvRunningDriverName TextView \"Karim\"", phone.Do("dialog negative"));
			return (driver, order);
		}

		/// <summary>
		/// The driver brings the trip to its end and validates its price; the traveler's phone,
		/// told so, shows the validation screen, which is returned.
		/// </summary>
		public static string DriverFinishesTrip(ServerProcess server, PhoneSession phone, (string Driver, int Order) trip)
		{
			for (int status = 2; status <= 5; status++)
				DriverSetsStatus(server, trip.Driver, trip.Order, status);
			var validation = new JsonObject { ["distance_day"] = 13149, ["duration_day"] = 1578.0, ["total_price"] = 24.98, ["distance_price_day"] = 24.98 };
			Assert.Equal(System.Net.HttpStatusCode.OK, server.Call("POST", "trips/validated/by-driver/" + trip.Order, validation.ToJsonString(), trip.Driver).Status);
			return Push(phone, "trip_validated_by_driver");
		}

		/// <summary>
		/// Orders the estimated trip without a card, as the summary's buttons ask.
		/// </summary>
		public static string OrderWithoutCard(PhoneSession phone)
		{
			Shows("Commander sans carte", phone.Do("tap btnTravelerHomeSubmit"));
			Shows("Confirmer la commande", phone.Do("dialog positive"));
			return phone.Do("dialog positive");
		}
	}
}
