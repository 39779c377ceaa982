/*
 * Each test starts its own server and phone session, drives the traveler app's screens through
 * text commands passed to PhoneSession.Do, and disposes both at the end. Do returns the resulting
 * screen as text, and Jobs.Shows and Jobs.ShowsNot search that text for expected widgets, values
 * or messages. The driver's side of a trip is advanced with Jobs helpers that act on the server,
 * and Jobs.Push then delivers the matching notification to the phone. Results the screens should
 * have stored are checked by calling the server directly with fresh credentials from server.Login.
 */
using System;
using System.Net;
using Xunit;

namespace VTCMobile.Tests
{
	/// <summary>
	/// The traveler's jobs, run on the phone's screens against the replacement server; the
	/// driver's side is played through the server's API.
	/// </summary>
	public class TravelerJobTests
	{
		/// <summary>
		/// Returns a started server and a phone already logged in as a new traveler. The caller
		/// owns both and wraps them in using blocks. The password must stay "secret12" because the
		/// tests reuse it in server.Login.
		/// </summary>
		static (ServerProcess, PhoneSession) LoggedIn(out string email)
		{
			var server = new ServerProcess();
			var phone = new PhoneSession(server.Url);
			email = Jobs.NewTraveler(server);
			Jobs.LogIn(phone, email, "secret12");
			return (server, phone);
		}

		/// <summary>
		/// Takes the first quoted value after the estimated-price TextView, euro sign included, for
		/// example "24,98 €". If the screen has no such widget, Groups[1].Value is an empty string
		/// rather than an exception.
		/// </summary>
		static string Price(string screen)
		{
			return System.Text.RegularExpressions.Regex.Match(screen, "tvTravelerHomeEstimatedPrice TextView \"([^\"]*)\"").Groups[1].Value;
		}

