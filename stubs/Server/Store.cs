// Replacement booking server: its in-memory state (companies, accounts, orders, propositions), seeded from seed.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Server
{
	public class PromoCode
	{
		public string Code;
		public int DiscountType;
		public double DiscountAbsoluteValue;
		public double DiscountProportionalValue;
		public bool ApplicableWhenNotForfait;
	}

	public class VehicleCategory
	{
		public int Id;
		public string Name;
		public int TypeId;
		public int PassengersMax;
		public int LuggageMax;
		public double CancellationFee;
		public JsonObject Day;
		public JsonObject Night;
		public JsonObject Forfait;
	}

	public class Place
	{
		public int Id;
		public string Name;
		public int TypeId;
		public string GooglePlaceId;
	}

	public class PlaceType
	{
		public int Id;
		public string Name;
	}

	public class Company
	{
		public string Code;
		public string Name;
		public string Logo;
		public bool RequiresCreditCard;
		public bool AcceptsRealTimeOrder;
		public int DelayMinimumReservation;
		public int Timezone;
		public string TravelerMessageTitle;
		public string TravelerMessageText;
		public bool TravelerMessageActive;
		public string DriverMessageTitle;
		public string DriverMessageText;
		public bool DriverMessageActive;
		public List<string> RoutingAvoid = new List<string>();
		public bool IsPlateform;
		public string DriverSignupUrl;
		public string NightStart;
		public string NightEnd;
		public int FreeSecondsAfterAffectation;
		public int ReservationFreeBeforeSeconds;
		public List<PromoCode> PromoCodes = new List<PromoCode>();
		public List<VehicleCategory> Categories = new List<VehicleCategory>();
		public List<PlaceType> PlaceTypes = new List<PlaceType>();
		public List<Place> Places = new List<Place>();

		public VehicleCategory Category(int? id)
		{
			return Categories.FirstOrDefault(c => c.Id == id);
		}

		public PromoCode Promo(string code)
		{
			if (string.IsNullOrWhiteSpace(code))
				return null;
			return PromoCodes.FirstOrDefault(p => string.Equals(p.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
		}
	}

	/// <summary>A Google-style address of the Maps replacement.</summary>
	public class MapAddress
	{
		public string PlaceId;
		public string Name;
		public string StreetNumber;
		public string Route;
		public string Locality;
		public string PostalCode;
		public string Country;
		public double Latitude;
		public double Longitude;
		public List<string> Types = new List<string>();
	}

	public class PersonalAddress
	{
		public int Id;
		public string Name;
		public string Street;
		public string StreetNumber;
		public string City;
		public string PostalCode;
		public string Country;
		public double? Latitude;
		public double? Longitude;
		public string GooglePlaceId;
	}

	public class Account
	{
		public int Id;
		public string Role;
		public string CompanyCode;
		public string Email;
		public string Password;
		public int? Title;
		public string Firstname;
		public string Lastname;
		public string Nickname;
		public string Phone;
		public string PhoneCountry;
		public bool PhoneConfirmed;
		public int? Birthdate;
		public string Nationality;
		public string Country;
		public byte[] Picture;
		public string GcmRegistrationId;

		public string PendingPhoneCode;
		public string PendingPhone;
		public string PendingPhoneCountry;

		public string CardNumber;
		public string CardBrand;
		public int CardExpirationMonth;
		public int CardExpirationYear;

		public List<PersonalAddress> Addresses = new List<PersonalAddress>();

		// Drivers only
		public int CarCategoryId;
		public string CarBrand;
		public string CarModel;
		public string CarPlate;
		public string CarColor;
		public bool Available;
		public double? PositionLatitude;
		public double? PositionLongitude;
		public int? PositionDate;

		public bool IsDriver { get { return Role == "driver"; } }
		public bool HasCard { get { return CardNumber != null; } }
	}

	public enum PropositionState { Offered, AcceptedByDriver, Confirmed, RefusedByDriver, DriverTimeout, Withdrawn, RefusedByTraveler, TravelerTimeout }

	public class Proposition
	{
		public int Id;
		public int OrderId;
		public int DriverId;
		public int CategoryId;
		public PropositionState State;
		public int OfferedAt;
		public int? DriverAnsweredAt;
		public int PickupDelay;
	}

	public class Order
	{
		public int Id;
		public string CompanyCode;
		public int TravelerId;
		public int? DriverId;
		public string Status = "0";
		public int PaymentStatus = 0;
		public bool PaidByCard;
		public int? CancellationCause;
		public int Date;
		public int? DriverAffectationDate;
		public int? Reserved;
		public int? Promised;
		public int? StartReal;
		public int? EndReal;
		public int? WaitStartReal;

		public string StartLabel, StartNumber, StartRoad, StartPostcode, StartCity, StartCountry;
		public double StartLatitude, StartLongitude;
		public int? StartPlaceId;
		public string EndLabel, EndNumber, EndRoad, EndPostcode, EndCity, EndCountry;
		public double EndLatitude, EndLongitude;
		public int? EndPlaceId;

		public int Passengers;
		public int Luggage;
		public string Geometry;
		public int DistanceEstimated;
		public int DurationEstimated;
		public double PriceEstimated;
		public double? TollEstimated;
		public int RequestedCategoryId;
		public int CategoryId;
		public PromoCode PromoCode;
		public bool PromoCodeApplied;
		public double PriceBeforeDiscount;

		public string ValidationCode;
		public string ValidationCodeDriver;

		// Figures of the driver's validation (#18)
		public int? ValidationDriverDate;
		public int ValidationDriverNumber;
		public int DistanceDay, DistanceDayMeasured, DistanceNight, DistanceNightMeasured;
		public int DurationDay, DurationDayMeasured, DurationNight, DurationNightMeasured;
		public int? WaitDuration, WaitDurationMeasured;
		public Dictionary<string, double> Price = new Dictionary<string, double>();
		public int? ForfaitExtraDistance;

		public int? ValidationTravelerDate;
		public string ValidationTravelerComment;

		public bool IsReservation { get { return Reserved != null; } }
	}

	public static class Store
	{
		public static readonly object Lock = new object();

		public static double AverageSpeedKmh = 30;
		public static int DriverAnswerSeconds = 60;
		public static int TravelerAnswerSeconds = 180;
		public static int AnswerGraceSeconds = 5;
		public static int DispatchWindowSeconds = 300;
		public static int ReservationDispatchLeadSeconds = 7200;
		public static int DefaultPickupDelaySeconds = 600;
		public static int TokenLifetimeSeconds = 2592000;

		public static List<Company> Companies = new List<Company>();
		public static List<MapAddress> MapAddresses = new List<MapAddress>();
		public static List<Account> Accounts = new List<Account>();
		public static List<Order> Orders = new List<Order>();
		public static List<Proposition> Propositions = new List<Proposition>();

		public static int NextAccountId = 101;
		public static int NextOrderId = 1001;
		public static int NextPropositionId = 5001;
		public static int NextAddressId = 1;

		private static readonly Random Rng = new Random();

		public static int Now()
		{
			return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}

		public static string NewCode(int digits)
		{
			string code = string.Empty;
			for (int i = 0; i < digits; i++)
				code += Rng.Next(0, 10).ToString();
			return code;
		}

		public static Company Company(string code)
		{
			return Companies.FirstOrDefault(c => c.Code == code);
		}

		public static Account Account(int? id)
		{
			return Accounts.FirstOrDefault(a => a.Id == id);
		}

		public static Order Order(int id)
		{
			return Orders.FirstOrDefault(o => o.Id == id);
		}

		public static MapAddress MapAddress(string placeId)
		{
			return MapAddresses.FirstOrDefault(a => a.PlaceId == placeId);
		}

		#region Seed

		public static void Load(string path)
		{
			var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
			JsonObject root = JsonNode.Parse(File.ReadAllText(path), null, options).AsObject();

			JsonObject settings = J.Obj(root, "settings") ?? new JsonObject();
			AverageSpeedKmh = J.Num(settings, "average_speed_kmh") ?? AverageSpeedKmh;
			DriverAnswerSeconds = J.Int(settings, "driver_answer_seconds") ?? DriverAnswerSeconds;
			TravelerAnswerSeconds = J.Int(settings, "traveler_answer_seconds") ?? TravelerAnswerSeconds;
			AnswerGraceSeconds = J.Int(settings, "answer_grace_seconds") ?? AnswerGraceSeconds;
			DispatchWindowSeconds = J.Int(settings, "dispatch_window_seconds") ?? DispatchWindowSeconds;
			ReservationDispatchLeadSeconds = J.Int(settings, "reservation_dispatch_lead_seconds") ?? ReservationDispatchLeadSeconds;
			DefaultPickupDelaySeconds = J.Int(settings, "default_pickup_delay_seconds") ?? DefaultPickupDelaySeconds;
			TokenLifetimeSeconds = J.Int(settings, "token_lifetime_seconds") ?? TokenLifetimeSeconds;

			foreach (JsonObject a in J.Arr(root, "addresses").OfType<JsonObject>())
			{
				var address = new MapAddress
				{
					PlaceId = J.Str(a, "place_id"),
					Name = J.Str(a, "name"),
					StreetNumber = J.Str(a, "street_number"),
					Route = J.Str(a, "route"),
					Locality = J.Str(a, "locality"),
					PostalCode = J.Str(a, "postal_code"),
					Country = J.Str(a, "country"),
					Latitude = J.Num(a, "latitude") ?? 0,
					Longitude = J.Num(a, "longitude") ?? 0,
				};
				foreach (JsonNode t in J.Arr(a, "types"))
					address.Types.Add(t.GetValue<string>());
				MapAddresses.Add(address);
			}

			foreach (JsonObject c in J.Arr(root, "companies").OfType<JsonObject>())
			{
				var company = new Company
				{
					Code = J.Str(c, "code"),
					Name = J.Str(c, "name"),
					Logo = J.Str(c, "logo"),
					RequiresCreditCard = J.Bool(c, "requires_credit_card") ?? true,
					AcceptsRealTimeOrder = J.Bool(c, "accepts_real_time_order") ?? true,
					DelayMinimumReservation = J.Int(c, "delay_minimum_reservation") ?? 0,
					Timezone = J.Int(c, "timezone") ?? 0,
					TravelerMessageTitle = J.Str(c, "titre_message_voyageur"),
					TravelerMessageText = J.Str(c, "texte_message_voyageur"),
					TravelerMessageActive = J.Bool(c, "message_voyageur_actif") ?? false,
					DriverMessageTitle = J.Str(c, "titre_message_chauffeur"),
					DriverMessageText = J.Str(c, "texte_message_chauffeur"),
					DriverMessageActive = J.Bool(c, "message_chauffeur_actif") ?? false,
					IsPlateform = J.Bool(c, "is_plateform") ?? false,
					DriverSignupUrl = J.Str(c, "driver_signup_url"),
					NightStart = J.Str(c, "night_start"),
					NightEnd = J.Str(c, "night_end"),
				};
				foreach (JsonNode r in J.Arr(c, "routing_avoid"))
					company.RoutingAvoid.Add(r.GetValue<string>());
				JsonObject cancellation = J.Obj(c, "cancellation") ?? new JsonObject();
				company.FreeSecondsAfterAffectation = J.Int(cancellation, "free_seconds_after_affectation") ?? 0;
				company.ReservationFreeBeforeSeconds = J.Int(cancellation, "reservation_free_before_seconds") ?? 0;

				foreach (JsonObject p in J.Arr(c, "promo_codes").OfType<JsonObject>())
				{
					company.PromoCodes.Add(new PromoCode
					{
						Code = J.Str(p, "code"),
						DiscountType = J.Int(p, "discount_type") ?? 1,
						DiscountAbsoluteValue = J.Num(p, "discount_absolute_value") ?? 0,
						DiscountProportionalValue = J.Num(p, "discount_proportional_value") ?? 0,
						ApplicableWhenNotForfait = J.Bool(p, "applicable_when_not_forfait") ?? false,
					});
				}
				foreach (JsonObject v in J.Arr(c, "vehicle_categories").OfType<JsonObject>())
				{
					JsonObject pricing = J.Obj(v, "pricing") ?? new JsonObject();
					company.Categories.Add(new VehicleCategory
					{
						Id = J.Int(v, "id") ?? 0,
						Name = J.Str(v, "name"),
						TypeId = J.Int(v, "type_id") ?? 1,
						PassengersMax = J.Int(v, "passengers_max") ?? 0,
						LuggageMax = J.Int(v, "luggage_max") ?? 0,
						CancellationFee = J.Num(v, "cancellation_fee") ?? 0,
						Day = J.Obj(pricing, "day") ?? new JsonObject(),
						Night = J.Obj(pricing, "night") ?? new JsonObject(),
						Forfait = J.Obj(pricing, "forfait") ?? new JsonObject(),
					});
				}
				foreach (JsonObject t in J.Arr(c, "place_types").OfType<JsonObject>())
					company.PlaceTypes.Add(new PlaceType { Id = J.Int(t, "id") ?? 0, Name = J.Str(t, "name") });
				foreach (JsonObject p in J.Arr(c, "places").OfType<JsonObject>())
					company.Places.Add(new Place { Id = J.Int(p, "id") ?? 0, Name = J.Str(p, "name"), TypeId = J.Int(p, "type") ?? 0, GooglePlaceId = J.Str(p, "google_place_id") });

				foreach (JsonObject d in J.Arr(c, "drivers").OfType<JsonObject>())
				{
					JsonObject car = J.Obj(d, "car") ?? new JsonObject();
					JsonObject position = J.Obj(d, "position");
					var driver = new Account
					{
						Id = J.Int(d, "id") ?? 0,
						Role = "driver",
						CompanyCode = company.Code,
						Email = J.Str(d, "email"),
						Password = J.Str(d, "pwd"),
						Title = J.Int(d, "title"),
						Firstname = J.Str(d, "firstname"),
						Lastname = J.Str(d, "lastname"),
						Nickname = J.Str(d, "nickname"),
						Phone = J.Str(d, "phonenumber"),
						PhoneCountry = J.Str(d, "phonenumber_country"),
						PhoneConfirmed = true,
						CarCategoryId = J.Int(car, "category") ?? 0,
						CarBrand = J.Str(car, "brand"),
						CarModel = J.Str(car, "model"),
						CarPlate = J.Str(car, "plate"),
						CarColor = J.Str(car, "color"),
					};
					if (position != null)
					{
						driver.PositionLatitude = J.Num(position, "latitude");
						driver.PositionLongitude = J.Num(position, "longitude");
						driver.PositionDate = Now();
					}
					Accounts.Add(driver);
					if (driver.Id >= NextAccountId)
						NextAccountId = driver.Id + 1;
				}
				Companies.Add(company);
			}
			Console.WriteLine("Store.Load " + Companies.Count + " company, " + Accounts.Count + " drivers, " + MapAddresses.Count + " addresses from " + path);
		}

		#endregion
	}
}
