using System;
using System.Text;
using VTCMobile_Core;
using Xunit;

namespace VTCMobile.Tests
{
	// The rules the jobs rest on that need no server, through Core's own code.
	public class CoreRulesTests
	{
		static string Token(long exp)
		{
			string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":" + exp + "}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			return "e30." + payload + ".sig";
		}

		[Fact]
		public void TokenIsExpiredWhenLessLifetimeRemainsThanAsked()
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			Assert.False(JWT.IsExpiredOrAboutTo(Token(now + 3600), 10000));
			Assert.True(JWT.IsExpiredOrAboutTo(Token(now + 5), 10000));
			Assert.True(JWT.IsExpiredOrAboutTo(Token(now - 60), 10000));
		}

		[Fact]
		public void PhoneNumbersAreCheckedAndFormattedForTheirCountry()
		{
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

			var night = VtcApp.TripOrders.GetPriceBundle(OrderAt(23), null, 10000, null, TimeSpan.FromMinutes(30), null, 2.5, null, null, null);
			Assert.Equal(30, night.PriceDistanceNight);
			Assert.Equal(37.5, night.PriceTotal);

			// A short trip is raised to the minimum of the time it starts at.
			var shortNight = VtcApp.TripOrders.GetPriceBundle(OrderAt(23), null, 1000, null, TimeSpan.FromMinutes(2), null, null, null, null, null);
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
		}

		[Fact]
		public void OrdersAreClassifiedByStatus()
		{
			var immediate = new TripOrder { Status = "2" };
			var reservation = new TripOrder { Status = "1", StartDateReserved = DateTimeOffset.Now.AddDays(1) };
			var done = new TripOrder { Status = "10" };

			Assert.True(CoreUtils.TripOrders.OrderIsRuningOrderForTraveler(immediate));
			Assert.False(CoreUtils.TripOrders.OrderIsUpcomingReservationForTraveler(immediate));
			Assert.True(CoreUtils.TripOrders.OrderIsUpcomingReservationForTraveler(reservation));
			Assert.False(CoreUtils.TripOrders.OrderIsRuningOrderForTraveler(reservation));
			Assert.False(CoreUtils.TripOrders.OrderIsRunning(done));
			Assert.Equal(CoreUtils.TripOrders.TripOrderTagEnum.Complete, CoreUtils.TripOrders.GetOrderTag(done));
			Assert.Equal(CoreUtils.TripOrders.TripOrderTagEnum.DriverPending, CoreUtils.TripOrders.GetOrderTag(new TripOrder { Status = "0" }));
			Assert.True(CoreUtils.TripOrders.OrderIsRuningOrderForTraveler(new TripOrder { Status = "6" }));
			Assert.False(CoreUtils.TripOrders.OrderIsRuningOrderForDriver(new TripOrder { Status = "6" }));
		}
	}
}
