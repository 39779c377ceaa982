/*
 * Each test starts its own stub server and a phone pointed at it, both ended by the using blocks,
 * and types the traveler's steps on the phone as a person would. After each step meant to fail,
 * Jobs.Shows checks that the printed screen holds the French message, and "dialog positive" closes
 * that alert before the next attempt. Accounts come from Jobs.NewTraveler, so an email the server
 * already knows is at hand.
 */
using System;
using Xunit;

namespace VTCMobile.Tests
{
	/// <summary>
	/// The checks and server errors the traveler's jobs rest on, as the phone shows them.
	/// </summary>
	public class TravelerErrorTests
	{
		[Fact]
		public void LoginTellsAWrongPasswordAnUnknownEmailAndNoNetworkApart()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				// The account exists, so a wrong password for it can be told apart from an email
				// the server has never seen.
				string email = Jobs.NewTraveler(server);
				phone.Do("tap btnLogin");
				phone.Do("type login_et_email " + email);
				phone.Do("type login_et_password faux");
				Jobs.Shows("Mot de passe incorrect.", phone.Do("tap login_button_login"));
				phone.Do("dialog positive");
				// Only the email is typed again before the next tap.
				phone.Do("type login_et_email inconnu@exemple.fr");
				Jobs.Shows("Adresse e-mail inconnue.", phone.Do("tap login_button_login"));
				phone.Do("dialog positive");
				// Offline, the same tap gets its own message instead of one of the server's two.
				phone.Do("network off");
				Jobs.Shows("Réseau indisponible.", phone.Do("tap login_button_login"));
			}
		}

		[Fact]
		public void SignupChecksItsFieldsInOrderThenTheServersAnswer()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				// This registered email is typed only after every local check passes, so the
				// server's refusal comes last.
				string taken = Jobs.NewTraveler(server);
				// The first tap opens the signup form; the same button id then submits it.
				phone.Do("tap btnSignup");
				// With every field empty, civility is the first check to fail.
				Jobs.Shows("Choisissez votre civilité.", phone.Do("tap btnSignup"));
				phone.Do("dialog positive");
				phone.Do("tap etTitle");
				phone.Do("dialog 0");
				Jobs.Shows("Saisissez votre prénom et votre nom.", phone.Do("tap btnSignup"));
				phone.Do("dialog positive");
				phone.Do("type etFirstName Paul");
				phone.Do("type etLastName Durand");
				// Having no dot after the @, this address is refused as invalid.
				phone.Do("type etEmail paul.durand@exemple");
				Jobs.Shows("Adresse e-mail invalide.", phone.Do("tap btnSignup"));
				phone.Do("dialog positive");
				phone.Do("type etEmail " + taken);
				phone.Do("type etPassword secret12");
				// The repeat differs from the password by one character.
				phone.Do("type etPasswordRepeat secret13");
				Jobs.Shows("Les mots de passe ne correspondent pas.", phone.Do("tap btnSignup"));
				phone.Do("dialog positive");
				phone.Do("type etPasswordRepeat secret12");
				Jobs.Shows("Numéro de téléphone invalide.", phone.Do("tap btnSignup"));
				phone.Do("dialog positive");
				phone.Do("tap etPhone");
				phone.Do("type PhoneNumber 0611223344");
				phone.Do("dialog positive");
				Jobs.Shows("Indiquez votre date de naissance.", phone.Do("tap btnSignup"));
				phone.Do("dialog positive");
				phone.Do("tap etBirthdate");
				// The picker is accepted as it stands, which fills the birthdate.
				phone.Do("dialog positive");
				// With the conditions accepted, all local checks pass and the request reaches the
				// server.
				phone.Do("tap cbAcceptConditions");
				Jobs.Shows("Cette adresse e-mail est déjà utilisée.", phone.Do("tap btnSignup"));
			}
		}

		[Fact]
		public void AReservationInsideTheMinimumDelayIsRefusedByTheServer()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.NewTraveler(server), "secret12");
				Jobs.EstimateTrip(phone);
				phone.Do("tap cardTravelerHomeDate");
				// The phone is on UTC while the company is an hour ahead: the date the app sends is
				// an hour earlier than the one picked, inside the server's minimum delay.
				var soon = DateTime.Now.AddMinutes(70);
				// Date and time are typed as two separate picker fields, from the test machine's
				// local time.
				phone.Do("type tpDatePicker " + soon.ToString("yyyy-MM-dd"));
				phone.Do("type tpTimePicker " + soon.ToString("HH:mm"));
				phone.Do("dialog positive");
				phone.Do("tap btnTravelerHomeSubmit");
				phone.Do("dialog positive");
				Jobs.Shows("Réservation trop proche", phone.Do("dialog positive"));
			}
		}

		[Fact]
		public void ThePaymentCardIsCheckedOnThePhoneThenByTheServer()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.NewTraveler(server), "secret12");
				phone.Do("menu home");
				// Entry 0 of the home drawer is the account.
				phone.Do("tap home_navigation_list 0");
				phone.Do("tap btnChangePayment");
				// Each submit below fails one check at a time: expiration format "1/2", then this
				// number (1112 fails the Luhn check where 1111 passes), then the past date 01/20,
				// then the two-digit security code.
				phone.Do("type CardNumber 4111 1111 1111 1112");
				phone.Do("type CardExpiration 1/2");
				phone.Do("type CardSecurity 12");
				Jobs.Shows("Saisissez la date d’expiration au format MMAA.", phone.Do("dialog positive"));
				phone.Do("dialog positive");
				phone.Do("type CardExpiration 12/30");
				Jobs.Shows("Numéro de carte invalide.", phone.Do("dialog positive"));
				phone.Do("dialog positive");
				phone.Do("type CardNumber 4111 1111 1111 1111");
				phone.Do("type CardExpiration 01/20");
				Jobs.Shows("Date d’expiration invalide.", phone.Do("dialog positive"));
				phone.Do("dialog positive");
				phone.Do("type CardExpiration 12/30");
				Jobs.Shows("Cryptogramme invalide.", phone.Do("dialog positive"));
			}
		}

		[Fact]
		public void AnOrderWithoutNetworkIsNotSent()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.NewTraveler(server), "secret12");
				Jobs.EstimateTrip(phone);
				// The estimate was fetched online; only the order is sent with the network off.
				phone.Do("network off");
				phone.Do("tap btnTravelerHomeSubmit");
				phone.Do("dialog positive");
				Jobs.Shows("Pas de réseau : la commande n’a pas été envoyée.", phone.Do("dialog positive"));
				phone.Do("dialog positive");
				phone.Do("tap btnTravelerHomeBack");
				Jobs.Shows("Pas de réseau : l’estimation n’a pas pu être obtenue.", phone.Do("tap btnTravelerHomeNext"));
				phone.Do("dialog positive");
				// Back from the summary returns to the place input, with its hint button.
				Jobs.Shows("btnTravelerHomeInputHint", phone.Do("back"));
			}
		}
	}
}
