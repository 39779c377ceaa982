// Replacement booking server: estimates, bookings, dispatch and propositions, trip statuses, validations, payments, cancellations and the update sync.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Server
{
	public static class Trips
	{
		#region Helpers

		public static double Haversine(double lat1, double lng1, double lat2, double lng2)
		{
			const double R = 6371000;
			double dLat = (lat2 - lat1) * Math.PI / 180;
			double dLng = (lng2 - lng1) * Math.PI / 180;
			double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
			           + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
			return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(a)));
		}

		/// <summary>Seconds for the driver to reach the order's start at the average speed.</summary>
		public static int PickupDelay(Account driver, Order order)
		{
			if (driver.PositionLatitude == null || driver.PositionLongitude == null)
				return Store.DefaultPickupDelaySeconds;
			double metres = Haversine(driver.PositionLatitude.Value, driver.PositionLongitude.Value, order.StartLatitude, order.StartLongitude);
			return (int)Math.Round(metres / (Store.AverageSpeedKmh / 3.6));
		}

		private static int StatusCode(Order order)
		{
			return int.Parse(order.Status);
		}

		private static bool StatusIn(Order order, params int[] statuses)
		{
			return statuses.Contains(StatusCode(order));
		}

		/// <summary>A traveler's running order: 2-6, or 0-1 when not a reservation.</summary>
		private static bool IsTravelerRunning(Order o)
		{
			return StatusIn(o, 2, 3, 4, 5, 6) || (StatusIn(o, 0, 1) && !o.IsReservation);
		}

		/// <summary>A driver's running order: 2-5, or 0-1 when not a reservation.</summary>
		public static bool IsDriverRunning(Order o)
		{
			return StatusIn(o, 2, 3, 4, 5) || (StatusIn(o, 0, 1) && !o.IsReservation);
		}

		private static bool IsUpcomingReservation(Order o)
		{
			return o.IsReservation && StatusIn(o, 0, 1);
		}

		private static bool IsParty(Account user, Order o)
		{
			return user.IsDriver ? o.DriverId == user.Id : o.TravelerId == user.Id;
		}

		private static Company CompanyOf(Account user)
		{
			return Store.Company(user.CompanyCode);
		}

		/// <summary>Charges the traveler's card on file; false without a card valid this month.</summary>
		private static bool Charge(Order order, double amount)
		{
			Account traveler = Store.Account(order.TravelerId);
			bool ok = Accounts.CardIsValidNow(traveler);
			Console.WriteLine("Trips.Charge order " + order.Id + " " + amount.ToString("0.00") + " EUR on " + (traveler.HasCard ? traveler.CardBrand + " " + Shapes.MaskedCardNumber(traveler.CardNumber) : "no card") + ": " + (ok ? "paid" : "failed"));
			return ok;
		}

		/// <summary>Ends the live propositions of an order.</summary>
		private static void Withdraw(Order order)
		{
			foreach (Proposition p in Store.Propositions.Where(p => p.OrderId == order.Id && (p.State == PropositionState.Offered || p.State == PropositionState.AcceptedByDriver)))
				p.State = PropositionState.Withdrawn;
		}

		/// <summary>Cancels an order with a cause, charging the fee when there is one: 11 when closed, 13 when the fee payment failed.</summary>
		public static bool Cancel(Order order, int cause, double fee)
		{
			Withdraw(order);
			order.CancellationCause = cause;
			order.Price["total"] = fee;
			bool paid = true;
			if (fee <= 0)
			{
				order.Status = "11";
				order.PaymentStatus = 5;
			}
			else if (Charge(order, fee))
			{
				order.Status = "11";
				order.PaymentStatus = 1;
			}
			else
			{
				order.Status = "13";
				order.PaymentStatus = -1;
				paid = false;
			}
			Console.WriteLine("Trips.Cancel order " + order.Id + " cause " + cause + " fee " + fee + " -> " + order.Status);
			return paid;
		}

		/// <summary>
		/// Free while no driver is affected, before the reservation's free limit, or shortly after
		/// the affectation of an immediate order; otherwise the category's fee.
		/// </summary>
		private static double CancellationFee(Order order)
		{
			Company company = Store.Company(order.CompanyCode);
			int now = Store.Now();
			if (order.Status == "0")
				return 0;
			if (order.IsReservation && order.Reserved.Value - now >= company.ReservationFreeBeforeSeconds)
				return 0;
			if (!order.IsReservation && order.DriverAffectationDate != null && now - order.DriverAffectationDate.Value <= company.FreeSecondsAfterAffectation)
				return 0;
			return company.Category(order.CategoryId)?.CancellationFee ?? 0;
		}

		#endregion

		#region Estimate and booking

		/// <summary>#15 POST trips/estimated-data: one priced item per vehicle category.</summary>
		public static Reply Estimate(Call call)
		{
			Company company = CompanyOf(call.User);
			int? distance = J.Int(call.Body, "distance");
			int? duration = J.Int(call.Body, "duration");
			if (distance == null || duration == null)
				return Reply.Error(400, 0);
			double fare = J.Num(call.Body, "fare") ?? 0;
			int start = J.Int(call.Body, "date_start") ?? Store.Now();
			string promoText = J.Str(call.Body, "promo_code");
			PromoCode promo = company.Promo(promoText);

			var items = new JsonArray();
			foreach (VehicleCategory v in company.Categories)
			{
				PriceEstimate estimate = PriceEstimate.Compute(company, v, distance.Value, duration.Value, start, promo, fare);
				var details = new JsonObject
				{
					["total"] = estimate.Total,
					["extra_fare"] = estimate.Fare,
				};
				if (estimate.IsForfait)
				{
					details["forfait"] = new JsonObject
					{
						["total"] = J.Round2(estimate.ForfaitBase + estimate.ForfaitExtra),
						["base"] = estimate.ForfaitBase,
						["extra_price"] = estimate.ForfaitExtra,
						["extra_distance"] = estimate.ForfaitExtraDistance,
					};
				}
				details["promo_code"] = new JsonObject
				{
					["applied"] = estimate.PromoApplied,
					["base"] = estimate.PriceBeforePromo,
					["discount"] = estimate.Discount,
				};
				var item = new JsonObject
				{
					["vehicle"] = Shapes.Category(company, v),
					["price_details"] = details,
				};
				if (!string.IsNullOrWhiteSpace(promoText))
				{
					JsonObject promoJson = promo != null ? Shapes.Promo(promo) : new JsonObject { ["code"] = promoText };
					promoJson["valid"] = promo != null;
					item["promo_code"] = promoJson;
				}
				items.Add(item);
			}
			return Reply.Ok(items);
		}

		/// <summary>#16 POST trips/booked. 422 (code 422) for a reservation inside the company's minimum delay.</summary>
		public static Reply Book(Call call)
		{
			if (call.User.IsDriver)
				return Reply.Error(403, 0);
			Company company = CompanyOf(call.User);
			JsonObject b = call.Body;
			VehicleCategory category = company.Category(J.Int(b, "vehicle"));
			double? latStart = J.Num(b, "latitude_start"), lngStart = J.Num(b, "longitude_start");
			double? latEnd = J.Num(b, "latitude_end"), lngEnd = J.Num(b, "longitude_end");
			int? distance = J.Int(b, "distance"), duration = J.Int(b, "duration");
			if (category == null || latStart == null || lngStart == null || latEnd == null || lngEnd == null || distance == null || duration == null)
				return Reply.Error(400, 0);
			int now = Store.Now();
			int? reserved = J.Int(b, "date_start");
			if (reserved == null)
			{
				if (!company.AcceptsRealTimeOrder)
					return Reply.Error(400, 0);
				if (Store.Orders.Any(o => o.TravelerId == call.User.Id && IsTravelerRunning(o)))
					return Reply.Error(409, 0);
			}
			else if (reserved.Value < now + company.DelayMinimumReservation)
			{
				return Reply.Error(422, 422);
			}
			int passengers = J.Int(b, "passengers") ?? 1;
			int luggage = J.Int(b, "luggage") ?? 0;
			if (passengers > category.PassengersMax || luggage > category.LuggageMax)
				return Reply.Error(400, 0);

			double? toll = J.Num(b, "toll_price");
			string promoText = J.Str(b, "promo_code");
			PromoCode promo = company.Promo(promoText);
			PriceEstimate estimate = PriceEstimate.Compute(company, category, distance.Value, duration.Value, reserved ?? now, promo, toll ?? 0);
			double? sentPrice = J.Num(b, "price");
			if (sentPrice != null && Math.Abs(sentPrice.Value - estimate.Total) > 0.01)
				Console.WriteLine("Trips.Book price sent " + sentPrice + " differs from the tariff " + estimate.Total + "; the tariff is kept");

			var order = new Order
			{
				Id = Store.NextOrderId++,
				CompanyCode = company.Code,
				TravelerId = call.User.Id,
				Date = now,
				Reserved = reserved,
				Promised = reserved,
				StartLabel = J.Str(b, "address_start_label"),
				StartNumber = J.Str(b, "address_start_number"),
				StartRoad = J.Str(b, "address_start_road"),
				StartPostcode = J.Str(b, "address_start_postcode"),
				StartCity = J.Str(b, "address_start_city"),
				StartCountry = J.Str(b, "address_start_country"),
				StartLatitude = latStart.Value,
				StartLongitude = lngStart.Value,
				StartPlaceId = J.Int(b, "place_id_start"),
				EndLabel = J.Str(b, "address_end_label"),
				EndNumber = J.Str(b, "address_end_number"),
				EndRoad = J.Str(b, "address_end_road"),
				EndPostcode = J.Str(b, "address_end_postcode"),
				EndCity = J.Str(b, "address_end_city"),
				EndCountry = J.Str(b, "address_end_country"),
				EndLatitude = latEnd.Value,
				EndLongitude = lngEnd.Value,
				EndPlaceId = J.Int(b, "place_id_end"),
				Geometry = J.Str(b, "geometry"),
				DistanceEstimated = distance.Value,
				DurationEstimated = duration.Value,
				Passengers = passengers,
				Luggage = luggage,
				PriceEstimated = estimate.Total,
				TollEstimated = toll,
				RequestedCategoryId = category.Id,
				CategoryId = category.Id,
				PromoCode = promo,
				PromoCodeApplied = estimate.PromoApplied,
				PriceBeforeDiscount = J.Round2(estimate.PriceBeforePromo + estimate.Fare),
				PaidByCard = call.User.HasCard,
				ValidationCode = Store.NewCode(4),
			};
			Store.Orders.Add(order);
			Console.WriteLine("Trips.Book order " + order.Id + " by traveler " + call.User.Id + (reserved != null ? " reserved for " + reserved : " now") + ", " + category.Name + ", " + order.PriceEstimated + " EUR");
			Dispatch.Run();
			return Reply.Ok(new JsonObject
			{
				["order"] = Shapes.Order(order),
				["id"] = order.Id,
				["validation_code"] = order.ValidationCode,
				["date"] = order.Reserved ?? order.Date,
				["date_tz"] = company.Timezone,
			});
		}

		#endregion

		#region Propositions

		/// <summary>#17 POST trips/pending/{id}: the driver's answer to an offer, or the traveler's confirmation.</summary>
		public static Reply Respond(Call call)
		{
			bool? accept = J.Bool(call.Body, "accept");
			Proposition p = Store.Propositions.FirstOrDefault(x => x.Id == call.Id);
			if (accept == null)
				return Reply.Error(400, 0);
			if (p == null)
				return Reply.Error(404, 404);
			Order order = Store.Order(p.OrderId);
			int now = Store.Now();

			if (call.User.IsDriver)
			{
				if (p.DriverId != call.User.Id)
					return Reply.Error(403, 0);
				if (p.State != PropositionState.Offered)
					return Reply.Error(410, 0);
				p.DriverAnsweredAt = now;
				p.State = accept.Value ? PropositionState.AcceptedByDriver : PropositionState.RefusedByDriver;
				if (accept.Value)
					p.PickupDelay = PickupDelay(call.User, order);
				Console.WriteLine("Trips.Respond driver " + call.User.Id + (accept.Value ? " accepts" : " refuses") + " proposition " + p.Id + " (order " + order.Id + ")");
				return Reply.Ok();
			}

			if (order.TravelerId != call.User.Id)
				return Reply.Error(403, 0);
			if (p.State != PropositionState.AcceptedByDriver)
				return new Reply { Status = 410, Payload = new JsonObject { ["code"] = 0, ["order"] = Shapes.Order(order) } };
			Company company = Store.Company(order.CompanyCode);
			if (!accept.Value)
			{
				p.State = PropositionState.RefusedByTraveler;
				Cancel(order, 2, 0);
				return Reply.Ok(new JsonObject { ["order"] = Shapes.Order(order) });
			}
			Account driver = Store.Account(p.DriverId);
			p.State = PropositionState.Confirmed;
			p.PickupDelay = PickupDelay(driver, order);
			order.DriverId = driver.Id;
			order.CategoryId = p.CategoryId;
			order.Status = "1";
			order.DriverAffectationDate = now;
			order.ValidationCodeDriver = Store.NewCode(4);
			order.PaidByCard = call.User.HasCard;
			if (!order.IsReservation)
				order.Promised = now + p.PickupDelay;
			Console.WriteLine("Trips.Respond traveler " + call.User.Id + " confirms proposition " + p.Id + ": order " + order.Id + " affected to driver " + driver.Id);
			return Reply.Ok(new JsonObject
			{
				["order"] = Shapes.Order(order),
				["driver"] = Shapes.Driver(driver, false),
				["estimated_arrival"] = order.Promised,
				["estimated_arrival_tz"] = company.Timezone,
			});
		}

		#endregion

		#region Driver

		/// <summary>#24 POST drivers/availability.</summary>
		public static Reply SetAvailability(Call call)
		{
			if (!call.User.IsDriver)
				return Reply.Error(403, 0);
			bool? available = J.Bool(call.Body, "available");
			if (available == null)
				return Reply.Error(400, 0);
			call.User.Available = available.Value;
			if (!available.Value)
			{
				foreach (Proposition p in Store.Propositions.Where(p => p.DriverId == call.User.Id && p.State == PropositionState.Offered))
					p.State = PropositionState.Withdrawn;
			}
			Console.WriteLine("Trips.SetAvailability driver " + call.User.Id + " " + (available.Value ? "available" : "unavailable"));
			return Reply.Ok(new JsonObject { ["availability"] = call.User.Available });
		}

		/// <summary>#25 POST drivers/positions.</summary>
		public static Reply SetPosition(Call call)
		{
			if (!call.User.IsDriver)
				return Reply.Error(403, 0);
			double? lat = J.Num(call.Body, "latitude"), lng = J.Num(call.Body, "longitude");
			if (lat == null || lng == null)
				return Reply.Error(400, 0);
			call.User.PositionLatitude = lat;
			call.User.PositionLongitude = lng;
			call.User.PositionDate = Store.Now();
			return Reply.Ok();
		}

		/// <summary>
		/// #26 POST trips/status/{id}: 1-5 forwards or backwards, stamping and clearing the wait,
		/// start and end dates; 8 = traveler missing (403 + code 302 once the trip has started).
		/// </summary>
		public static Reply SetStatus(Call call)
		{
			Order order = Store.Order(call.Id);
			if (order == null || !call.User.IsDriver || order.DriverId != call.User.Id)
				return Reply.Error(403, 0);
			int? target = J.Int(call.Body, "status");
			int now = Store.Now();
			Company company = Store.Company(order.CompanyCode);
			int current = StatusCode(order);
			var reply = new JsonObject();
			if (target == 8)
			{
				if (current < 1 || current > 3)
					return Reply.Error(403, 302);
				double fee = company.Category(order.CategoryId)?.CancellationFee ?? 0;
				reply["payment_success"] = Cancel(order, 4, fee);
			}
			else if (target >= 1 && target <= 5)
			{
				if (current < 1 || current > 5)
					return Reply.Error(403, 0);
				order.Status = target.Value.ToString();
				if (target >= 3 && current < 3) order.WaitStartReal = now;
				if (target < 3) order.WaitStartReal = null;
				if (target >= 4 && current < 4) order.StartReal = now;
				if (target < 4) order.StartReal = null;
				if (target >= 5 && current < 5) order.EndReal = now;
				if (target < 5) order.EndReal = null;
				order.WaitDurationMeasured = order.WaitStartReal != null && order.StartReal != null ? order.StartReal - order.WaitStartReal : null;
				Console.WriteLine("Trips.SetStatus order " + order.Id + " " + current + " -> " + target);
			}
			else
			{
				return Reply.Error(400, 0);
			}
			reply["order"] = Shapes.Order(order);
			reply["date"] = now;
			reply["date_tz"] = company.Timezone;
			return Reply.Ok(reply);
		}

		/// <summary>#28 GET mrt/call-my-driver-for-order/{id} and #29 GET mrt/call-my-traveler-for-order/{id}.</summary>
		public static Reply PrepareCall(Call call, bool toDriver)
		{
			Order order = Store.Order(call.Id);
			if (order == null || call.User.IsDriver == toDriver || !IsParty(call.User, order) || order.DriverId == null)
				return Reply.Error(403, 0);
			Console.WriteLine("Trips.PrepareCall masked call for order " + order.Id + " from " + call.User.Role + " " + call.User.Id + " to " + (toDriver ? "driver " + order.DriverId : "traveler " + order.TravelerId));
			return Reply.Ok();
		}

		#endregion

		#region Validation and payment

		private static readonly Dictionary<string, string> ValidationPrices = new Dictionary<string, string>
		{
			{ "distance_price_day", "distance_day" }, { "distance_price_night", "distance_night" },
			{ "overtime_price_day", "duration_day" }, { "overtime_price_night", "duration_night" },
			{ "toll_price", "toll" }, { "wait_price", "waiting" }, { "surcharge", "surcharge" }, { "discount", "discount" },
			{ "total_price", "total" }, { "forfait_price_base", "forfait_base" }, { "forfait_price_surcharge", "forfait_extra" },
			{ "promo_code_discount", "discount_promo_code" },
		};

		private static int Seconds(JsonObject b, string key)
		{
			return (int)Math.Round(J.Num(b, key) ?? 0);
		}

		/// <summary>#18 POST trips/validated/by-driver/{id}: the driver's figures; the order goes to 6.</summary>
		public static Reply DriverValidation(Call call)
		{
			Order order = Store.Order(call.Id);
			if (order == null || !call.User.IsDriver || order.DriverId != call.User.Id)
				return Reply.Error(403, 0);
			Company company = Store.Company(order.CompanyCode);
			JsonObject b = call.Body;
			bool alreadyClosed = StatusIn(order, 7, 9, 10, 12) && order.ValidationDriverDate != null;
			if (!alreadyClosed)
			{
				if (!StatusIn(order, 4, 5, 6))
					return Reply.Error(403, 0);
				if ((J.Num(b, "total_price") ?? 0) < 0)
					return Reply.Error(400, 0);
				order.DistanceDay = J.Int(b, "distance_day") ?? 0;
				order.DistanceDayMeasured = J.Int(b, "distance_day_measured") ?? 0;
				order.DistanceNight = J.Int(b, "distance_night") ?? 0;
				order.DistanceNightMeasured = J.Int(b, "distance_night_measured") ?? 0;
				order.DurationDay = Seconds(b, "duration_day");
				order.DurationDayMeasured = Seconds(b, "duration_day_measured");
				order.DurationNight = Seconds(b, "duration_night");
				order.DurationNightMeasured = Seconds(b, "duration_night_measured");
				order.WaitDuration = Seconds(b, "wait_time");
				order.WaitDurationMeasured = Seconds(b, "wait_time_measured");
				foreach (KeyValuePair<string, string> entry in ValidationPrices)
					order.Price[entry.Value] = J.Round2(J.Num(b, entry.Key) ?? 0);
				order.ForfaitExtraDistance = J.Int(b, "forfait_distance_extra") ?? 0;
				order.PromoCodeApplied = J.Bool(b, "promo_code_applied") ?? false;
				int date = J.Int(b, "date") ?? Store.Now();
				order.StartReal = J.Int(b, "start_date") ?? order.StartReal;
				order.EndReal = J.Int(b, "end_date") ?? order.EndReal ?? date;
				order.ValidationDriverDate = date;
				order.ValidationDriverNumber++;
				order.Status = "6";
				Console.WriteLine("Trips.DriverValidation order " + order.Id + " #" + order.ValidationDriverNumber + " total " + order.Price["total"]);
			}
			return Reply.Ok(new JsonObject
			{
				["order"] = Shapes.Order(order),
				["date"] = order.ValidationDriverDate,
				["date_tz"] = company.Timezone,
				["start_date"] = order.StartReal,
				["start_date_tz"] = company.Timezone,
				["end_date"] = order.EndReal,
				["end_date_tz"] = company.Timezone,
			});
		}

		/// <summary>
		/// #19 POST trips/validated/by-traveler/{id} and #20 .../by-driver/for-traveler/{id}: 9 when
		/// contested, otherwise 7 and the card payment, giving 10 (paid) or 12 (payment error).
		/// </summary>
		public static Reply TravelerValidation(Call call, bool viaDriver)
		{
			Order order = Store.Order(call.Id);
			if (order == null || call.User.IsDriver != viaDriver || !IsParty(call.User, order))
				return Reply.Error(403, 0);
			Company company = Store.Company(order.CompanyCode);
			var reply = new JsonObject();
			if (!StatusIn(order, 7, 9, 10, 12))
			{
				if (order.Status != "6")
					return Reply.Error(403, 0);
				bool problem = J.Bool(call.Body, "problem") ?? false;
				order.ValidationTravelerDate = J.Int(call.Body, "date") ?? Store.Now();
				order.ValidationTravelerComment = J.Str(call.Body, "comment");
				if (problem)
				{
					order.Status = "9";
				}
				else
				{
					order.Status = "7";
					double amount = order.Price.ContainsKey("total") ? order.Price["total"] : order.PriceEstimated;
					bool paid = amount <= 0 || Charge(order, amount);
					order.Status = paid ? "10" : "12";
					order.PaymentStatus = amount <= 0 ? 5 : (paid ? 1 : -1);
					reply["payment_success"] = paid;
				}
				Console.WriteLine("Trips.TravelerValidation order " + order.Id + (viaDriver ? " via driver" : string.Empty) + " -> " + order.Status);
			}
			else if (order.Status == "10" || order.Status == "12")
			{
				reply["payment_success"] = order.Status == "10";
			}
			reply["order"] = Shapes.Order(order);
			reply["date"] = order.ValidationTravelerDate;
			reply["date_tz"] = company.Timezone;
			return Reply.Ok(reply);
		}

		/// <summary>#21 POST trips/payment/alternate/{id}: paid another way (10, payment 3) or not paid (12, payment 5).</summary>
		public static Reply AlternatePayment(Call call)
		{
			Order order = Store.Order(call.Id);
			if (order == null || !call.User.IsDriver || order.DriverId != call.User.Id)
				return Reply.Error(403, 0);
			bool? payment = J.Bool(call.Body, "payment");
			if (payment == null)
				return Reply.Error(400, 0);
			bool repeated = (order.Status == "10" && order.PaymentStatus == 3) || (order.Status == "12" && order.PaymentStatus == 5);
			if (!repeated)
			{
				if (!StatusIn(order, 6, 7, 12))
					return Reply.Error(403, 0);
				order.Status = payment.Value ? "10" : "12";
				order.PaymentStatus = payment.Value ? 3 : 5;
				Console.WriteLine("Trips.AlternatePayment order " + order.Id + " -> " + order.Status);
			}
			return Reply.Ok(new JsonObject { ["order"] = Shapes.Order(order) });
		}

		#endregion

		#region Cancellation

		/// <summary>#22 POST trips/booked/{id}/cancellation-fees. 403 + code 302 once the trip has started.</summary>
		public static Reply CancellationFees(Call call)
		{
			Order order = Store.Order(call.Id);
			if (order == null || call.User.IsDriver || order.TravelerId != call.User.Id)
				return Reply.Error(403, 0);
			if (!StatusIn(order, 0, 1, 2, 3))
				return Reply.Error(403, 302);
			return Reply.Ok(new JsonObject { ["fee"] = CancellationFee(order) });
		}

		/// <summary>#23 POST trips/booked/cancel/{id}. 403 + code 302 once the trip has started.</summary>
		public static Reply CancelOrder(Call call)
		{
			Order order = Store.Order(call.Id);
			if (order == null || call.User.IsDriver || order.TravelerId != call.User.Id)
				return Reply.Error(403, 0);
			if (!StatusIn(order, 0, 1, 2, 3))
				return Reply.Error(403, 302);
			bool paid = Cancel(order, 3, CancellationFee(order));
			return Reply.Ok(new JsonObject { ["order"] = Shapes.Order(order), ["payment_success"] = paid });
		}

		#endregion

		#region Update

		private static JsonObject PropositionJson(Proposition p, Order order, bool withVehicle)
		{
			Company company = Store.Company(order.CompanyCode);
			var o = new JsonObject
			{
				["proposition_id"] = p.Id,
				["trip"] = Shapes.Order(order),
				["pickup_delay"] = p.PickupDelay,
				["pickup_time"] = order.Reserved ?? (p.DriverAnsweredAt ?? p.OfferedAt) + p.PickupDelay,
				["pickup_time_tz"] = company.Timezone,
				["estimated_price"] = order.PriceEstimated,
				["promo_code"] = new JsonObject { ["applied"] = order.PromoCodeApplied, ["total_before_discount"] = order.PriceBeforeDiscount },
			};
			if (withVehicle)
				o["vehicle"] = Shapes.Category(company, company.Category(p.CategoryId));
			return o;
		}

		/// <summary>#27 POST update: what each side must know, section by section.</summary>
		public static Reply Update(Call call)
		{
			Account user = call.User;
			JsonObject b = call.Body;
			var submitted = new JsonObject();
			var actual = new JsonObject();

			foreach (string key in new[] { "order", "running_order", "next_order" })
			{
				int? id = J.Int(b, key);
				Order o = id == null ? null : Store.Order(id.Value);
				if (o != null && IsParty(user, o))
					submitted[key] = Shapes.Order(o);
			}

			var known = new HashSet<int>(J.Arr(b, "passed_orders").Where(n => n != null && n.GetValueKind() == JsonValueKind.Number).Select(n => (int)Math.Round(n.GetValue<double>())));
			List<Order> mine = Store.Orders.Where(o => IsParty(user, o)).OrderBy(o => o.Id).ToList();
			var reservations = new JsonArray();
			var passed = new JsonArray();
			List<Order> running;

			if (!J.Has(b, "order") || J.Has(b, "profile"))
			{
				if (user.IsDriver)
				{
					actual["driver_profile"] = Shapes.Driver(user, true);
					running = mine.Where(IsDriverRunning).OrderBy(o => o.DriverAffectationDate ?? o.Date).ToList();
					if (running.Count > 0) actual["running_order"] = Shapes.Order(running[0]);
					if (running.Count > 1) actual["next_order"] = Shapes.Order(running[1]);
					running = running.Take(2).ToList();
				}
				else
				{
					actual["traveler_profile"] = Shapes.Traveler(user, true);
					running = mine.Where(IsTravelerRunning).OrderByDescending(o => o.Date).Take(1).ToList();
					if (running.Count > 0) actual["running_order"] = Shapes.Order(running[0]);
				}
				foreach (Order o in mine)
				{
					if (running.Contains(o))
						continue;
					if (IsUpcomingReservation(o))
						reservations.Add(Shapes.Order(o));
					else if (!(known.Contains(o.Id) && StatusIn(o, 10, 11)))
						passed.Add(Shapes.Order(o));
				}
				actual["reservations"] = reservations;
				actual["passed_orders"] = passed;

				if (user.IsDriver)
				{
					Proposition offer = Store.Propositions.FirstOrDefault(p => p.DriverId == user.Id && p.State == PropositionState.Offered);
					if (offer != null)
						actual["pending_response"] = PropositionJson(offer, Store.Order(offer.OrderId), false);
					submitted["pending_response"] = offer != null;
				}
				else
				{
					Proposition confirmation = Store.Propositions.FirstOrDefault(p => p.State == PropositionState.AcceptedByDriver && Store.Order(p.OrderId).TravelerId == user.Id);
					if (confirmation != null)
						actual["pending_confirmation"] = PropositionJson(confirmation, Store.Order(confirmation.OrderId), true);
					Order toValidate = mine.LastOrDefault(o => o.Status == "6");
					if (toValidate != null)
						actual["pending_validation"] = new JsonObject { ["trip"] = Shapes.Order(toValidate) };
					submitted["pending_confirmation"] = confirmation != null;
					submitted["pending_validation"] = toValidate != null;
				}
			}
			return Reply.Ok(new JsonObject { ["submitted"] = submitted, ["actual"] = actual });
		}

		#endregion
	}

	/// <summary>
	/// Offers waiting orders to available drivers one at a time, and ends unanswered offers and
	/// confirmations. Runs after every request and on a timer, under the store lock.
	/// </summary>
	public static class Dispatch
	{
		public static void Run()
		{
			int now = Store.Now();
			foreach (Proposition p in Store.Propositions)
			{
				if (p.State == PropositionState.Offered && now - p.OfferedAt > Store.DriverAnswerSeconds + Store.AnswerGraceSeconds)
				{
					p.State = PropositionState.DriverTimeout;
					Console.WriteLine("Dispatch proposition " + p.Id + " unanswered by driver " + p.DriverId);
				}
				else if (p.State == PropositionState.AcceptedByDriver && now - p.DriverAnsweredAt.Value > Store.TravelerAnswerSeconds + Store.AnswerGraceSeconds)
				{
					p.State = PropositionState.TravelerTimeout;
					Console.WriteLine("Dispatch proposition " + p.Id + " not confirmed by the traveler");
					Trips.Cancel(Store.Order(p.OrderId), 2, 0);
				}
			}

			foreach (Order order in Store.Orders.Where(o => o.Status == "0" && o.DriverId == null).ToList())
			{
				if (Store.Propositions.Any(p => p.OrderId == order.Id && (p.State == PropositionState.Offered || p.State == PropositionState.AcceptedByDriver)))
					continue;
				int deadline = order.IsReservation ? order.Reserved.Value : order.Date + Store.DispatchWindowSeconds;
				if (now > deadline)
				{
					Console.WriteLine("Dispatch no driver found for order " + order.Id);
					Trips.Cancel(order, 1, 0);
					continue;
				}
				if (order.IsReservation && order.Reserved.Value - now > Store.ReservationDispatchLeadSeconds)
					continue;
				Account driver = Candidate(order);
				if (driver == null)
					continue;
				var proposition = new Proposition
				{
					Id = Store.NextPropositionId++,
					OrderId = order.Id,
					DriverId = driver.Id,
					CategoryId = driver.CarCategoryId,
					State = PropositionState.Offered,
					OfferedAt = now,
					PickupDelay = Trips.PickupDelay(driver, order),
				};
				Store.Propositions.Add(proposition);
				Console.WriteLine("Dispatch order " + order.Id + " offered to driver " + driver.Id + " as proposition " + proposition.Id);
			}
		}

		/// <summary>
		/// An available driver of the company, not already asked for this order, with no offer in
		/// progress and (for an immediate order) no trip running, whose car takes the passengers and
		/// luggage: the requested category first, then the nearest.
		/// </summary>
		private static Account Candidate(Order order)
		{
			Company company = Store.Company(order.CompanyCode);
			return Store.Accounts
				.Where(d => d.IsDriver && d.Available && d.CompanyCode == order.CompanyCode)
				.Where(d => !Store.Propositions.Any(p => p.DriverId == d.Id && (p.OrderId == order.Id || p.State == PropositionState.Offered || p.State == PropositionState.AcceptedByDriver)))
				.Where(d => order.IsReservation || !Store.Orders.Any(o => o.DriverId == d.Id && Trips.IsDriverRunning(o)))
				.Where(d =>
				{
					VehicleCategory c = company.Category(d.CarCategoryId);
					return c != null && c.PassengersMax >= order.Passengers && c.LuggageMax >= order.Luggage;
				})
				.OrderBy(d => d.CarCategoryId == order.RequestedCategoryId ? 0 : 1)
				.ThenBy(d => Trips.PickupDelay(d, order))
				.FirstOrDefault();
		}
	}
}
