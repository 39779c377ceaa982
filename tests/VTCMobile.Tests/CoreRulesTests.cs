/*
 * Checks Core's rules that need no server: token expiry, phone and email checks, amount parsing,
 * trip pricing and its day/night split, stored-data merging, the offline sync queue and order
 * statuses. Tests that touch static Core state set it up themselves, and the culture test puts the
 * thread's culture back when it is done.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using VTCMobile_Core;
using Xunit;

namespace VTCMobile.Tests
{
	// The rules the jobs rest on that need no server, through Core's own code.
	public class CoreRulesTests
	{
		/// <summary>
		/// Builds a token whose middle part is base64url JSON holding only an exp claim, with
		/// padding trimmed and '+' and '/' swapped for '-' and '_'. The first and last parts never
		/// change, so only the expiry varies between calls.
		/// </summary>
		static string Token(long exp)
		{
			string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":" + exp + "}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			return "e30." + payload + ".sig";
		}

		[Fact]
		public void TokenIsExpiredWhenLessLifetimeRemainsThanAsked()
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			// With a margin of 10000, an hour left counts as valid while five seconds left counts
			// as expiring, so the margin lies between those two.
			Assert.False(JWT.IsExpiredOrAboutTo(Token(now + 3600), 10000));
			Assert.True(JWT.IsExpiredOrAboutTo(Token(now + 5), 10000));
			Assert.True(JWT.IsExpiredOrAboutTo(Token(now - 60), 10000));
			// A token without a readable expiry is no valid token.
			Assert.True(JWT.IsExpiredOrAboutTo("e30.e30.sig", 10000));
			Assert.True(JWT.IsExpiredOrAboutTo(null, 10000));
		}

		[Fact]
		public void PhoneNumbersAreCheckedAndFormattedForTheirCountry()
		{
			// A null country still accepts the ten-digit national number while four digits are
			// refused; Canonical and Formatted convert between the spaced national form and the
			// +33 form for FR.
			Assert.True(CoreUtils.PhoneNumber.IsValid("06 12 34 56 78", "FR"));
			Assert.True(CoreUtils.PhoneNumber.IsValid("0612345678", null));
			Assert.False(CoreUtils.PhoneNumber.IsValid("0612", "FR"));
			Assert.Equal("+33612345678", CoreUtils.PhoneNumber.Canonical("06 12 34 56 78", "FR"));
			Assert.Equal("06 12 34 56 78", CoreUtils.PhoneNumber.Formatted("+33612345678", "FR"));
		}

		[Fact]
		public void SignupEmailCheck()
		{
			Assert.True(CoreUtils.IsEmailValid("jeanne.dupont@exemple.fr"));
			Assert.False(CoreUtils.IsEmailValid("jeanne.dupont@exemple"));
			Assert.False(CoreUtils.IsEmailValid("jeanne dupont@exemple.fr"));
		}

		static TripOrder OrderAt(int hour)
		{
			// The date is built in UTC with TCompany_tz at 0, and the tests treat the hour passed
			// as the hour the rules see: 12 falls in the day rates and 23 in the night window from
			// 21:00 to 06:00.
			var start = new DateTimeOffset(2026, 6, 10, hour, 0, 0, TimeSpan.Zero);
			return new TripOrder {
				StartDateReal = start,
				EndDateReal = start.AddMinutes(30),
				Pricing = new PricingParameters {
					KilometerPriceDay = 2, MinutesPerKilometerDay = 2, OvertimeMinutePriceDay = 0.5, TripMinimumPriceDay = 15,
					KilometerPriceNight = 3, MinutesPerKilometerNight = 2, OvertimeMinutePriceNight = 0.5, TripMinimumPriceNight = 20,
					NightStartHours = 21, NightStartMinutes = 0, NightEndHours = 6, NightEndMinutes = 0, TCompany_tz = 0
				}
			};
		}

		[Fact]
		public void TripPriceFollowsDayAndNightRates()
		{
			// 10 km in 30 min: 20 min allowed, 10 min charged at 0.5.
			var day = VtcApp.TripOrders.GetPriceBundle(OrderAt(12), 10000, null, TimeSpan.FromMinutes(30), null, null, null, null, null, null);
			Assert.Equal(20, day.PriceDistanceDay);
			Assert.Equal(5, day.PriceDurationDay);
			Assert.Equal(25, day.PriceTotal);

			// 10 km at the night rate of 3 gives 30, the same 10 overtime minutes add 5, and 30 +
			// 5 + the 2.5 passed as sixth argument makes 37.5.
			var night = VtcApp.TripOrders.GetPriceBundle(OrderAt(23), null, 10000, null, TimeSpan.FromMinutes(30), null, 2.5, null, null, null);
			Assert.Equal(30, night.PriceDistanceNight);
			Assert.Equal(37.5, night.PriceTotal);

			// A short trip is raised to the minimum of the time it starts at.
			var shortNight = VtcApp.TripOrders.GetPriceBundle(OrderAt(23), null, 1000, null, TimeSpan.FromMinutes(2), null, null, null, null, null);
			// 1 km at 3 costs 3 and 2 minutes stay within the 2 allowed, so the 3 is raised to the
			// night minimum of 20.
			Assert.Equal(20, shortNight.PriceTotal);
		}

		[Fact]
		public void TripTimeIsSplitIntoItsDayShare()
		{
			var day = OrderAt(12);
			Assert.Equal(1.0, day.Pricing.GetDayNightRatio(day.StartDateReal, day.EndDateReal).Value);
			var night = OrderAt(23);
			Assert.Equal(0.0, night.Pricing.GetDayNightRatio(night.StartDateReal, night.EndDateReal).Value);
			// 20:00 to 23:00 with night from 21:00: one hour of day in three.
			Assert.Equal(1 / 3.0, night.Pricing.GetDayNightRatio(night.StartDateReal.Value.AddHours(-3), night.StartDateReal).Value, 3);
			// A night within one day, from midnight to 05:00, leaves noon in the day.
			day.Pricing.NightStartHours = 0;
			// These edits change the day order's pricing in place, so they must come after the
			// day-ratio check above.
			day.Pricing.NightEndHours = 5;
			Assert.False(day.Pricing.isNight(day.StartDateReal));
			Assert.Equal(1.0, day.Pricing.GetDayNightRatio(day.StartDateReal, day.EndDateReal).Value);
		}

		[Fact]
		public void AmountsKeepTheirCents()
		{
			// The current culture is static state for the thread, so it is saved here and restored
			// in finally even when an assert fails.
			var culture = CultureInfo.CurrentCulture;
			try
			{
				// A culture whose thousands separator is the dot.
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				// Both the comma and the dot must be read as the decimal mark; reading the dot as
				// a grouping mark would give 350 instead of 3.5.
				Assert.True(CoreUtils.TryParseDouble("3,50", out double comma));
				Assert.Equal(3.5, comma);
				Assert.True(CoreUtils.TryParseDouble("3.50", out double dot));
				Assert.Equal(3.5, dot);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
			var promoCode = new PromoCode { DiscountTypeCode = (int)PromoCode.DiscountTypeEnum.Absolute, DiscountAbsoluteValue = 1.15 };
			// An absolute discount of 1.15 off 20 must come back as exactly 1.15, not rounded to a
			// whole unit.
			Assert.Equal(1.15, promoCode.DiscountAmountForPrice(20));
		}

		[Fact]
		public void StoredDataKeepsWhatTheServerDoesNotSend()
		{
			var driver = new Driver { RemoteId = 7 };
			// The incoming driver carries no RemoteId, and the merge must not overwrite the stored
			// 7 with its default.
			driver.UpdateFromOther(new Driver { FirstName = "Karim" });
			Assert.Equal(7, driver.RemoteId);

			// Orders not yet sent have no RemoteId; saving one keeps the others.
			LocalStorage.Init(Directory.CreateTempSubdirectory().FullName);
			LocalStorage.InsertOrReplace(new TripOrder { Status = "0" });
			LocalStorage.InsertOrReplace(new TripOrder { Status = "0" });
			Assert.Equal(2, LocalStorage.FetchTripOrders().Count);

			// An address picked without coordinates is still sent with all its keys.
			var address = new TravelerAddress { Name = "Bureau", Street = "rue de Rivoli" }.ToJsonObject();
			Assert.True(address.ContainsKey("latitude"));
			Assert.Null(address["longitude"]);
		}

		/// <summary>
		/// Reachability that always reports no connection; its event accessors discard handlers, so
		/// no change is ever raised.
		/// </summary>
		sealed class Offline : IReachability
		{
			public event EventHandler ReachabilityChanged { add { } remove { } }
			public bool InternetConnectionIsAvailable() { return false; }
		}

		[Fact]
		public void SyncOfflineEndsAtOnce()
		{
			// Offline, the queue posts nothing and hands on to the sync, which then reports its
			// failure.
			bool complete = false;
			ValidationQueue.TryPostCompleteEvent onComplete = () => complete = true;
			ValidationQueue.Init(new Offline());
			// complete is already true when the call returns, so the completion event fires before
			// TryPostQueuedData returns; the handler is then removed so the static event keeps
			// nothing from this test.
			ValidationQueue.TryPostComplete += onComplete;
			ValidationQueue.TryPostQueuedData();
			ValidationQueue.TryPostComplete -= onComplete;
			Assert.True(complete);
		}

		[Fact]
		public void ReservationDefaultsToTheNextHourAfterTheCompanysDelay()
		{
			DataManager.TCompanyDelayMinimumReservation = TimeSpan.FromHours(1);
			DateTime date = VtcApp.GetDefaultReservationDate();
			// The 0.1 hour above two hours leaves slack for the time taken between the call and
			// the bounds.
			Assert.InRange(date, DateTime.Now.AddHours(1), DateTime.Now.AddHours(2.1));
		}

		[Fact]
		public void OrdersAreClassifiedByStatus()
		{
			var immediate = new TripOrder { Status = "2" };
			var reservation = new TripOrder { Status = "1", StartDateReserved = DateTimeOffset.Now.AddDays(1) };
			var done = new TripOrder { Status = "10" };

			// Status 2 counts as running for the traveler but not as an upcoming reservation;
			// status 1 with a start tomorrow is the reverse.
			Assert.True(CoreUtils.TripOrders.OrderIsRuningOrderForTraveler(immediate));
			Assert.False(CoreUtils.TripOrders.OrderIsUpcomingReservationForTraveler(immediate));
			Assert.True(CoreUtils.TripOrders.OrderIsUpcomingReservationForTraveler(reservation));
			Assert.False(CoreUtils.TripOrders.OrderIsRuningOrderForTraveler(reservation));
			Assert.False(CoreUtils.TripOrders.OrderIsRunning(done));
			Assert.Equal(CoreUtils.TripOrders.TripOrderTagEnum.Complete, CoreUtils.TripOrders.GetOrderTag(done));
			Assert.Equal(CoreUtils.TripOrders.TripOrderTagEnum.DriverPending, CoreUtils.TripOrders.GetOrderTag(new TripOrder { Status = "0" }));
			// Status 6 still counts as running for the traveler but no longer for the driver.
			Assert.True(CoreUtils.TripOrders.OrderIsRuningOrderForTraveler(new TripOrder { Status = "6" }));
			Assert.False(CoreUtils.TripOrders.OrderIsRuningOrderForDriver(new TripOrder { Status = "6" }));
		}
	}
}