		[Fact]
		public void U1_LogIn()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string screen = Jobs.LogIn(phone, Jobs.NewTraveler(server), "secret12");
				// After login the app opens on the traveler's main activity with the home fragment
				// loaded.
				Jobs.Shows("=== TravelerMainActivity ===", screen);
				Jobs.Shows("TravelerHomeFragment", screen);
			}
		}

		[Fact]
		public void U2_AutoLoginAtStart()
		{
			using (var server = new ServerProcess())
			{
				string email = Jobs.NewTraveler(server);
				string home;
				using (var phone = new PhoneSession(server.Url))
				{
					Jobs.LogIn(phone, email, "secret12");
					// The first session's Home is reused so that a second session starts from the
					// same phone state; the test passes only if that session opens directly on the
					// main activity, without logging in again.
					home = phone.Home;
					using (var again = new PhoneSession(server.Url, home))
						Jobs.Shows("=== TravelerMainActivity ===", again.Screen);
				}
			}
		}

		[Fact]
		public void U3_EditTheProfileAndPhoto()
		{
			var (server, phone) = LoggedIn(out string email);
			using (server)
			using (phone)
			{
				// The menu opens the navigation list, and item 0 leads to the account screen used
				// here and in the profile, phone, password, logout and card tests.
				phone.Do("menu home");
				phone.Do("tap home_navigation_list 0");
				phone.Do("type user_my_account_first_name_etview Jeanne-Marie");
				// Tapping the header sets an avatar picture, which the server must then hold, as
				// checked at the end of the test.
				string screen = phone.Do("tap user_my_account_header_llay");
				Jobs.Shows("ivUserAvatar ImageView picture", screen);
				// Posting a null profile to "update" is used only to read back the stored traveler
				// profile under the response's "actual" section.
				var profile = server.Call("POST", "update", "{\"profile\":null}", server.Login(email, "secret12")).Response["actual"]["traveler_profile"];
				Assert.Equal("Jeanne-Marie", (string)profile["firstname"]);
				Assert.Equal(HttpStatusCode.OK, server.Call("GET", "pictures", null, server.Login(email, "secret12")).Status);
			}
		}

		[Fact]
		public void U4_ChangeThePhoneNumber()
		{
			var (server, phone) = LoggedIn(out string email);
			using (server)
			using (phone)
			{
				phone.Do("menu home");
				phone.Do("tap home_navigation_list 0");
				phone.Do("tap user_my_account_phone_etview");
				phone.Do("type PhoneNumber 0698765432");
				// The ten digits typed are shown grouped in pairs once the dialog is confirmed.
				Jobs.Shows("user_my_account_phone_etview EditText \"06 98 76 54 32\"", phone.Do("dialog positive"));
				// The tab is left before the server is queried. The stored number is expected in
				// international form, with the leading 0 replaced by +33.
				phone.Do("menu home");
				phone.Do("tap home_navigation_list 1");
				var profile = server.Call("POST", "update", "{\"profile\":null}", server.Login(email, "secret12")).Response["actual"]["traveler_profile"];
				Assert.Equal("+33698765432", (string)profile["phonenumber"]);
			}
		}

		[Fact]
		public void U5_ChangeThePassword()
		{
			var (server, phone) = LoggedIn(out string email);
			using (server)
			using (phone)
			{
				// A running trip is needed so that DriverFinishesTrip can bring its finished-trip
				// screen over the password dialog below.
				var trip = Jobs.TripWithDriver(server, phone);
				phone.Do("menu home");
				phone.Do("tap home_navigation_list 0");
				phone.Do("tap user_my_account_password_change_btn");
				// The finished trip's screen comes over the open dialog and leaves once approved.
				Jobs.DriverFinishesTrip(server, phone, trip);
				// Approving the finished trip removes that screen, which uncovers the password
				// dialog again.
				phone.Do("tap btnSubmit");
				phone.Do("type CurrentPassword secret12");
				phone.Do("type NewPassword secret34");
				// The repeat deliberately differs from the new password, so the dialog must refuse
				// it.
				phone.Do("type NewPasswordRepeat secret35");
				Jobs.Shows("Les nouveaux mots de passe ne correspondent pas.", phone.Do("dialog positive"));
				// The second positive press only dismisses the error and returns to the password
				// dialog with the fields still filled, so just the repeat is typed again.
				Jobs.ShowsNot("ne correspondent pas", phone.Do("dialog positive"));
				phone.Do("type NewPasswordRepeat secret34");
				Jobs.Shows("Votre mot de passe a été changé.", phone.Do("dialog positive"));
				// The server accepts the new password, so the change reached it and did not stay
				// on the phone.
				Assert.NotNull(server.Login(email, "secret34"));
				// The phone logs in again at start with the new password.
				using (var again = new PhoneSession(server.Url, phone.Home))
					Jobs.Shows("=== TravelerMainActivity ===", again.Screen);
			}
		}

		[Fact]
		public void U6_LogOut()
		{
			var (server, phone) = LoggedIn(out string email);
			using (server)
			using (phone)
			{
				phone.Do("menu home");
				phone.Do("tap home_navigation_list 0");
				// Logging out returns to HomeActivity, and a new session on the same Home must
				// stay there instead of logging in automatically.
				Jobs.Shows("=== HomeActivity ===", phone.Do("tap user_my_account_logout_btn"));
				using (var again = new PhoneSession(server.Url, phone.Home))
					Jobs.Shows("=== HomeActivity ===", again.Screen);
			}
		}

		[Fact]
		public void U7_BrowseOrders()
		{
			var (server, phone) = LoggedIn(out string email);
			using (server)
			using (phone)
			{
				var trip = Jobs.TripWithDriver(server, phone);
				// The driver sets the order to status 8 on the server before the trip_cancelled
				// push, so the phone reads the updated order when it reacts.
				Jobs.DriverSetsStatus(server, trip.Driver, trip.Order, 8);
				Jobs.Push(phone, "trip_cancelled");
				phone.Do("dialog positive");
				phone.Do("menu home");
				string orders = phone.Do("tap home_navigation_list 1");
				// Two rows are expected. Leaving for the account tab and coming back at the end
				// must show the same count, so reopening the list does not add or lose rows.
				Jobs.Shows("user_my_orders_main_lview ListView 2 rows", orders);
				// Row 1 opens the order's detail screen, and "back" returns to the list.
				Jobs.Shows("=== TravelerOrderDetailActivity ===", phone.Do("tap user_my_orders_main_lview 1"));
				phone.Do("back");
				phone.Do("menu home");
				phone.Do("tap home_navigation_list 0");
				phone.Do("menu home");
				Jobs.Shows("user_my_orders_main_lview ListView 2 rows", phone.Do("tap home_navigation_list 1"));
			}
		}

		[Fact]
		public void T1_SignUp()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				phone.Do("tap btnSignup");
				phone.Do("tap llaySignupHeader");
				phone.Do("tap etTitle");
				phone.Do("dialog 1");
				phone.Do("type etFirstName Jeanne");
				phone.Do("type etLastName Martin");
				phone.Do("type etEmail jeanne.martin@exemple.fr");
				phone.Do("type etPassword secret12");
				phone.Do("type etPasswordRepeat secret12");
				phone.Do("tap etPhone");
				phone.Do("type PhoneNumber 0612345678");
				phone.Do("dialog positive");
				phone.Do("tap etBirthdate");
				phone.Do("type datePicker 1990-05-14");
				phone.Do("dialog positive");
				// Signing up without ticking the conditions box is refused with a dialog, and the
				// form keeps its fields for the retry.
				Jobs.Shows("Vous devez accepter les conditions générales.", phone.Do("tap btnSignup"));
				phone.Do("dialog positive");
				phone.Do("tap cbAcceptConditions");
				string screen = phone.Do("tap btnSignup");
				Jobs.Shows("=== TravelerMainActivity ===", screen);
				// Signing up also stores a profile picture on the server, read here with the new
				// account's credentials.
				Assert.Equal(HttpStatusCode.OK, server.Call("GET", "pictures", null, server.Login("jeanne.martin@exemple.fr", "secret12")).Status);
				phone.Do("dialog positive");
				phone.Do("menu home");
				// The account screen then shows that avatar at 640x480.
				Jobs.Shows("ivUserAvatar ImageView picture 640x480", phone.Do("tap home_navigation_list 0"));
			}
		}

		[Fact]
		public void T2_OrderAnImmediateTrip()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				string summary = Jobs.EstimateTrip(phone);
				// The estimate must be a euro amount with a comma and exactly two decimals,
				// matching the French format that T4 parses.
				Assert.Matches("tvTravelerHomeEstimatedPrice TextView \"\\d+,\\d\\d €\"", summary);
				Jobs.Shows("tvTravelerHomeVehicle TextView \"Berline\"", summary);
				// The vehicle selector starts on "Berline", and the next arrow moves it to "Van".
				Jobs.Shows("tvTravelerHomeVehicle TextView \"Van\"", phone.Do("tap ivTravelerHomeVehicleNext"));
				phone.Do("tap llayTravelerHomePassengers");
				// Picking dialog item 2 shows 3 passengers.
				Jobs.Shows("tvTravelerHomePassengers TextView \"3\"", phone.Do("dialog 2"));
				// Ordering without a card opens the running-order fragment, which waits for a
				// driver.
				string screen = Jobs.OrderWithoutCard(phone);
				Jobs.Shows("TravelerMyOrdersRunningOrderFragment", screen);
				Jobs.Shows("tvRunningOrderHint TextView \"Recherche d’un chauffeur…\"", screen);
			}
		}

		[Fact]
		public void T3_BookAReservationForLater()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				Jobs.EstimateTrip(phone);
				phone.Do("tap cardTravelerHomeDate");
				phone.Do("tap rbDate");
				// A time only 20 minutes ahead is rejected as an invalid date. After that dialog
				// is dismissed, the picker stays open for the next entry.
				phone.Do("type tpTimePicker " + DateTime.Now.AddMinutes(20).ToString("HH:mm"));
				Jobs.Shows("Date invalide", phone.Do("dialog positive"));
				phone.Do("dialog positive");
				// Twenty-six hours ahead is accepted, and the date card no longer reads "Dès que
				// possible". The order then lands among the reservations, not in the running
				// order.
				var later = DateTime.Now.AddHours(26);
				phone.Do("type tpDatePicker " + later.ToString("yyyy-MM-dd"));
				phone.Do("type tpTimePicker " + later.ToString("HH:mm"));
				Jobs.ShowsNot("Dès que possible", phone.Do("dialog positive"));
				string screen = Jobs.OrderWithoutCard(phone);
				Jobs.Shows("user_activities_reservations_llay", screen);
			}
		}

		[Fact]
		public void T4_ApplyAPromoCode()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				// The undiscounted price is captured first so it can be compared with the figures
				// shown once the code applies.
				string price = Price(Jobs.EstimateTrip(phone));
				phone.Do("type etTravelerHomePromoCode FAUX");
				Jobs.Shows("Code promo invalide", phone.Do("tap btnTravelerHomePromoCodeSave"));
				phone.Do("dialog positive");
				phone.Do("type etTravelerHomePromoCode bienvenue");
				string screen = phone.Do("tap btnTravelerHomePromoCodeSave");
				Jobs.Shows("tvTravelerHomePromoCodeValue TextView \"-10 %\"", screen);
				// Once the code applies, the old price moves to the before-discount field, and the
				// -10 % value is shown.
				Jobs.Shows("tvTravelerHomeEstimatedPriceBeforeDiscount TextView \"" + price + "\"", screen);
				var french = new System.Globalization.CultureInfo("fr-FR");
				// The fr-FR culture reads the comma as the decimal mark. For example, "24,98 €"
				// trims to "24,98", which is 24.98, so the new price must lie within 22.472 to
				// 22.492.
				double before = double.Parse(price.TrimEnd(' ', '€'), french);
				Assert.InRange(double.Parse(Price(screen).TrimEnd(' ', '€'), french), before * 0.9 - 0.01, before * 0.9 + 0.01);
			}
		}

		[Fact]
		public void T5_PickAnAddress()
		{
			var (server, phone) = LoggedIn(out string email);
			using (server)
			using (phone)
			{
				var office = "{\"nom\":\"Bureau\",\"rue\":\"Rue de Rivoli\",\"numero_rue\":\"99\",\"ville\":\"Paris\",\"code_postal\":\"75001\",\"pays\":\"France\",\"latitude\":48.8584,\"longitude\":2.2945}";
				// A saved address is created on the server before the phone looks for it, so it
				// appears under "my addresses" later in the test.
				server.Call("POST", "personal-addresses", office, server.Login(email, "secret12"));
				// The simulated device location feeds "my position", which is shown as coordinates
				// rounded to five decimals.
				phone.Do("location 48.8606 2.3376");
				phone.Do("tap aivTravelerHomeStart");
				string mine = phone.Do("tap flayMyPosition");
				Jobs.Shows("tvAddress TextView \"48.86060, 2.33760", mine);
				phone.Do("tap btnTravelerHomeInputHint");
				phone.Do("tap aivTravelerHomeEnd");
				phone.Do("tap flayAddressSearch");
				phone.Do("type etSearch zzzz");
				// The 700 ms wait lets the search answer arrive before the screen is read. A query
				// with no match shows the no-result hint.
				Jobs.Shows("tvHintNoResult", phone.Do("wait 700"));
				phone.Do("type etSearch gare du nord");
				string found = phone.Do("wait 700");
				Jobs.Shows("tvPredictLabel TextView \"Gare du Nord\"", found);
				// Choosing the first prediction fills the end field with its full formatted
				// address.
				string chosen = phone.Do("tap lvSearchResults 0");
				Jobs.Shows("tvAddress TextView \"Gare du Nord, 18 Rue de Dunkerque, 75010 Paris\"", chosen);
				phone.Do("tap aivTravelerHomeEnd");
				phone.Do("tap flayAddressMyAddresses");
				// Picking the saved address sets the field to its stored coordinates, rounded to
				// five decimals.
				Jobs.Shows("tvAddress TextView \"48.85840, 2.29450", phone.Do("tap tvTravelerAddressName"));
			}
		}

		[Fact]
		public void T6_ConfirmOrRefuseTheDriversOffer()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				Jobs.EstimateTrip(phone);
				Jobs.OrderWithoutCard(phone);
				// The driver comes online and accepts the offer on the server before the
				// proposition push, so the phone has an offer to display.
				string driver = Jobs.DriverOnline(server);
				Jobs.DriverAcceptsOffer(server, driver);
				string offer = Jobs.Push(phone, "trip_proposition");
				Jobs.Shows("TravelerOrderConfirmationView_Vehicle_Name TextView \"Berline\"", offer);
				// Back does not leave the confirmation screen, so the traveler must confirm or
				// refuse.
				Jobs.Shows("=== TravelerOrderConfirmationActivity ===", phone.Do("back"));
				// Confirming without a saved card asks for one. Going through to the card dialog
				// and cancelling it returns to the confirmation screen.
				Jobs.Shows("(positive) \"Ajouter une carte\"", phone.Do("tap TravelerOrderConfirmationView_ConfirmButton"));
				Jobs.Shows("--- dialog AlertDialog \"Carte de paiement\" ---", phone.Do("dialog positive"));
				Jobs.Shows("=== TravelerOrderConfirmationActivity ===", phone.Do("dialog negative"));
				phone.Do("tap TravelerOrderConfirmationView_CancelButton");
				// Refusing returns to the main screen, which shows no running driver.
				string refused = phone.Do("dialog positive");
				Jobs.Shows("=== TravelerMainActivity ===", refused);
				Jobs.ShowsNot("tvRunningDriverName", refused);
			}
		}

		[Fact]
		public void T7_FollowTheRunningTrip()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				var trip = Jobs.TripWithDriver(server, phone);
				// Statuses 2 and 3 are set in this order, each followed by a trip_status push, and
				// each push brings its own message.
				Jobs.DriverSetsStatus(server, trip.Driver, trip.Order, 2);
				Jobs.Shows("Un chauffeur est en route.", Jobs.Push(phone, "trip_status"));
				Jobs.DriverSetsStatus(server, trip.Driver, trip.Order, 3);
				string waiting = Jobs.Push(phone, "trip_status");
				Jobs.Shows("Votre chauffeur est arrivé", waiting);
				phone.Do("dialog positive");
				// With the arrival dialog closed, back leads to the map, where the position push
				// is drawn.
				phone.Do("back");
				// The position payload names the order and gives a Unix time in seconds. The
				// marker shows the coordinates at five decimals.
				string map = Jobs.Push(phone, "driver_position_update", "{\"order_id\":" + trip.Order + ",\"latitude\":48.8452,\"longitude\":2.3735,\"date\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "}");
				Jobs.Shows("marker \"Votre chauffeur\" (48.84520,2.37350)", map);
			}
		}

		[Fact]
		public void T8_CallTheDriver()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				Jobs.TripWithDriver(server, phone);
				// The call button does not dial inside the app; it hands the phone app a CALL
				// intent with a tel: number.
				Jobs.Shows("[com.android.phone] android.intent.action.CALL tel:+33100000000", phone.Do("tap btnRunningOrderCallDriver"));
			}
		}

		[Fact]
		public void T9_CancelTheRunningOrder()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				Jobs.TripWithDriver(server, phone);
				// The cancel button first shows a confirmation dialog, and the request is sent
				// only after the positive answer.
				string fees = phone.Do("tap btnRunningOrderCancel");
				Jobs.Shows("--- dialog AlertDialog \"Annuler la course ?\" ---", fees);
				Jobs.Shows("Votre demande d’annulation a été envoyée.", phone.Do("dialog positive"));
			}
		}

		[Fact]
		public void T10_CancelAReservation()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				Jobs.EstimateTrip(phone);
				phone.Do("tap cardTravelerHomeDate");
				var later = DateTime.Now.AddHours(26);
				phone.Do("type tpDatePicker " + later.ToString("yyyy-MM-dd"));
				phone.Do("type tpTimePicker " + later.ToString("HH:mm"));
				phone.Do("dialog positive");
				Jobs.OrderWithoutCard(phone);
				// The booked reservation appears as the first TripOrderView, whose detail screen
				// offers cancelling.
				Jobs.Shows("=== TravelerOrderDetailActivity ===", phone.Do("tap TripOrderView[0]"));
				Jobs.Shows("Annuler la course", phone.Do("tap btnCancel"));
				Jobs.Shows("a été annulée", phone.Do("dialog positive"));
			}
		}

		[Fact]
		public void T11_ApproveTheFinishedTrip()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				var trip = Jobs.TripWithDriver(server, phone);
				string validation = Jobs.DriverFinishesTrip(server, phone, trip);
				Jobs.Shows("=== TravelerValidationActivity ===", validation);
				// The finished trip shows the same amount as its total and base price.
				Jobs.Shows("tvTotalPrice TextView \"24,98 €\"", validation);
				Jobs.Shows("tvBasePrice TextView \"24,98 €\"", validation);
				Jobs.Shows("=== TravelerMainActivity ===", phone.Do("tap btnSubmit"));
				// After approval, the server's status for the order must no longer be "6".
				Assert.NotEqual("6", Jobs.Status(server, trip.Driver, trip.Order));
			}
		}

		[Fact]
		public void T12_ContestTheTrip()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				var trip = Jobs.TripWithDriver(server, phone);
				Jobs.DriverFinishesTrip(server, phone, trip);
				phone.Do("tap viewContestation");
				phone.Do("type etComment Le chauffeur a fait un détour.");
				// With the network off, submitting the contest shows "Pas de réseau". The screen
				// stays open, so the same comment is resubmitted once the network is back.
				phone.Do("network off");
				Jobs.Shows("Pas de réseau", phone.Do("tap btnSubmit"));
				phone.Do("dialog positive");
				phone.Do("network on");
				Jobs.Shows("=== TravelerMainActivity ===", phone.Do("tap btnSubmit"));
				// A successful contest leaves the order at status "9" on the server.
				Assert.Equal("9", Jobs.Status(server, trip.Driver, trip.Order));
			}
		}

		[Fact]
		public void T13_ValidateManuallyWithTheDriversCode()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				var trip = Jobs.TripWithDriver(server, phone);
				Jobs.DriverFinishesTrip(server, phone, trip);
				Jobs.Shows("tvTravelerCode", phone.Do("tap viewValidationManual"));
				phone.Do("tap btnDriverCode");
				// "0000" is refused. The right code is then read from the driver's sync of the
				// order, in its validation_code_driver field.
				phone.Do("type etValidationCode 0000");
				Jobs.Shows("Code incorrect", phone.Do("dialog positive"));
				phone.Do("dialog positive");
				string code = (string)Jobs.Sync(server, trip.Driver, "order", trip.Order)["validation_code_driver"];
				phone.Do("type etValidationCode " + code);
				// A correct code closes the manual validation screen.
				Jobs.ShowsNot("=== TravelerValidationManualActivity ===", phone.Do("dialog positive"));
			}
		}

		[Fact]
		public void T14_ManagePersonalAddresses()
		{
			var (server, phone) = LoggedIn(out string email);
			using (server)
			using (phone)
			{
				phone.Do("menu home");
				phone.Do("tap home_navigation_list 2");
				phone.Do("menu menu_add");
				// Saving a new address without a name is refused before anything reaches the
				// server.
				Jobs.Shows("Saisissez un nom.", phone.Do("menu menu_save"));
				phone.Do("dialog positive");
				phone.Do("type EditText[0] Bureau");
				phone.Do("tap EditText[1]");
				phone.Do("type etSearch gare du nord");
				phone.Do("wait 700");
				// The address field uses the same search screen as the trip form, so the same wait
				// and first-result pick apply.
				phone.Do("tap lvSearchResults 0");
				string saved = phone.Do("menu menu_save");
				Jobs.Shows("tvTravelerAddressName TextView \"Bureau\"", saved);
				phone.Do("tap ivTravelerAddressInfo");
				phone.Do("type EditText[0] Travail");
				// The info icon reopens the saved address for editing. Renaming it updates the
				// list entry and adds no second one.
				Jobs.Shows("tvTravelerAddressName TextView \"Travail\"", phone.Do("menu menu_save"));
				phone.Do("tap ivTravelerAddressInfo");
				phone.Do("tap Button[0]");
				Jobs.ShowsNot("tvTravelerAddressName", phone.Do("dialog positive"));
				// Deleting the only address must leave the server's list empty, so the phone
				// removed it on the server as well as on screen.
				Assert.Empty(server.Call("GET", "personal-addresses", null, server.Login(email, "secret12")).Response["traveler_addresses"].AsArray());
			}
		}

		[Fact]
		public void T15_AddOrChangeThePaymentCard()
		{
			var (server, phone) = LoggedIn(out _);
			using (server)
			using (phone)
			{
				phone.Do("menu home");
				phone.Do("tap home_navigation_list 0");
				phone.Do("tap btnChangePayment");
				phone.Do("type CardNumber 6011 1111 1111 1117");
				phone.Do("type CardExpiration 12/30");
				phone.Do("type CardSecurity 123");
				// The first card number is refused. After the error is dismissed, only the number
				// is retyped; the expiry and security code stay filled.
				Jobs.Shows("Carte refusée.", phone.Do("dialog positive"));
				phone.Do("dialog positive");
				phone.Do("type CardNumber 4111 1111 1111 1111");
				Jobs.Shows("Votre carte a été enregistrée.", phone.Do("dialog positive"));
				// The account screen shows the saved card's last digits.
				Jobs.Shows("1111", phone.Do("dialog positive"));
			}
		}
	}
}
