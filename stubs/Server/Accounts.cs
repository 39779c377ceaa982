// Replacement booking server: sessions, accounts, profiles, passwords, phone confirmation, payment cards, pictures, company parameters and personal addresses.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Server
{
	public static class Accounts
	{
		private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

		#region Sessions and accounts

		/// <summary>#1 POST sessions. 401 with code 201 (no such e-mail) or 202 (wrong password); 400 with the companies when ambiguous.</summary>
		public static Reply Login(Call call)
		{
			string email = J.Str(call.Body, "email")?.Trim();
			string pwd = J.Str(call.Body, "pwd");
			string code = J.Str(call.Body, "transportation_company");

			var matches = Store.Accounts.Where(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)).ToList();
			if (code != null)
				matches = matches.Where(a => a.CompanyCode == code).ToList();
			if (matches.Count == 0)
				return Reply.Error(401, 201);
			matches = matches.Where(a => a.Password == pwd).ToList();
			if (matches.Count == 0)
				return Reply.Error(401, 202);
			var codes = matches.Select(a => a.CompanyCode).Distinct().ToList();
			if (codes.Count > 1)
			{
				var list = new JsonArray();
				foreach (string c in codes)
					list.Add(new JsonObject { ["code"] = c, ["nom"] = Store.Company(c)?.Name });
				return new Reply { Status = 400, Payload = new JsonObject { ["transportation_companies"] = list } };
			}

			Account account = matches[0];
			Company company = Store.Company(account.CompanyCode);
			var routingAvoid = new JsonArray();
			foreach (string a in company.RoutingAvoid)
				routingAvoid.Add(a);
			var placeTypes = new JsonArray();
			foreach (PlaceType t in company.PlaceTypes)
				placeTypes.Add(Shapes.PlaceType(t));
			var places = new JsonArray();
			foreach (Place p in company.Places)
				places.Add(Shapes.Place(p));
			return Reply.Ok(new JsonObject
			{
				["token"] = Api.IssueToken(account),
				["user_type"] = account.Role,
				["tcompany"] = new JsonObject
				{
					["name"] = company.Name,
					["logo"] = company.Logo,
					["requires_credit_card"] = company.RequiresCreditCard,
					["accepts_real_time_order"] = company.AcceptsRealTimeOrder,
					["delay_minimum_reservation"] = company.DelayMinimumReservation,
					["timezone"] = company.Timezone,
					["titre_message_voyageur"] = company.TravelerMessageTitle,
					["texte_message_voyageur"] = company.TravelerMessageText,
					["message_voyageur_actif"] = company.TravelerMessageActive,
					["titre_message_chauffeur"] = company.DriverMessageTitle,
					["texte_message_chauffeur"] = company.DriverMessageText,
					["message_chauffeur_actif"] = company.DriverMessageActive,
					["routing_avoid"] = routingAvoid,
				},
				["place_types"] = placeTypes,
				["places"] = places,
			});
		}

		/// <summary>#2 POST travelers/accounts. Codes 201 unknown company, 202 e-mail taken, 203 invalid e-mail.</summary>
		public static Reply Signup(Call call)
		{
			string code = J.Str(call.Body, "transportation_company");
			string email = J.Str(call.Body, "email")?.Trim();
			string pwd = J.Str(call.Body, "pwd");
			Company company = Store.Company(code);
			if (company == null)
				return Reply.Error(400, 201);
			if (email == null || !EmailPattern.IsMatch(email))
				return Reply.Error(400, 203);
			if (Store.Accounts.Any(a => a.CompanyCode == code && string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
				return Reply.Error(400, 202);
			if (string.IsNullOrEmpty(pwd))
				return Reply.Error(400, 0);

			var traveler = new Account
			{
				Id = Store.NextAccountId++,
				Role = "traveler",
				CompanyCode = code,
				Email = email,
				Password = pwd,
				Title = J.Int(call.Body, "title"),
				Firstname = J.Str(call.Body, "firstname"),
				Lastname = J.Str(call.Body, "lastname"),
				Phone = J.Str(call.Body, "phonenumber"),
				PhoneCountry = J.Str(call.Body, "phonenumber_country"),
				Birthdate = J.Int(call.Body, "birthdate"),
				Nationality = J.Str(call.Body, "nationality"),
				Country = J.Str(call.Body, "country"),
			};
			Store.Accounts.Add(traveler);
			Console.WriteLine("Accounts.Signup traveler " + traveler.Id + " " + traveler.Email);
			return Reply.Ok();
		}

		/// <summary>#3 POST phonenumbers/confirmations/send. No SMS here: the code is printed on the console.</summary>
		public static Reply SendPhoneCode(Call call)
		{
			string phone = J.Str(call.Body, "phonenumber");
			if (string.IsNullOrWhiteSpace(phone))
				return Reply.Error(400, 0);
			call.User.PendingPhone = phone;
			call.User.PendingPhoneCountry = J.Str(call.Body, "phonenumber_country");
			call.User.PendingPhoneCode = Store.NewCode(4);
			Console.WriteLine("SMS to " + phone + " (" + call.User.PendingPhoneCountry + "): confirmation code " + call.User.PendingPhoneCode);
			return Reply.Ok();
		}

		/// <summary>#4 POST phonenumbers/confirmations/submit. Code 201 when it does not match.</summary>
		public static Reply SubmitPhoneCode(Call call)
		{
			string code = J.Str(call.Body, "code")?.Trim();
			Account user = call.User;
			if (user.PendingPhoneCode == null || code != user.PendingPhoneCode)
				return Reply.Error(400, 201);
			user.Phone = user.PendingPhone;
			if (user.PendingPhoneCountry != null)
				user.PhoneCountry = user.PendingPhoneCountry;
			user.PhoneConfirmed = true;
			user.PendingPhoneCode = null;
			user.PendingPhone = null;
			user.PendingPhoneCountry = null;
			return Reply.Ok();
		}

		#endregion

		#region Payment card

		private static bool Luhn(string digits)
		{
			int sum = 0;
			bool twice = false;
			for (int i = digits.Length - 1; i >= 0; i--)
			{
				int d = digits[i] - '0';
				if (twice)
				{
					d *= 2;
					if (d > 9) d -= 9;
				}
				sum += d;
				twice = !twice;
			}
			return sum % 10 == 0;
		}

		private static string Brand(string digits)
		{
			if (digits.StartsWith("4"))
				return "VISA";
			int two = int.Parse(digits.Substring(0, 2));
			int four = int.Parse(digits.Substring(0, 4));
			if ((two >= 51 && two <= 55) || (four >= 2221 && four <= 2720))
				return "MASTERCARD";
			return null;
		}

		public static bool CardIsValidNow(Account traveler)
		{
			if (!traveler.HasCard)
				return false;
			DateTime now = DateTime.UtcNow;
			return traveler.CardExpirationYear > now.Year || (traveler.CardExpirationYear == now.Year && traveler.CardExpirationMonth >= now.Month);
		}

		/// <summary>
		/// #5 POST travelers/accounts/payments. 105101 malformed number, 105202 failed checksum,
		/// 105203 bad or past expiry, 105204 CVV not 3 digits, 8002 network not accepted,
		/// 8003 card registered to another account.
		/// </summary>
		public static Reply SetPayment(Call call)
		{
			if (call.User.IsDriver)
				return Reply.Error(403, 0);
			string number = (J.Str(call.Body, "card_number") ?? string.Empty).Replace(" ", string.Empty);
			string expiration = J.Str(call.Body, "card_expiration") ?? string.Empty;
			string cvx = J.Str(call.Body, "card_cvx") ?? string.Empty;

			if (number.Length < 12 || number.Length > 19 || !number.All(char.IsAsciiDigit))
				return Reply.Error(400, 105101);
			if (!Luhn(number))
				return Reply.Error(400, 105202);
			if (expiration.Length != 4 || !expiration.All(char.IsAsciiDigit))
				return Reply.Error(400, 105203);
			int month = int.Parse(expiration.Substring(0, 2));
			int year = 2000 + int.Parse(expiration.Substring(2, 2));
			DateTime now = DateTime.UtcNow;
			if (month < 1 || month > 12 || year < now.Year || (year == now.Year && month < now.Month))
				return Reply.Error(400, 105203);
			if (cvx.Length != 3 || !cvx.All(char.IsAsciiDigit))
				return Reply.Error(400, 105204);
			string brand = Brand(number);
			if (brand == null)
				return Reply.Error(402, 8002);
			if (Store.Accounts.Any(a => a != call.User && a.CardNumber == number))
				return Reply.Error(402, 8003);

			call.User.CardNumber = number;
			call.User.CardBrand = brand;
			call.User.CardExpirationMonth = month;
			call.User.CardExpirationYear = year;
			return Reply.Ok(new JsonObject
			{
				["payment"] = new JsonObject { ["brand"] = brand },
				["traveler"] = Shapes.Traveler(call.User, true),
			});
		}

		/// <summary>#6 DELETE travelers/accounts/payments.</summary>
		public static Reply DeletePayment(Call call)
		{
			if (call.User.IsDriver)
				return Reply.Error(403, 0);
			call.User.CardNumber = null;
			call.User.CardBrand = null;
			return Reply.Ok();
		}

		#endregion

		#region Profile, password, GCM

		private static void ApplyProfile(Account user, JsonObject body)
		{
			int? title = J.Int(body, "title");
			if (title != null) user.Title = title;
			string lastname = J.Str(body, "lastname");
			if (lastname != null) user.Lastname = lastname;
			string firstname = J.Str(body, "firstname");
			if (firstname != null) user.Firstname = firstname;
			string phone = J.Str(body, "phonenumber");
			string country = J.Str(body, "phonenumber_country");
			bool? confirmed = J.Bool(body, "phonenumber_confirmed");
			bool phoneChanged = (phone != null && phone != user.Phone) || (country != null && country != user.PhoneCountry);
			if (phone != null) user.Phone = phone;
			if (country != null) user.PhoneCountry = country;
			if (confirmed != null)
				user.PhoneConfirmed = confirmed.Value;
			else if (phoneChanged)
				user.PhoneConfirmed = false;
		}

		/// <summary>#7 POST travelers/profiles.</summary>
		public static Reply SetTravelerProfile(Call call)
		{
			if (call.User.IsDriver)
				return Reply.Error(403, 0);
			ApplyProfile(call.User, call.Body);
			return Reply.Ok(new JsonObject { ["traveler"] = Shapes.Traveler(call.User, true) });
		}

		/// <summary>#8 POST drivers/profiles.</summary>
		public static Reply SetDriverProfile(Call call)
		{
			if (!call.User.IsDriver)
				return Reply.Error(403, 0);
			ApplyProfile(call.User, call.Body);
			return Reply.Ok(new JsonObject { ["driver"] = Shapes.Driver(call.User, true) });
		}

		/// <summary>#9 POST passwords. Code 201 when the current password is wrong.</summary>
		public static Reply ChangePassword(Call call)
		{
			string current = J.Str(call.Body, "current");
			string fresh = J.Str(call.Body, "new");
			if (current != call.User.Password)
				return Reply.Error(400, 201);
			if (string.IsNullOrEmpty(fresh))
				return Reply.Error(400, 0);
			call.User.Password = fresh;
			return Reply.Ok();
		}

		/// <summary>#10 POST gcm-registration-id.</summary>
		public static Reply SetGcmRegistrationId(Call call)
		{
			string id = J.Str(call.Body, "registration_id");
			if (string.IsNullOrWhiteSpace(id))
				return Reply.Error(400, 0);
			call.User.GcmRegistrationId = id;
			return Reply.Ok();
		}

		#endregion

		#region Pictures

		private static string ImageType(byte[] data)
		{
			if (data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8)
				return "image/jpeg";
			if (data.Length > 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
				return "image/png";
			return "application/octet-stream";
		}

		private static Reply Picture(Account account)
		{
			if (account?.Picture == null)
				return Reply.Bytes(404, null, null);
			return Reply.Bytes(200, account.Picture, ImageType(account.Picture));
		}

		/// <summary>#11 POST pictures: the body is the raw image.</summary>
		public static Reply SetPicture(Call call)
		{
			if (call.RawBody.Length == 0)
				return Reply.Error(400, 0);
			call.User.Picture = call.RawBody;
			return Reply.Ok();
		}

		/// <summary>#12 GET pictures: raw bytes, 404 when none.</summary>
		public static Reply GetPicture(Call call)
		{
			return Picture(call.User);
		}

		/// <summary>#13 GET pictures/drivers/{id} and #14 GET pictures/travelers/{id}.</summary>
		public static Reply GetPictureOf(Call call, string role)
		{
			Account account = Store.Account(call.Id);
			if (account == null || account.Role != role || account.CompanyCode != call.User.CompanyCode)
				return Reply.Bytes(404, null, null);
			return Picture(account);
		}

		#endregion

		#region Company parameters

		/// <summary>#30 GET transporteur/{code}/parameters.</summary>
		public static Reply Parameters(Call call)
		{
			Company company = Store.Company(call.Context.Request.RouteValues["code"]?.ToString());
			if (company == null)
				return Reply.Error(404, 404);
			return Reply.Ok(new JsonObject
			{
				["parameters"] = new JsonObject { ["is_plateform"] = company.IsPlateform, ["driver_signup_url"] = company.DriverSignupUrl },
			});
		}

		#endregion

		#region Personal addresses

		private static JsonObject Address(PersonalAddress a)
		{
			return new JsonObject
			{
				["id"] = a.Id,
				["name"] = a.Name,
				["street"] = a.Street,
				["street_number"] = a.StreetNumber,
				["city"] = a.City,
				["postal_code"] = a.PostalCode,
				["country"] = a.Country,
				["latitude"] = a.Latitude,
				["longitude"] = a.Longitude,
				["google_place_id"] = a.GooglePlaceId,
			};
		}

		private static void ApplyAddress(PersonalAddress a, JsonObject body)
		{
			a.Name = J.Str(body, "nom");
			a.Street = J.Str(body, "rue");
			a.StreetNumber = J.Str(body, "numero_rue");
			a.City = J.Str(body, "ville");
			a.PostalCode = J.Str(body, "code_postal");
			a.Country = J.Str(body, "pays");
			a.Latitude = J.Num(body, "latitude");
			a.Longitude = J.Num(body, "longitude");
			a.GooglePlaceId = J.Str(body, "google_place_id");
		}

		/// <summary>#31 GET personal-addresses.</summary>
		public static Reply GetAddresses(Call call)
		{
			var list = new JsonArray();
			foreach (PersonalAddress a in call.User.Addresses)
				list.Add(Address(a));
			return Reply.Ok(new JsonObject { ["traveler_addresses"] = list });
		}

		/// <summary>#32 POST personal-addresses.</summary>
		public static Reply AddAddress(Call call)
		{
			var address = new PersonalAddress { Id = Store.NextAddressId++ };
			ApplyAddress(address, call.Body);
			call.User.Addresses.Add(address);
			return Reply.Ok(Address(address));
		}

		/// <summary>#33 PUT personal-addresses/{id}.</summary>
		public static Reply UpdateAddress(Call call)
		{
			PersonalAddress address = call.User.Addresses.FirstOrDefault(a => a.Id == call.Id);
			if (address == null)
				return Reply.Error(404, 404);
			ApplyAddress(address, call.Body);
			return Reply.Ok(Address(address));
		}

		/// <summary>#34 DELETE personal-addresses/{id}.</summary>
		public static Reply DeleteAddress(Call call)
		{
			PersonalAddress address = call.User.Addresses.FirstOrDefault(a => a.Id == call.Id);
			if (address == null)
				return Reply.Error(404, 404);
			call.User.Addresses.Remove(address);
			return Reply.Ok();
		}

		#endregion
	}
}
