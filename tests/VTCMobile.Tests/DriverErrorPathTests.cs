/*
 * Plays the driver's failure cases end to end. Each test starts its own server process and a phone
 * session bound to its URL, both disposed at the end, and drives the phone with text commands. The
 * other side of each case, such as a traveler booking or cancelling, is played by calling the
 * server directly. The test then checks the screen text the phone returns and the order status the
 * server reports.
 */
using System;
using Xunit;

namespace VTCMobile.Tests
{
	/// <summary>
	/// What the driver's jobs do when something goes against them: a refused login, no network, an
	/// offer declined, withdrawn or timed out, a trip changed on the server, a wrong code or
	/// figure.
	/// </summary>
	public class DriverErrorPathTests
	{
		/// <summary>
		/// The password Driver1 logs in with; LoginRefused passes another one to get a refusal.
		/// </summary>
		const string Password1 = "chauffeur1";

		[Fact]
		public void LoginRefused()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, "chauffeur2");
				Jobs.Shows(phone, "Mot de passe incorrect.");
				// Dismisses the password message before an unknown address is typed into the same
				// login form.
				phone.Do("dialog positive");
				phone.Do("type login_et_email personne@transports-etoile.example");
				Assert.Contains("Adresse e-mail inconnue.", phone.Do("tap login_button_login"));
			}
		}

		[Fact]
		public void AvailabilityOffline()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				// The newline right after the label only matches while no "(disabled)" follows it,
				// so this checks that the driver is available.
				Jobs.Shows(phone, "home_btn_unavailable Button \"Indisponible\"\n");
				phone.Do("network off");
				phone.Do("tap home_btn_unavailable");
				string screen = phone.Do("dialog positive");
				Assert.Contains("Pas de réseau : votre disponibilité n’a pas été changée.", screen);
				// The button is still enabled after the failure, so the phone did not switch to
				// unavailable on its own.
				Assert.Contains("home_btn_unavailable Button \"Indisponible\"\n", screen);
			}
		}

		[Fact]
		public void OfferDeclinedWithdrawnOrTimedOut()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_btn_unavailable Button \"Indisponible\"\n");
				Jobs.Book(server, Jobs.Traveler(server));
				Jobs.Push(phone);
				Jobs.Shows(phone, "btnDecline");
				// Back on an open offer leaves the offer on screen; only an answer closes it.
				Assert.Contains("=== DriverOrderPropositionActivity ===", phone.Do("back"));
				Assert.Contains("=== DriverMainActivity ===", phone.Do("tap btnDecline"));
				// Eventually is used because the refusal may reach the server log after the tap
				// has returned.
				Assert.True(Jobs.Eventually(() => server.Console.Contains("refuses proposition")));

				string second = Jobs.Traveler(server);
				int order = Jobs.Book(server, second);
				Jobs.Push(phone);
				Jobs.Shows(phone, "btnAccept");
				// The traveler withdraws through the API while the offer is still open, and the
				// push then tells the phone.
				server.Call("POST", "trips/booked/cancel/" + order, null, second);
				Jobs.Push(phone, "trip_proposition_cancelled");
				Jobs.Shows(phone, "Le passager a annulé sa demande.");
				Assert.Contains("=== DriverMainActivity ===", phone.Do("dialog positive"));

				Jobs.Book(server, Jobs.Traveler(server));
				Jobs.Push(phone);
				Jobs.Shows(phone, "btnAccept");
				phone.Do("network off");
				Assert.Contains("Pas de réseau : votre réponse n’a pas été envoyée.", phone.Do("tap btnAccept"));
				phone.Do("dialog positive");
				phone.Do("network on");
				// The answer was never sent offline, so the offer is still open when the timeout
				// push arrives after the network is back.
				Jobs.Push(phone, "trip_proposition_timeout", "{\"proposition_id\":5003}");
				Jobs.Shows(phone, "La proposition a expiré.");
				Assert.Contains("=== DriverMainActivity ===", phone.Do("dialog positive"));
			}
		}

		[Fact]
		public void TripStepRefusedOnceTheTravelerCancelled()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_orderstatus_next_btn");
				server.Call("POST", "trips/booked/cancel/" + order, null, traveler);
				// The phone still offers the order's next step, but the server refuses the change
				// because the traveler cancelled.
				Assert.Contains("Le statut de la course n’a pas pu être changé.", phone.Do("tap home_orderstatus_next_btn"));
			}
		}

		[Fact]
		public void TripStepOfflineIsKeptOnThePhoneOnly()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_orderstatus_next_btn Button \"EN ROUTE\"");
				phone.Do("network off");
				phone.Do("tap home_orderstatus_next_btn");
				// Picks the first choice of the navigation dialog that this step opens.
				phone.Do("dialog 0");
				Assert.Contains("home_orderstatus_next_btn Button \"EN ATTENTE DU PASSAGER\"", phone.Do("wait 1000"));
				// The button moved on locally while the server still holds status 1.
				Assert.Equal("1", Jobs.Status(server, traveler, order));
			}
		}

				[Fact]
		public void ValidationBelowTheMeasuredDistance()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler, null, 2, 3, 4);
				// The start position is set before login and the end position before the tap, so
				// the phone has a measured route to check the typed distances against.
				phone.Do("location 48.8443 2.3743");
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_orderstatus_next_btn");
				phone.Do("location 48.8809 2.3553");
				phone.Do("tap home_orderstatus_next_btn");
				phone.Do("type driverValidationEtDistanceDay 2,0");
				phone.Do("type driverValidationEtDistanceNight 0");
				Assert.Contains("La distance totale doit être d’au moins 3,9 km.", phone.Do("tap driverValidationBtnSubmit"));
				// Status stays 5: the refused figures never reach the server.
				Assert.Equal("5", Jobs.Status(server, traveler, order));
			}
		}

		[Fact]
		public void ValidationOfflineIsPostedOnTheNextSync()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler, null, 2, 3, 4);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_orderstatus_next_btn");
				phone.Do("tap home_orderstatus_next_btn");
				phone.Do("network off");
				// Offline, the submit still returns to the main screen, and the server holds 5
				// until the network is back.
				Assert.Contains("=== DriverMainActivity ===", phone.Do("tap driverValidationBtnSubmit"));
				Assert.Equal("5", Jobs.Status(server, traveler, order));
				phone.Do("network on");
				Assert.True(Jobs.Eventually(() => Jobs.Status(server, traveler, order) == "6"));
			}
		}

		[Fact]
		public void WrongTravelerCode()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.ValidatedByDriver(server, server.Login(Jobs.Driver1, Password1), Jobs.Traveler(server));
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				// Drawer item 1 opens the orders list, which is checked for an order tag before a
				// row is tapped.
				Jobs.Drawer(phone, 1);
				Jobs.Shows(phone, "tripOrderViewTag");
				phone.Do("tap user_my_orders_main_lview 1");
				phone.Do("tap flValidationManual");
				phone.Do("tap btnTravelerCode");
				phone.Do("type etValidationCode 00000");
				string screen = phone.Do("dialog positive");
				Assert.Contains("=== DriverValidationManualActivity ===", screen);
				// A wrong code keeps the phone on the manual validation screen with an error.
				Assert.Contains("Code incorrect.", screen);
			}
		}

		[Fact]
		public void PaymentRefusedOnceTheTravelerContested()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.ValidatedByDriver(server, server.Login(Jobs.Driver1, Password1), traveler);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Drawer(phone, 1);
				Jobs.Shows(phone, "tripOrderViewTag");
				phone.Do("tap user_my_orders_main_lview 1");
				phone.Do("tap flAlternativePayment");
				// The traveler contests after the payment screen is open, so the payment the phone
				// records meets status 9 on the server and is refused.
				server.Call("POST", "trips/validated/by-traveler/" + order, "{\"problem\":true,\"comment\":\"Trop cher\"}", traveler);
				Assert.Contains("Une erreur est survenue. Réessayez.", phone.Do("tap btnAlternativePayment"));
				Assert.Equal("9", Jobs.Status(server, traveler, order));
			}
		}

		[Fact]
		public void ReservationNotStartedWhileATripRuns()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string driver = server.Login(Jobs.Driver1, Password1);
				// The first order, made with 4000, is a reservation and raises the alert dismissed
				// below; the second is immediate, so a trip is running when the reservation is
				// opened.
				Jobs.AssignedOrder(server, driver, Jobs.Traveler(server), 4000);
				Jobs.AssignedOrder(server, driver, Jobs.Traveler(server));
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "Nouvelle réservation");
				phone.Do("dialog negative");
				Jobs.Drawer(phone, 1);
				string detail = phone.Do("tap tripOrderViewAddressStart 1");
				Assert.Contains("tvReservationStartHint TextView", detail);
				// With a trip running, the reservation shows a hint instead of its start button.
				Assert.DoesNotContain("btnReservationStart", detail);
			}
		}

		[Fact]
		public void PushFromAnotherSenderIsIgnored()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_btn_unavailable Button \"Indisponible\"\n");
				Jobs.Book(server, Jobs.Traveler(server));
				// A push from another sender is dropped and no offer appears; the default push
				// that follows shows the same booking.
				Assert.DoesNotContain("btnAccept", phone.Do("push {\"from\":\"someone-else\",\"type\":\"sync\",\"data\":\"{}\",\"meta\":\"{}\"}"));
				Jobs.Push(phone);
				Jobs.Shows(phone, "btnAccept");
			}
		}
	}
}
