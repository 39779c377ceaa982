/*
 * Thin login and session layer over SessionManager. Each request first checks Reachability, then
 * forwards to SessionManager and translates its low-level callbacks (API user type, raw company
 * JSON, HTTP status plus application code) into the app's UserTypeEnum, TCompany list and
 * OperationError. Init must run before any other member, since it wires SessionManager's login
 * event to this class's UserLoggedIn.
 */
using System;
using System.Net;
using System.Json;
using System.Collections.Generic;

namespace VTCMobile_Core
{
	public static partial class VtcApp
	{
		public static class Session
		{
			public delegate void UserLoggedInEvent();

			public static event UserLoggedInEvent UserLoggedIn;


			#region Init

			/// <summary>
			/// SessionManager is initialised before the handler is attached. The handler only
			/// relays, so listeners of Session.UserLoggedIn hear each SessionManager login.
			/// </summary>
			public static void Init(CredentialsStorage credentialsStorage, string cacheDirectory)
			{
				SessionManager.Init(credentialsStorage, cacheDirectory);

				SessionManager.UserLoggedIn += delegate()
				{
					if (UserLoggedIn != null) UserLoggedIn();
				};
			}

			#endregion

			#region Requests

			/// <summary>
			/// Offline, onError(NoNetwork) runs synchronously and null is returned, so callers must
			/// accept a null request. When the server answers with several companies, the JSON
			/// array is turned into TCompany objects for onAmbiguous, which the caller can use to
			/// pick a tcompanyCode.
			/// </summary>
			public static RestRequest LoginWithCredentials(
				string email,
				string password,
				string tcompanyCode,
				bool saveCredentials,
				Action<UserTypeEnum> onSuccess,
				Action<List<TCompany>> onAmbiguous,
				Action<OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(OperationError.NoNetwork);
					return null;
				}

				return SessionManager.LoginWithCredentials(
					email,
					password,
					tcompanyCode,
					saveCredentials,
					// Called on success
					delegate (VtcAPI.UserType userType)
					{
						onSuccess(ConvertUserType(userType));
					},
					// On ambiguous
					delegate (JsonArray companies)
					{
						onAmbiguous(TCompany.FromJsonArray(companies));
					},
					delegate (HttpStatusCode? statusCode, int code)
					{
						onError(ExplainLoginApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// Same flow as LoginWithCredentials but with the stored credentials; the leading true
			/// is passed straight to SessionManager.
			/// </summary>
			public static RestRequest LoginWithSavedCredentials(
				Action<UserTypeEnum> onSuccess,
				Action<List<TCompany>> onAmbiguous,
				Action<OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(OperationError.NoNetwork);
					return null;
				}

				return SessionManager.LoginWithSavedCredentials(
					true,
					// On success
					delegate (VtcAPI.UserType userType)
					{
						onSuccess(ConvertUserType(userType));
					},
					// On ambiguous
					delegate (JsonArray companies)
					{
						onAmbiguous(TCompany.FromJsonArray(companies));
					},
					// On failure
					delegate (HttpStatusCode? statusCode, int code)
					{
						onError(ExplainLoginApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// Nothing is sent when no credentials are saved: onError gets LoginNoSavedCredentials
			/// and null is returned. An ambiguous answer is reported as LoginMultipleAccounts,
			/// since this entry point takes no onAmbiguous callback.
			/// </summary>
			public static RestRequest TryLoginWithSavedCredentials(
				Action<UserTypeEnum> onSuccess,
				Action<OperationError> onError
			)
			{
				if (TryGetSavedCredentials())
				{
					return LoginWithSavedCredentials(onSuccess, delegate (List<TCompany> companies)
					{
						onError(OperationError.LoginMultipleAccounts);
					}, onError);
				}
				else
				{
					onError(OperationError.LoginNoSavedCredentials);
					return null;
				}
			}


			/// <summary>
			/// The unavailability request is fired without waiting for its answer, and logout
			/// proceeds at once.
			/// </summary>
			public static void Logout()
			{
				if (IsDriver())
				{
					UserDriver.RequestAvailabilityChange(UserDriver.AvailabilityEnum.Unavailable);
				}
				SessionManager.Logout(true);
			}


			public static bool TryGetSavedCredentials()
			{
				return SessionManager.TryGetSavedCredentials();
			}


			public static bool IsConnected()
			{
				return SessionManager.IsConnected();
			}


			public static bool IsTraveler()
			{
				return SessionManager.IsTraveler();
			}


			public static bool IsDriver()
			{
				return SessionManager.IsDriver();
			}


			/// <summary>
			/// Only the application code matters here: 201 and 202 map to wrong email and wrong
			/// password, and everything else becomes Unspecified whatever statusCode is.
			/// </summary>
			private static OperationError ExplainLoginApiError(HttpStatusCode? statusCode, int code)
			{
				if (code == 201) return OperationError.LoginWrongEmail;
				if (code == 202) return OperationError.LoginWrongPassword;
				return OperationError.Unspecified;
			}

			#endregion
		}
	}
}
