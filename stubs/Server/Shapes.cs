// Replacement booking server: the JSON shapes the client reads (traveler, driver, vehicle category, pricing, order, places) and the price computation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
	public static class Shapes
	{
		#region Accounts

		public static JsonObject Traveler(Account t, bool own)
		{
			var o = new JsonObject
			{
				["id"] = t.Id,
				["title"] = t.Title,
				["firstname"] = t.Firstname,
				["lastname"] = t.Lastname,
				["phonenumber"] = t.Phone,
				["phonenumber_country"] = t.PhoneCountry,
				["phonenumber_confirmed"] = t.PhoneConfirmed,
			};
			if (own)
			{
				o["email"] = t.Email;
				if (t.HasCard)
				{
					o["payment"] = new JsonObject
					{
						["brand"] = t.CardBrand,
						["number"] = MaskedCardNumber(t.CardNumber),
						["expirationmonth"] = t.CardExpirationMonth,
						["expirationyear"] = t.CardExpirationYear,
					};
				}
			}
			return o;
		}

		public static string MaskedCardNumber(string number)
		{
			string last4 = number.Substring(number.Length - 4);
			return new string('X', 12) + last4;
		}

		public static JsonObject Driver(Account d, bool own)
		{
			Company company = Store.Company(d.CompanyCode);
			VehicleCategory category = company?.Category(d.CarCategoryId);
			var o = new JsonObject
			{
				["id"] = d.Id,
				["title"] = d.Title,
				["firstname"] = d.Firstname,
				["lastname"] = d.Lastname,
				["nickname"] = d.Nickname,
				["phonenumber"] = d.Phone,
				["phonenumber_country"] = d.PhoneCountry,
				["phonenumber_confirmed"] = d.PhoneConfirmed,
				["car"] = new JsonObject
				{
					["category"] = category == null ? null : new JsonObject { ["id"] = category.Id, ["name"] = category.Name },
					["brand"] = d.CarBrand,
					["model"] = d.CarModel,
					["plate"] = d.CarPlate,
					["color"] = d.CarColor,
				},
			};
			if (own)
				o["email"] = d.Email;
			if (d.PositionLatitude != null && d.PositionLongitude != null)
			{
				o["position"] = new JsonObject
				{
					["date"] = d.PositionDate,
					["latitude"] = d.PositionLatitude,
					["longitude"] = d.PositionLongitude,
				};
			}
			return o;
		}

		#endregion

		#region Company

		public static JsonObject Category(Company company, VehicleCategory v)
		{
			if (v == null)
				return null;
			return new JsonObject
			{
				["id"] = v.Id,
				["name"] = v.Name,
				["picto"] = company.Logo,
				["passengers_max"] = v.PassengersMax,
				["luggage_max"] = v.LuggageMax,
				["tcompany"] = new JsonObject { ["name"] = company.Name },
				["type_id"] = v.TypeId,
			};
		}

		public static JsonObject Promo(PromoCode p)
		{
			return new JsonObject
			{
				["code"] = p.Code,
				["discount_type"] = p.DiscountType,
				["discount_absolute_value"] = p.DiscountAbsoluteValue,
				["discount_proportional_value"] = p.DiscountProportionalValue,
				["applicable_when_not_forfait"] = p.ApplicableWhenNotForfait,
			};
		}

		public static JsonObject Pricing(Company company, VehicleCategory v, Order order)
		{
			if (v == null)
				return null;
			var o = new JsonObject
			{
				["day"] = v.Day.DeepClone(),
				["night"] = v.Night.DeepClone(),
				["forfait"] = v.Forfait.DeepClone(),
				["night_start"] = company.NightStart,
				["night_end"] = company.NightEnd,
				["tcompany_tz"] = company.Timezone,
			};
			if (order?.PromoCode != null)
			{
				JsonObject promo = Promo(order.PromoCode);
				promo["applied"] = order.PromoCodeApplied;
				o["promo_code"] = promo;
			}
			return o;
		}

		public static JsonObject Place(Place p)
		{
			MapAddress address = Store.MapAddress(p.GooglePlaceId);
			// No "city": a place the user may pick has none, and has both coordinates.
			var o = new JsonObject
			{
				["id"] = p.Id,
				["name"] = p.Name,
				["google_place_id"] = p.GooglePlaceId,
				["type"] = new JsonObject { ["id"] = p.TypeId },
			};
			if (address != null)
			{
				o["latitude"] = address.Latitude;
				o["longitude"] = address.Longitude;
			}
			return o;
		}

		public static JsonObject PlaceType(PlaceType t)
		{
			return new JsonObject { ["id"] = t.Id, ["name"] = t.Name };
		}

		#endregion

		#region Orders

		private static void Date(JsonObject o, string name, int? value, int tz)
		{
			if (value == null)
				return;
			o[name] = value.Value;
			o[name + "_tz"] = tz;
		}

		private static JsonObject Address(string label, string number, string road, string postcode, string city, string country)
		{
			return new JsonObject { ["label"] = label, ["number"] = number, ["road"] = road, ["postcode"] = postcode, ["city"] = city, ["country"] = country };
		}

		/// <summary>
		/// An order as both parties read it. payment_status, paid_by_card, start.date.reserved/real
		/// and end.date are always written when they have a value, since the client copies them
		/// even when absent.
		/// </summary>
		public static JsonObject Order(Order order)
		{
			Company company = Store.Company(order.CompanyCode);
			int tz = company.Timezone;
			Account traveler = Store.Account(order.TravelerId);
			Account driver = Store.Account(order.DriverId);

			var o = new JsonObject
			{
				["id"] = order.Id,
				["status"] = order.Status,
				["payment_status"] = order.PaymentStatus,
				["paid_by_card"] = order.PaidByCard,
			};
			if (order.CancellationCause != null)
				o["cancellation_cause"] = order.CancellationCause.Value;
			Date(o, "date", order.Date, tz);
			Date(o, "driver_affectation_date", order.DriverAffectationDate, tz);

			var startDate = new JsonObject();
			Date(startDate, "reserved", order.Reserved, tz);
			Date(startDate, "promised", order.Promised, tz);
			Date(startDate, "real", order.StartReal, tz);
			o["start"] = new JsonObject
			{
				["date"] = startDate,
				["address"] = Address(order.StartLabel, order.StartNumber, order.StartRoad, order.StartPostcode, order.StartCity, order.StartCountry),
				["latitude"] = order.StartLatitude,
				["longitude"] = order.StartLongitude,
			};
			var end = new JsonObject();
			Date(end, "date", order.EndReal, tz);
			end["address"] = Address(order.EndLabel, order.EndNumber, order.EndRoad, order.EndPostcode, order.EndCity, order.EndCountry);
			end["latitude"] = order.EndLatitude;
			end["longitude"] = order.EndLongitude;
			o["end"] = end;

			o["passengers"] = order.Passengers;
			o["luggage"] = order.Luggage;
			o["geometry"] = order.Geometry;
			var distance = new JsonObject { ["estimated"] = order.DistanceEstimated };
			var duration = new JsonObject { ["estimated"] = order.DurationEstimated };
			if (order.ValidationDriverDate != null)
			{
				distance["measured_day"] = order.DistanceDayMeasured;
				distance["measured_night"] = order.DistanceNightMeasured;
				distance["real_day"] = order.DistanceDay;
				distance["real_night"] = order.DistanceNight;
				duration["measured_day"] = order.DurationDayMeasured;
				duration["measured_night"] = order.DurationNightMeasured;
				duration["real_day"] = order.DurationDay;
				duration["real_night"] = order.DurationNight;
			}
			o["distance"] = distance;
			o["duration"] = duration;
			Date(o, "wait_start_date_real", order.WaitStartReal, tz);
			if (order.WaitDuration != null)
				o["wait_duration"] = order.WaitDuration.Value;
			if (order.WaitDurationMeasured != null)
				o["wait_duration_measured"] = order.WaitDurationMeasured.Value;

			var price = new JsonObject { ["estimated_total"] = order.PriceEstimated };
			if (order.TollEstimated != null)
				price["estimated_toll"] = order.TollEstimated.Value;
			foreach (KeyValuePair<string, double> entry in order.Price)
				price[entry.Key] = entry.Value;
			// Once the driver has priced the trip, the base is its distance and duration price (as
			// raised to the trip minimum), so that the forfait lines, base, wait, toll and
			// surcharge, less both discounts, add up to the total. A forfait trip's base is 0.
			if (order.Price.ContainsKey("distance_day"))
				price["base"] = J.Round2(order.Price["total"] + order.Price["discount"] + order.Price["discount_promo_code"] - order.Price["waiting"] - order.Price["toll"] - order.Price["surcharge"] - order.Price["forfait_base"] - order.Price["forfait_extra"]);
			if (order.ForfaitExtraDistance != null)
				price["forfait_extra_distance"] = order.ForfaitExtraDistance.Value;
			o["price"] = price;

			o["pricing"] = Pricing(company, company.Category(order.CategoryId), order);
			o["requested_vehicle_category"] = Category(company, company.Category(order.RequestedCategoryId));
			o["validation_code"] = order.ValidationCode;
			if (order.ValidationCodeDriver != null)
				o["validation_code_driver"] = order.ValidationCodeDriver;
			if (order.ValidationDriverDate != null)
			{
				var validation = new JsonObject();
				Date(validation, "date", order.ValidationDriverDate, tz);
				validation["number"] = order.ValidationDriverNumber;
				o["validation_driver"] = validation;
			}
			if (order.ValidationTravelerDate != null)
			{
				var validation = new JsonObject();
				Date(validation, "date", order.ValidationTravelerDate, tz);
				validation["comment"] = order.ValidationTravelerComment;
				validation["manual"] = false;
				o["validation_traveler"] = validation;
			}
			if (traveler != null)
				o["traveler"] = Traveler(traveler, false);
			if (driver != null)
				o["driver"] = Driver(driver, false);
			return o;
		}

		#endregion
	}

	/// <summary>The company's tariff applied to a trip, the way the client computes its own prices.</summary>
	public class PriceEstimate
	{
		public bool IsForfait;
		public double ForfaitBase;
		public double ForfaitExtra;
		public int ForfaitExtraDistance;
		public double PriceBeforePromo;
		public bool PromoApplied;
		public double Discount;
		public double Fare;
		public double Total;

		private static double Floor2(double value)
		{
			return Math.Floor(value * 100) / 100;
		}

		private static int? Minutes(string hhmm)
		{
			if (hhmm == null)
				return null;
			string[] parts = hhmm.Split(':');
			if (parts.Length != 2 || !int.TryParse(parts[0], out int h) || !int.TryParse(parts[1], out int m))
				return null;
			return h * 60 + m;
		}

		/// <summary>Night is t &lt; night_end or t &gt;= night_start, in the company's offset.</summary>
		public static bool IsNight(Company company, int timestamp)
		{
			int? start = Minutes(company.NightStart);
			int? end = Minutes(company.NightEnd);
			if (start == null || end == null)
				return false;
			DateTimeOffset local = DateTimeOffset.FromUnixTimeSeconds(timestamp).ToOffset(TimeSpan.FromMinutes(company.Timezone));
			int t = local.Hour * 60 + local.Minute;
			return t < end.Value || t >= start.Value;
		}

		public static PriceEstimate Compute(Company company, VehicleCategory v, int distance, int duration, int startTimestamp, PromoCode promo, double fare)
		{
			var result = new PriceEstimate { Fare = fare };
			JsonObject set = IsNight(company, startTimestamp) ? v.Night : v.Day;
			double km = distance / 1000.0;

			double? forfaitBase = J.Num(set, "forfait_base_price");
			int? forfaitDistance = J.Int(v.Forfait, "forfait_distance");
			int? forfaitMin = J.Int(v.Forfait, "forfait_distance_min");
			int? forfaitMax = J.Int(v.Forfait, "forfait_distance_max");
			result.IsForfait = forfaitBase != null
			                   && (forfaitMin == null || distance >= forfaitMin.Value)
			                   && (forfaitMax == null || distance <= forfaitMax.Value);

			double price;
			if (result.IsForfait)
			{
				result.ForfaitBase = J.Round2(forfaitBase.Value);
				result.ForfaitExtraDistance = forfaitDistance == null ? 0 : Math.Max(0, distance - forfaitDistance.Value);
				result.ForfaitExtra = J.Round2(result.ForfaitExtraDistance / 1000.0 * (J.Num(set, "forfait_kilometer_price") ?? 0));
				price = result.ForfaitBase + result.ForfaitExtra;
			}
			else
			{
				double priceDistance = Floor2(km * (J.Num(set, "kilometer_price") ?? 0));
				double overtimeMinutes = Math.Max(duration / 60.0 - km * (J.Num(set, "minutes_per_kilometer") ?? 0), 0);
				double priceDuration = Floor2(overtimeMinutes * (J.Num(set, "overtime_minute_price") ?? 0));
				price = Math.Max(priceDistance + priceDuration, J.Num(set, "trip_minimum_price") ?? 0);
			}
			result.PriceBeforePromo = J.Round2(price);

			if (promo != null && (result.IsForfait || promo.ApplicableWhenNotForfait))
			{
				double discount = promo.DiscountType == 1 ? price * promo.DiscountProportionalValue : promo.DiscountAbsoluteValue;
				discount = discount > price ? price : Floor2(discount);
				result.PromoApplied = true;
				result.Discount = J.Round2(discount);
			}
			result.Total = J.Round2(result.PriceBeforePromo - result.Discount + fare);
			return result;
		}
	}
}
