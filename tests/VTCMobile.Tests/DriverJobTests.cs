using System;
using Xunit;

namespace VTCMobile.Tests
{
	/// <summary>
	/// The driver's jobs, run on the phone's screens against the replacement server, the traveler's
	/// side played through the server's API.
	/// </summary>
	public class DriverJobTests
	{
		const string Password1 = "chauffeur1";

		[Fact]
		public void U1_LogIn()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string screen = Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Assert.Contains("=== DriverMainActivity ===", screen);
				Assert.Contains("home_btn_unavailable Button \"Indisponible\"", screen);
				Assert.True(Jobs.Eventually(() => server.Console.Contains("Trips.SetAvailability driver 1 available")));
			}
		}

		[Fact]
		public void U3_EditTheProfile()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Assert.Contains("user_my_account_first_name_etview EditText \"Karim\"", Jobs.Drawer(phone, 0));
				phone.Do("tap user_my_account_title_etview");
				phone.Do("dialog 1");
				phone.Do("type user_my_account_first_name_etview Karima");
				Jobs.Drawer(phone, 1);
				var profile = Jobs.Sync(server, server.Login(Jobs.Driver1, Password1), "driver_profile");
				Assert.Equal("Karima", (string)profile["firstname"]);
				Assert.Equal(1, (int)profile["title"]);
				Assert.Contains("user_my_account_title_etview EditText \"Mme\"", Jobs.Drawer(phone, 0));
			}
		}

		[Fact]
		public void U6_LogOut()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Drawer(phone, 0);
				string screen = phone.Do("tap user_my_account_logout_btn");
				Assert.Contains("=== HomeActivity ===", screen);
				Assert.Contains("btnLogin Button", screen);
				Assert.True(Jobs.Eventually(() => server.Console.Contains("Trips.SetAvailability driver 1 unavailable")));
			}
		}

		[Fact]
		public void U7_BrowseOrdersAndReservations()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string driver = server.Login(Jobs.Driver1, Password1);
				Jobs.ValidatedByDriver(server, driver, Jobs.Traveler(server));
				Jobs.AssignedOrder(server, driver, Jobs.Traveler(server), 4000);
				Assert.Contains("Nouvelle réservation", Jobs.LogIn(phone, Jobs.Driver1, Password1));
				phone.Do("dialog negative");
				string orders = Jobs.Drawer(phone, 1);
				Assert.Contains("user_activities_caption_reservations_tview TextView \"Réservations à venir\"", orders);
				Assert.Contains("tripOrderViewTag TextView \"Validée par le chauffeur\"", orders);
				Assert.Contains("=== DriverOrderDetailActivity ===", phone.Do("tap tripOrderViewAddressStart"));
				Assert.Contains("btnReservationStart Button", phone.Screen);
				phone.Do("back");
				string passed = phone.Do("tap user_my_orders_main_lview 1");
				Assert.Contains("=== DriverOrderDetailActivity ===", passed);
				Assert.Contains("tvValidatedPriceTotal TextView \"15,00 €\"", passed);
			}
		}

		[Fact]
		public void D1_DriverSignupLink()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Assert.Contains("login_button_signup_driver Button \"Devenir chauffeur\"", phone.Do("tap btnLogin"));
				string screen = phone.Do("tap login_button_signup_driver");
				Assert.Contains("android.intent.action.VIEW https://www.example.com/chauffeurs/inscription", screen);
			}
		}

		[Fact]
		public void D2_GoUnavailableThenAvailable()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Assert.Contains("Voulez-vous passer indisponible ?", phone.Do("tap home_btn_unavailable"));
				Assert.Contains("home_btn_unavailable Button \"Indisponible\" (disabled)", phone.Do("dialog positive"));
				Assert.True(Jobs.Eventually(() => server.Console.Contains("Trips.SetAvailability driver 1 unavailable")));
				phone.Do("location 48.8443 2.3743");
				Assert.Contains("home_btn_available Button \"Disponible\" (disabled)", phone.Do("tap home_btn_available"));
				Assert.True(Jobs.Eventually(() => server.Console.Contains("Api POST /index.php/drivers/positions [driver 1] -> 200")));
			}
		}

		[Fact]
		public void D3_AcceptATripOffer()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				string traveler = Jobs.Traveler(server);
				Jobs.Book(server, traveler);
				string offer = Jobs.Push(phone);
				Assert.Contains("[sound]", offer);
				Assert.Contains("=== DriverOrderPropositionActivity ===", offer);
				Assert.Contains("tvOrderPrice TextView \"15,00 €\"", offer);
				Assert.Contains("=== DriverMainActivity ===", phone.Do("tap btnAccept"));
				Assert.NotNull(Jobs.Sync(server, traveler, "pending_confirmation"));
			}
		}

		[Fact]
		public void D4_MoveTheTripThroughItsSteps()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Assert.Contains("home_orderstatus_next_btn Button \"EN ROUTE\"", Jobs.AcceptOnPhone(server, phone, Jobs.Traveler(server)));
				Assert.Contains("Naviguer avec…", phone.Do("tap home_orderstatus_next_btn"));
				Assert.Contains("google.navigation:q=48.8443,2.3743", phone.Do("dialog 0"));
				Assert.Contains("waitcounter_time_label_tv", phone.Do("tap home_orderstatus_next_btn"));
				Assert.Contains("Revenir en arrière ?", phone.Do("tap home_orderstatus_current_btn"));
				Assert.Contains("home_orderstatus_next_btn Button \"EN ATTENTE DU PASSAGER\"", phone.Do("dialog positive"));
				phone.Do("tap home_orderstatus_next_btn");
				phone.Do("location 48.8443 2.3743");
				Assert.Contains("Naviguer avec…", phone.Do("tap home_orderstatus_next_btn"));
				Assert.Contains("google.navigation:q=48.8809,2.3553", phone.Do("dialog 0"));
				phone.Do("location 48.8809 2.3553");
				string validation = phone.Do("tap home_orderstatus_next_btn");
				Assert.Contains("=== DriverValidationActivity ===", validation);
				Assert.Matches("driverValidationEtDistance(Day|Night) EditText \"4,3\"", validation);
			}
		}
	}
}
