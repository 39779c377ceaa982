/*
 * Runs the driver's ordinary jobs end to end: login and profile editing, taking an offer, moving a
 * trip through its steps, validating figures and payment, and the alerts that pushes raise. Each
 * test starts its own server process and phone session. It prepares orders in a given state
 * through Jobs helpers and direct server calls, then drives the phone with text commands.
 * Assertions read the screen text the phone returns, the server's console log, and the order
 * status or sync data the server reports. Jobs.Eventually polls wherever the server side may lag
 * behind the screen.
 */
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
		/// <summary>
		/// The password the server accepts for Driver1.
		/// </summary>
		const string Password1 = "chauffeur1";

		[Fact]
		public void U1_LogIn()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Assert.Contains("=== DriverMainActivity ===", Jobs.LogIn(phone, Jobs.Driver1, Password1));
				// Right after login the driver is available: Disponible is disabled, Indisponible
				// is enabled, and the server logs the change.
				Jobs.Shows(phone, "home_btn_available Button \"Disponible\" (disabled)\n");
				Jobs.Shows(phone, "home_btn_unavailable Button \"Indisponible\"\n");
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
				Jobs.Drawer(phone, 0);
				Jobs.Shows(phone, "user_my_account_first_name_etview EditText \"Karim\"");
				// Tapping the account header sets a new picture, shown as a 640x480 image, and its
				// upload reaches the pictures endpoint.
				Assert.Contains("ivUserAvatar ImageView picture 640x480", phone.Do("tap user_my_account_header_llay"));
				Assert.True(Jobs.Eventually(() => server.Console.Contains("Api POST /index.php/pictures [driver 1] -> 200")));
				phone.Do("tap user_my_account_title_etview");
				// Picks the second title in the list, stored as 1 and shown as Mme.
				phone.Do("dialog 1");
				phone.Do("type user_my_account_first_name_etview Karima");
				Jobs.Drawer(phone, 1);
				// The profile is read from the server right after switching to the orders list,
				// without polling, so the edits must already be on the server by then.
				var profile = Jobs.Sync(server, server.Login(Jobs.Driver1, Password1), "driver_profile");
				Assert.Equal("Karima", (string)profile["firstname"]);
				Assert.Equal(1, (int)profile["title"]);
				// Opening the account again shows the title loaded back as Mme.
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
				// Logout lands on the start screen, and the server then marks the driver
				// unavailable.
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
				// One order already validated by the driver and one reservation; the reservation
				// raises an alert at login that must be dismissed before the list is used.
				Jobs.ValidatedByDriver(server, driver, Jobs.Traveler(server));
				Jobs.AssignedOrder(server, driver, Jobs.Traveler(server), 4000);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "Nouvelle réservation");
				phone.Do("dialog negative");
				string orders = Jobs.Drawer(phone, 1);
				Assert.Contains("user_activities_caption_reservations_tview TextView \"Réservations à venir\"", orders);
				Assert.Contains("tripOrderViewTag TextView \"Validée par le chauffeur\"", orders);
				// Tapping the first start address opens the reservation, whose detail offers the
				// start button.
				Assert.Contains("=== DriverOrderDetailActivity ===", phone.Do("tap tripOrderViewAddressStart"));
				Assert.Contains("btnReservationStart Button", phone.Screen);
				phone.Do("back");
				// Row 1 of the list is the validated trip, whose figures show in French format
				// with a decimal comma and a euro sign.
				string passed = phone.Do("tap user_my_orders_main_lview 1");
				Assert.Contains("=== DriverOrderDetailActivity ===", passed);
				Assert.Contains("tvValidatedDistanceDay TextView \"4,5\"", passed);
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
				// The signup button hands a view intent for the signup page to the system instead
				// of opening a screen of its own.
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
				Jobs.Shows(phone, "home_btn_unavailable Button \"Indisponible\"\n");
				Assert.Contains("Voulez-vous passer indisponible ?", phone.Do("tap home_btn_unavailable"));
				Assert.Contains("home_btn_unavailable Button \"Indisponible\" (disabled)", phone.Do("dialog positive"));
				Assert.True(Jobs.Eventually(() => server.Console.Contains("Trips.SetAvailability driver 1 unavailable")));
				// A position is set before going available again, and the tap posts it to the
				// server.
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
				Jobs.Shows(phone, "home_btn_unavailable Button \"Indisponible\"\n");
				string traveler = Jobs.Traveler(server);
				int order = Jobs.Book(server, traveler);
				// The estimated price is read through the traveler's sync so that the offer can be
				// checked against it.
				double price = (double)Jobs.Sync(server, traveler, "order", order)["price"]["estimated_total"];
				Jobs.Push(phone);
				string offer = Jobs.Shows(phone, "=== DriverOrderPropositionActivity ===");
				// Waiting a further 3.1 seconds on the open offer yields the sound marker.
				Assert.Contains("[sound]", phone.Do("wait 3100"));
				// The price is written with two decimals in fr-FR, the way the offer screen shows
				// it.
				Assert.Contains("tvOrderPrice TextView \"" + price.ToString("0.00", new System.Globalization.CultureInfo("fr-FR")) + " €\"", offer);
				Assert.Contains("=== DriverMainActivity ===", phone.Do("tap btnAccept"));
				// After acceptance, the traveler's sync holds an order waiting for confirmation.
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
				// Next first offers a choice of navigation apps; dialog 0 takes the first, which
				// is handed the pickup coordinates.
				Assert.Contains("Naviguer avec…", phone.Do("tap home_orderstatus_next_btn"));
				Assert.Contains("google.navigation:q=48.8443,2.3743", phone.Do("dialog 0"));
				Assert.Contains("waitcounter_time_label_tv", phone.Do("tap home_orderstatus_next_btn"));
				// The current-step button offers to go back one step; confirming returns to
				// waiting for the traveler.
				Assert.Contains("Revenir en arrière ?", phone.Do("tap home_orderstatus_current_btn"));
				Assert.Contains("home_orderstatus_next_btn Button \"EN ATTENTE DU PASSAGER\"", phone.Do("dialog positive"));
				phone.Do("tap home_orderstatus_next_btn");
				// Positions are set at the pickup and then at the destination before the taps that
				// leave them, and the validation screen prefills the distance between them.
				phone.Do("location 48.8443 2.3743");
				Assert.Contains("Naviguer avec…", phone.Do("tap home_orderstatus_next_btn"));
				Assert.Contains("google.navigation:q=48.8809,2.3553", phone.Do("dialog 0"));
				phone.Do("location 48.8809 2.3553");
				string validation = phone.Do("tap home_orderstatus_next_btn");
				Assert.Contains("=== DriverValidationActivity ===", validation);
				// Either field is accepted, since which one receives the 4,3 km depends on whether
				// day or night rates apply when the test runs.
				Assert.Matches("driverValidationEtDistance(Day|Night) EditText \"4,3\"", validation);
			}
		}

		[Fact]
		public void D5_ReportTheTravelerMissing()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				// The extra arguments bring the order to the step where the traveler can be
				// reported missing.
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler, null, 2, 3);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_btn_traveler_missing Button \"Passager absent\"");
				Assert.Contains("Voulez-vous déclarer le passager absent ?", phone.Do("tap home_btn_traveler_missing"));
				string screen = phone.Do("dialog positive");
				// The running order leaves the main screen, and the server holds status 13.
				Assert.DoesNotContain("home_runningorder_container", screen);
				Assert.Equal("13", Jobs.Status(server, traveler, order));
			}
		}

		[Fact]
		public void D6_CallTheTraveler()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), Jobs.Traveler(server), null, 2);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "ivNavigationItem");
				// The navigation item opens the traveler panel, whose call button starts a call
				// intent; the server logs the masked call it prepared.
				Assert.Contains("tvTravelerName TextView \"Jeanne MARTIN\"", phone.Do("tap ivNavigationItem"));
				Assert.Contains("android.intent.action.CALL tel:+33100000000", phone.Do("tap btnCallTraveler"));
				Assert.Contains("Trips.PrepareCall masked call for order 1001 from driver 1 to traveler", server.Console);
			}
		}

		[Fact]
		public void D7_ValidateTheTripFiguresAndPrice()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler, null, 2, 3, 4);
				phone.Do("location 48.8443 2.3743");
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_orderstatus_next_btn");
				phone.Do("location 48.8809 2.3553");
				Assert.Contains("=== DriverValidationActivity ===", phone.Do("tap home_orderstatus_next_btn"));
				// A day distance of 12.0, no night distance, a toll of 4.50 and a surcharge of
				// 2.00 give the total of 29,29 shown before submitting.
				phone.Do("type driverValidationEtDistanceDay 12,0");
				phone.Do("type driverValidationEtDistanceNight 0");
				phone.Do("type driverValidationEtTollPrice 4,50");
				phone.Do("type driverValidationEtSurchargePrice 2,00");
				Assert.Contains("driverValidationEtTollPrice EditText \"4,50\"", phone.Screen);
				Assert.Contains("driverValidationTvPriceTotal TextView \"29,29\"", phone.Screen);
				Assert.Contains("=== DriverMainActivity ===", phone.Do("tap driverValidationBtnSubmit"));
				Assert.Equal("6", Jobs.Status(server, traveler, order));
				// The traveler's pending validation carries the same total the phone computed, so
				// phone and server agree on the price.
				Assert.Equal(29.29, (double)Jobs.Sync(server, traveler, "pending_validation")["trip"]["price"]["total"]);
			}
		}

		[Fact]
		public void D8_ValidateWithTheTravelersCode()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server, withCard: true);
				int order = Jobs.ValidatedByDriver(server, server.Login(Jobs.Driver1, Password1), traveler);
				// The validation code is read through the traveler's sync, since the driver's side
				// does not show it.
				string code = (string)Jobs.Sync(server, traveler, "order", order)["validation_code"];
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Drawer(phone, 1);
				Jobs.Shows(phone, "tripOrderViewTag");
				phone.Do("tap user_my_orders_main_lview 1");
				// Manual validation shows the driver's own code; the traveler's code goes into the
				// dialog that btnTravelerCode opens.
				Assert.Contains("tvDriverCode TextView", phone.Do("tap flValidationManual"));
				phone.Do("tap btnTravelerCode");
				phone.Do("type etValidationCode " + code);
				Assert.Contains("=== DriverValidationTravelerActivity ===", phone.Do("dialog positive"));
				string screen = phone.Do("tap btnValidation");
				Assert.Contains("=== DriverOrderDetailActivity ===", screen);
				Assert.Contains("tripOrderViewTag TextView \"Terminée\"", screen);
				// Validating on the traveler's screen completes the trip, with tag Terminée and
				// status 10.
				Assert.Equal("10", Jobs.Status(server, traveler, order));
			}
		}

		[Fact]
		public void D8_ContestWithTheTravelersCode()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.ValidatedByDriver(server, server.Login(Jobs.Driver1, Password1), traveler);
				string code = (string)Jobs.Sync(server, traveler, "order", order)["validation_code"];
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Drawer(phone, 1);
				Jobs.Shows(phone, "tripOrderViewTag");
				phone.Do("tap user_my_orders_main_lview 1");
				phone.Do("tap flValidationManual");
				phone.Do("tap btnTravelerCode");
				phone.Do("type etValidationCode " + code);
				phone.Do("dialog positive");
				phone.Do("type etContestationComment Trajet rallongé");
				// Contesting with a comment instead of validating leaves the order at status 9.
				Assert.Contains("=== DriverOrderDetailActivity ===", phone.Do("tap btnContestation"));
				Assert.Equal("9", Jobs.Status(server, traveler, order));
			}
		}

		[Fact]
		public void D9_RecordAnotherPayment()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.ValidatedByDriver(server, server.Login(Jobs.Driver1, Password1), traveler);
				// The traveler validates without a problem first, moving the order to status 12
				// before the phone opens it.
				server.Call("POST", "trips/validated/by-traveler/" + order, "{\"problem\":false}", traveler);
				Assert.Equal("12", Jobs.Status(server, traveler, order));
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Drawer(phone, 1);
				Jobs.Shows(phone, "tripOrderViewTag");
				phone.Do("tap user_my_orders_main_lview 1");
				// The alternative payment screen also offers a no-payment button; recording the
				// payment completes the trip.
				Assert.Contains("btnNoPayment Button", phone.Do("tap flAlternativePayment"));
				string screen = phone.Do("tap btnAlternativePayment");
				Assert.Contains("=== DriverOrderDetailActivity ===", screen);
				Assert.Contains("tripOrderViewTag TextView \"Terminée\"", screen);
				Assert.Equal("10", Jobs.Status(server, traveler, order));
			}
		}

		[Fact]
		public void D10_StartAnUpcomingReservation()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler, 4000);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "Nouvelle réservation");
				phone.Do("dialog negative");
				Jobs.Drawer(phone, 1);
				phone.Do("tap tripOrderViewAddressStart");
				// Starting the reservation turns it into a trip with the driver on the way, status
				// 2 on the server.
				string screen = phone.Do("tap btnReservationStart");
				Assert.Contains("tripOrderViewTag TextView \"Chauffeur en route\"", screen);
				Assert.Equal("2", Jobs.Status(server, traveler, order));
			}
		}

		[Fact]
		public void D11_NewReservationAlert()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				// The reservation is created after login, so it reaches the phone through the push
				// and its alert and not through the login sync.
				Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), Jobs.Traveler(server), 4000);
				Jobs.Push(phone);
				Jobs.Shows(phone, "--- dialog AlertDialog \"Nouvelle réservation\" ---");
				// Confirming the alert opens the reservation's detail with its start button.
				string detail = phone.Do("dialog positive");
				Assert.Contains("=== DriverOrderDetailActivity ===", detail);
				Assert.Contains("btnReservationStart Button", detail);
			}
		}

		[Fact]
		public void D11_UnassignedReservationAlert()
		{
			using (var server = new ServerProcess())
			using (var other = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), Jobs.Traveler(server), 4000);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "Nouvelle réservation");
				// The same phone started again against a server where the reservation is no
				// longer the driver's: it logs in with the saved account and syncs.
				using (var again = new PhoneSession(other.Url, phone.Home))
				{
					Jobs.Shows(again, "--- dialog AlertDialog \"Réservation retirée\" ---");
					// Confirming opens the orders list, which no longer shows a reservations
					// section.
					Assert.Contains("fragments: DriverMyOrdersFragment", again.Do("dialog positive"));
					Assert.DoesNotContain("user_activities_reservations_llay", again.Screen);
				}
			}
		}

		[Fact]
		public void D11_CancelledReservationAlert()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler, 4000);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "Nouvelle réservation");
				phone.Do("dialog negative");
				// The traveler cancels after the alert is dismissed; the next push raises the
				// cancellation alert, and confirming it opens the orders list.
				server.Call("POST", "trips/booked/cancel/" + order, null, traveler);
				Jobs.Push(phone);
				Jobs.Shows(phone, "--- dialog AlertDialog \"Réservation annulée\" ---");
				Assert.Contains("fragments: DriverMyOrdersFragment", phone.Do("dialog positive"));
			}
		}

		[Fact]
		public void D11_ImminentReservationAlert()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), Jobs.Traveler(server), 4000);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "Nouvelle réservation");
				phone.Do("dialog negative");
				// The imminent push carries the order id; confirming its alert opens the
				// reservation with its start button.
				Jobs.Push(phone, "imminent_reservation", "{\"order_id\":" + order + "}");
				Jobs.Shows(phone, "--- dialog AlertDialog \"Réservation imminente\" ---");
				Assert.Contains("btnReservationStart Button", phone.Do("dialog positive"));
			}
		}

		[Fact]
		public void D11_RunningOrderCancelledAlert()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.AssignedOrder(server, server.Login(Jobs.Driver1, Password1), traveler);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Shows(phone, "home_runningorder_container");
				server.Call("POST", "trips/booked/cancel/" + order, null, traveler);
				// Push returns the screen after handling, which shows the cancellation alert with
				// the running order already gone.
				string screen = Jobs.Push(phone);
				Assert.Contains("--- dialog AlertDialog \"Course annulée\" ---", screen);
				Assert.DoesNotContain("home_runningorder_container", screen);
			}
		}

		[Fact]
		public void D11_TripValidatedByTheTravelerAlert()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server, withCard: true);
				int order = Jobs.ValidatedByDriver(server, server.Login(Jobs.Driver1, Password1), traveler);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Drawer(phone, 1);
				Jobs.Shows(phone, "Validée par le chauffeur");
				// The traveler approves the driver's validation through the API, and the push then
				// raises the validated alert.
				server.Call("POST", "trips/validated/by-traveler/" + order, "{\"problem\":false}", traveler);
				Jobs.Push(phone);
				Jobs.Shows(phone, "--- dialog AlertDialog \"Course validée\" ---");
			}
		}

		[Fact]
		public void D11_TripContestedByTheTravelerAlert()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string traveler = Jobs.Traveler(server);
				int order = Jobs.ValidatedByDriver(server, server.Login(Jobs.Driver1, Password1), traveler);
				Jobs.LogIn(phone, Jobs.Driver1, Password1);
				Jobs.Drawer(phone, 1);
				Jobs.Shows(phone, "Validée par le chauffeur");
				// The traveler contests with a comment; confirming the alert opens the order
				// detail, which offers a new validation.
				server.Call("POST", "trips/validated/by-traveler/" + order, "{\"problem\":true,\"comment\":\"Trop cher\"}", traveler);
				Jobs.Push(phone);
				Jobs.Shows(phone, "--- dialog AlertDialog \"Course contestée\" ---");
				string detail = phone.Do("dialog positive");
				Assert.Contains("=== DriverOrderDetailActivity ===", detail);
				Assert.Contains("flRevalidation CardView", detail);
			}
		}
	}
}
