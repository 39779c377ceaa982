using System;
using Xunit;

namespace VTCMobile.Tests
{
	/// <summary>
	/// The traveler's jobs, run on the phone's screens against the replacement server.
	/// </summary>
	public class TravelerJobTests
	{
		[Fact]
		public void U1_LogIn()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				string email = Jobs.NewTraveler(server);
				string screen = Jobs.LogIn(phone, email, "secret12");
				Assert.Contains("=== TravelerMainActivity ===", screen);
				Assert.Contains("TravelerHomeFragment", screen);
			}
		}

		[Fact]
		public void T1_SignUp()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				phone.Do("tap btnSignup");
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
				phone.Do("tap cbAcceptConditions");
				string screen = phone.Do("tap btnSignup");
				Assert.Contains("=== TravelerMainActivity ===", screen);
				Assert.NotNull(server.Login("jeanne.martin@exemple.fr", "secret12"));
			}
		}

		[Fact]
		public void T2_OrderAnImmediateTrip()
		{
			using (var server = new ServerProcess())
			using (var phone = new PhoneSession(server.Url))
			{
				Jobs.LogIn(phone, Jobs.NewTraveler(server), "secret12");
				string summary = Jobs.EstimateTrip(phone);
				Assert.Contains("tvTravelerHomeEstimatedPrice TextView \"24,98 €\"", summary);
				Assert.Contains("tvTravelerHomeVehicle TextView \"Berline\"", summary);
				string screen = Jobs.OrderWithoutCard(phone);
				Assert.Contains("TravelerMyOrdersRunningOrderFragment", screen);
				Assert.Contains("tvRunningOrderHint TextView \"Recherche d’un chauffeur…\"", screen);
			}
		}
	}
}
