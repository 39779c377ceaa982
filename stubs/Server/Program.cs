// Replacement for the app's booking server (every VtcAPI endpoint under /index.php/) and for the Google Maps web services it calls (under /maps/api/), in memory, seeded from seed.json.
using System;
using System.IO;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Server
{
	public static class Program
	{
		private const string Api = "/index.php/";
		private const string MapsApi = "/maps/api/";

		private static Timer DispatchTimer;

		public static void Main(string[] args)
		{
			var builder = WebApplication.CreateBuilder(args);
			builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
			var app = builder.Build();

			Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

			#region Booking server

			Route(app, "POST", "sessions", false, Accounts.Login);
			Route(app, "POST", "travelers/accounts", false, Accounts.Signup);
			Route(app, "POST", "phonenumbers/confirmations/send", true, Accounts.SendPhoneCode);
			Route(app, "POST", "phonenumbers/confirmations/submit", true, Accounts.SubmitPhoneCode);
			Route(app, "POST", "travelers/accounts/payments", true, Accounts.SetPayment);
			Route(app, "DELETE", "travelers/accounts/payments", true, Accounts.DeletePayment);
			Route(app, "POST", "travelers/profiles", true, Accounts.SetTravelerProfile);
			Route(app, "POST", "drivers/profiles", true, Accounts.SetDriverProfile);
			Route(app, "POST", "passwords", true, Accounts.ChangePassword);
			Route(app, "POST", "gcm-registration-id", true, Accounts.SetGcmRegistrationId);
			Route(app, "POST", "pictures", true, Accounts.SetPicture, rawBody: true);
			Route(app, "GET", "pictures", true, Accounts.GetPicture);
			Route(app, "GET", "pictures/drivers/{id:int}", true, c => Accounts.GetPictureOf(c, "driver"));
			Route(app, "GET", "pictures/travelers/{id:int}", true, c => Accounts.GetPictureOf(c, "traveler"));
			Route(app, "POST", "trips/estimated-data", true, Trips.Estimate);
			Route(app, "POST", "trips/booked", true, Trips.Book);
			Route(app, "POST", "trips/pending/{id:int}", true, Trips.Respond);
			Route(app, "POST", "trips/validated/by-driver/{id:int}", true, Trips.DriverValidation);
			Route(app, "POST", "trips/validated/by-traveler/{id:int}", true, c => Trips.TravelerValidation(c, false));
			Route(app, "POST", "trips/validated/by-driver/for-traveler/{id:int}", true, c => Trips.TravelerValidation(c, true));
			Route(app, "POST", "trips/payment/alternate/{id:int}", true, Trips.AlternatePayment);
			Route(app, "POST", "trips/booked/{id:int}/cancellation-fees", true, Trips.CancellationFees);
			Route(app, "POST", "trips/booked/cancel/{id:int}", true, Trips.CancelOrder);
			Route(app, "POST", "drivers/availability", true, Trips.SetAvailability);
			Route(app, "POST", "drivers/positions", true, Trips.SetPosition);
			Route(app, "POST", "trips/status/{id:int}", true, Trips.SetStatus);
			Route(app, "POST", "update", true, Trips.Update);
			Route(app, "GET", "mrt/call-my-driver-for-order/{id:int}", true, c => Trips.PrepareCall(c, true));
			Route(app, "GET", "mrt/call-my-traveler-for-order/{id:int}", true, c => Trips.PrepareCall(c, false));
			Route(app, "GET", "transporteur/{code}/parameters", false, Accounts.Parameters);
			Route(app, "GET", "personal-addresses", true, Accounts.GetAddresses);
			Route(app, "POST", "personal-addresses", true, Accounts.AddAddress);
			Route(app, "PUT", "personal-addresses/{id:int}", true, Accounts.UpdateAddress);
			Route(app, "DELETE", "personal-addresses/{id:int}", true, Accounts.DeleteAddress);

			#endregion

			#region Maps web services

			MapsRoute(app, "place/autocomplete/json", Maps.Autocomplete);
			MapsRoute(app, "place/details/json", Maps.Details);
			MapsRoute(app, "directions/json", Maps.Directions);

			#endregion

			// Unanswered offers and confirmations end, and waiting orders are offered, even when no request comes.
			DispatchTimer = new Timer(delegate
			{
				lock (Store.Lock)
				{
					Dispatch.Run();
				}
			}, null, 1000, 1000);

			app.Run();
		}

		private static void Route(WebApplication app, string method, string path, bool authenticated, Func<Call, Reply> handler, bool rawBody = false)
		{
			app.MapMethods(Api + path, new[] { method }, (RequestDelegate)(context => Server.Api.Handle(context, authenticated, rawBody, handler)));
		}

		private static void MapsRoute(WebApplication app, string path, Func<Call, Reply> handler)
		{
			app.MapMethods(MapsApi + path, new[] { "GET" }, (RequestDelegate)(async context =>
			{
				// Google's web services refuse a request that lacks a valid key. This stub never
				// reads the key parameter and answers every call.
				Reply reply = handler(new Call { Context = context });
				Console.WriteLine("Maps GET " + context.Request.Path + context.Request.QueryString);
				await Server.Api.Write(context, reply);
			}));
		}
	}
}
