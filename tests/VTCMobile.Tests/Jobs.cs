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
		/// Orders the estimated trip without a card, as the summary's buttons ask.
		/// </summary>
		public static string OrderWithoutCard(PhoneSession phone)
		{
			Assert.Contains("Commander sans carte", phone.Do("tap btnTravelerHomeSubmit"));
			Assert.Contains("Confirmer la commande", phone.Do("dialog positive"));
			return phone.Do("dialog positive");
		}
	}
}
