/*
 * Starts a phone session with no server and checks the home screen's login and signup buttons,
 * then that login opens its screen and back returns home.
 */
using Xunit;

namespace VTCMobile.Tests
{
	public class AppStartTests
	{
		[Fact]
		public void TheAppStartsOnTheHomeScreenWithItsLoginAndSignupButtons()
		{
			using (var phone = new PhoneSession())
			{
				Assert.Contains("=== HomeActivity ===", phone.Screen);
				Assert.Contains("btnLogin Button", phone.Screen);
				Assert.Contains("btnSignup Button", phone.Screen);
				Assert.Contains("=== LoginActivity ===", phone.Do("tap btnLogin"));
				Assert.Contains("=== HomeActivity ===", phone.Do("back"));
			}
		}
	}
}
