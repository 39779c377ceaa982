/*
 * Read and update access to the logged-in user's profile. VtcUser wraps whichever of DataManager's
 * traveler or driver objects matches the session role and answers every getter from it. User
 * builds these wrappers, writes profile edits straight into DataManager's objects and raises
 * DataManager's profile events, which its Init relays as CurrentUserChanged. The request methods
 * check Reachability, call VtcAPI, merge any profile the server returns and map failures to
 * OperationError; offline, they call onError with request id -1 and return null.
 */
using System;
using System.Net;

namespace VTCMobile_Core
{
	public static partial class VtcApp
	{
		/// <summary>
		/// Each constructor sets exactly one of Traveler and Driver, and UserType records which.
		/// The getters try Traveler first and fall back to null, false or Undefined when neither
		/// holds data.
		/// </summary>
		public class VtcUser
		{
			// VtcApp.VtcUser instances should only be created by VtcApp.User.GetCurrentUser()

			private Traveler Traveler;
			private Driver Driver;
			private UserTypeEnum UserType = UserTypeEnum.Undefined;

			/// <summary>
			/// traveler may be null, since User passes DataManager.Traveler as is. The type is
			/// still Traveler, and every getter then gives its empty answer.
			/// </summary>
			public VtcUser(Traveler traveler) {
				UserType = UserTypeEnum.Traveler;
				this.Traveler = traveler;
				this.Driver = null;
			}

			public VtcUser(Driver driver) {
				UserType = UserTypeEnum.Driver;
				this.Traveler = null;
				this.Driver = driver;
			}


			public enum UserTitleEnum { Mr, Mrs, Undefined }


			/// <summary>
			/// Null, or any code other than 0 and 1, is Undefined.
			/// </summary>
			public static UserTitleEnum ParseUserTitle(int? title)
			{
				if (title == 0) return UserTitleEnum.Mr;
				if (title == 1) return UserTitleEnum.Mrs;
				return UserTitleEnum.Undefined;
			}


			/// <summary>
			/// Undefined maps to null, which is what the setters store when the title is unknown.
			/// </summary>
			public static int? UserTitleRawValue(UserTitleEnum title)
			{
				if (title == UserTitleEnum.Mr) return 0;
				if (title == UserTitleEnum.Mrs) return 1;
				return null;
			}


			public UserTypeEnum GetUserType()
			{
				return UserType;
			}

			public bool IsTraveler() {
				return UserType == UserTypeEnum.Traveler;
			}

			public bool IsDriver() {
				return UserType == UserTypeEnum.Driver;
			}

			public UserTitleEnum GetTitle()
			{
				if (Traveler != null) return ParseUserTitle(Traveler.Title);
				if (Driver != null) return ParseUserTitle(Driver.Title);
				return UserTitleEnum.Undefined;
			}


			public string GetFirstName() 
			{
				if (Traveler != null) return Traveler.FirstName;
				if (Driver != null) return Driver.FirstName;
				return null;
			}


			public string GetLastName() 
			{
				if (Traveler != null) return Traveler.LastName;
				if (Driver != null) return Driver.LastName;
				return null;
			}


			public string GetEmail() 
			{
				if (Traveler != null) return Traveler.Email;
				if (Driver != null) return Driver.Email;
				return null;
			}


			public string GetPhoneNumber() 
			{
				if (Traveler != null) return Traveler.PhoneNumber;
				if (Driver != null) return Driver.PhoneNumber;
				return null;
			}


			/// <summary>
			/// Country code of the national phone number.
			/// </summary>
			public string GetPhoneNumberCountryCode()
			{
				if (Traveler != null) return Traveler.PhoneNumberCountry;
				if (Driver != null) return Driver.PhoneNumberCountry;
				return null;
			}


			public byte[] GetProfilePicture()
			{
				if (Traveler != null) return Traveler.PictureData;
				if (Driver != null) return Driver.PictureData;
				return null;
			}


			public bool ProfilePictureIsLoading()
			{
				if (Traveler != null) return Traveler.PictureIsLoading;
				if (Driver != null) return Driver.PictureIsLoading;
				return false;
			}


			/// <summary>
			/// Only a traveler with HasPayment has card data; drivers always get null.
			/// </summary>
			public PaymentInformation GetPaymentInformation()
			{
				if (Traveler != null && Traveler.HasPayment) 
				{
					return new PaymentInformation(
						Traveler.PaymentBrand, 
						Traveler.PaymentNumber, 
						Traveler.PaymentExpirationMonth, 
						Traveler.PaymentExpirationYear);
				}
				return null;
			}


			public class PaymentInformation
			{
				public enum CardBrandEnum { CB, VISA, MASTERCARD, OTHER }


				public CardBrandEnum Brand;
				public string Number;
				public PaymentExpirationDate Expiration;


				public PaymentInformation(string brand, string number, int? expirationMonth, int? expirationYear) {
					Brand = ParseCardBrand(brand);
					Number = number;
					Expiration = new PaymentExpirationDate () {
						Month = expirationMonth,
						Year = expirationYear
					};
				}


				/// <summary>
				/// Case-sensitive exact match, so "visa" or null gives OTHER.
				/// </summary>
				public static CardBrandEnum ParseCardBrand(string brand) {
					if (brand == "CB") return CardBrandEnum.CB;
					if (brand == "VISA") return CardBrandEnum.VISA;
					if (brand == "MASTERCARD") return CardBrandEnum.MASTERCARD;
					return CardBrandEnum.OTHER;
				}


				public class PaymentExpirationDate {
					public int? Month;
					public int? Year;
				}
			}
		}


		public static class User
		{
			public delegate void CurrentUserChangedEvent();

			/// <summary>
			/// Raised for changes to either profile, whichever role is logged in.
			/// </summary>
			public static event CurrentUserChangedEvent CurrentUserChanged;


			#region Init

			/// <summary>
			/// Both DataManager profile events feed CurrentUserChanged. Call this once, as
			/// VtcApp.Init does.
			/// </summary>
			public static void Init()
			{
				DataManager.TravelerProfileChanged += delegate()
				{
					if (CurrentUserChanged != null) CurrentUserChanged();
				};

				DataManager.DriverProfileChanged += delegate()
				{
					if (CurrentUserChanged != null) CurrentUserChanged();
				};
			}

			#endregion

			#region Functions

			/// <summary>
			/// A new wrapper is built on each call, so compare users by content, not by reference.
			/// The result is null when VtcAPI.IsConnected is false or the session has neither role.
			/// </summary>
			public static VtcUser GetCurrentUser()
			{
				if (VtcAPI.IsConnected)
				{
					if (Session.IsTraveler())
					{
						return new VtcUser(DataManager.Traveler);
					}
					if (Session.IsDriver())
					{
						return new VtcUser(DataManager.Driver);
					}
				}
				return null;
			}


			/// <summary>
			/// Undefined when no user is connected.
			/// </summary>
			public static UserTypeEnum GetCurrentUserType() {
				return GetCurrentUser()?.GetUserType() ?? UserTypeEnum.Undefined;
			}


			public static bool CurrentUserIsTraveler() {
				return GetCurrentUserType() == UserTypeEnum.Traveler;
			}


			public static bool CurrentUserIsDriver() {
				return GetCurrentUserType() == UserTypeEnum.Driver;
			}

			#endregion

			#region Updates

			/// <summary>
			/// Merges the server's profile into DataManager's existing object. If that object is
			/// null nothing is merged, yet the profile event still fires when dispatchUpdate is
			/// true.
			/// </summary>
			public static void UpdateCurrentUser(Traveler traveler, bool dispatchUpdate = true)
			{
				DataManager.Traveler?.UpdateFromOther(traveler);
				if (dispatchUpdate) DataManager.TravelerProfileHasChanged();
			}
			public static void UpdateCurrentUser(Driver driver, bool dispatchUpdate = true)
			{
				DataManager.Driver?.UpdateFromOther(driver);
				if (dispatchUpdate) DataManager.DriverProfileHasChanged();
			}


			/// <summary>
			/// All the setters below follow this pattern: only the current role's object is
			/// changed, and only if it exists, so calls without a logged-in user do nothing.
			/// dispatchUpdate false lets a caller make several edits and raise the event once.
			/// </summary>
			public static void UpdateCurrentUserTitle(VtcUser.UserTitleEnum title, bool dispatchUpdate = true)
			{
				if (CurrentUserIsTraveler() && DataManager.Traveler != null)
				{
					DataManager.Traveler.Title = VtcUser.UserTitleRawValue(title);
					if (dispatchUpdate) DataManager.TravelerProfileHasChanged();
				}
				if (CurrentUserIsDriver() && DataManager.Driver != null)
				{
					DataManager.Driver.Title = VtcUser.UserTitleRawValue(title);
					if (dispatchUpdate) DataManager.DriverProfileHasChanged();
				}
			}


			public static void UpdateCurrentUserFirstName(string firstname, bool dispatchUpdate = true)
			{
				if (CurrentUserIsTraveler() && DataManager.Traveler != null)
				{
					DataManager.Traveler.FirstName = firstname;
					if (dispatchUpdate) DataManager.TravelerProfileHasChanged();
				}
				if (CurrentUserIsDriver() && DataManager.Driver != null)
				{
					DataManager.Driver.FirstName = firstname;
					if (dispatchUpdate) DataManager.DriverProfileHasChanged();
				}
			}


			public static void UpdateCurrentUserLastName(string lastname, bool dispatchUpdate = true)
			{
				if (CurrentUserIsTraveler() && DataManager.Traveler != null)
				{
					DataManager.Traveler.LastName = lastname;
					if (dispatchUpdate) DataManager.TravelerProfileHasChanged();
				}
				if (CurrentUserIsDriver() && DataManager.Driver != null)
				{
					DataManager.Driver.LastName = lastname;
					if (dispatchUpdate) DataManager.DriverProfileHasChanged();
				}
			}


			/// <summary>
			/// The number is canonicalised with its country code before storing. validated is
			/// written to PhoneNumberConfirmed as given, so passing false marks the number as
			/// unconfirmed.
			/// </summary>
			public static void UpdateCurrentUserPhoneNumber(string phonenumber, string phoneNumberCountryCode, bool validated, bool dispatchUpdate = true)
			{
				phonenumber = CoreUtils.PhoneNumber.Canonical(phonenumber, phoneNumberCountryCode);
				if (CurrentUserIsTraveler() && DataManager.Traveler != null)
				{
					DataManager.Traveler.PhoneNumber = phonenumber;
					DataManager.Traveler.PhoneNumberCountry = phoneNumberCountryCode;
					DataManager.Traveler.PhoneNumberConfirmed = validated;
					if (dispatchUpdate) DataManager.TravelerProfileHasChanged();
				}
				if (CurrentUserIsDriver() && DataManager.Driver != null)
				{
					DataManager.Driver.PhoneNumber = phonenumber;
					DataManager.Driver.PhoneNumberCountry = phoneNumberCountryCode;
					DataManager.Driver.PhoneNumberConfirmed = validated;
					if (dispatchUpdate) DataManager.DriverProfileHasChanged();
				}
			}


			/// <summary>
			/// Also sets PictureHasBeenFetched to true, whatever pictureData is.
			/// </summary>
			public static void UpdateCurrentUserProfilePicture(byte[] pictureData, bool dispatchUpdate = true)
			{
				if (CurrentUserIsTraveler() && DataManager.Traveler != null)
				{
					DataManager.Traveler.PictureData = pictureData;
					DataManager.Traveler.PictureHasBeenFetched = true;
					if (dispatchUpdate) DataManager.TravelerProfileHasChanged();
				}
				if (CurrentUserIsDriver() && DataManager.Driver != null)
				{
					DataManager.Driver.PictureData = pictureData;
					DataManager.Driver.PictureHasBeenFetched = true;
					if (dispatchUpdate) DataManager.DriverProfileHasChanged();
				}
			}


			public static void SetCurrentUserProfilePictureIsLoading(bool isLoading, bool dispatchUpdate = true)
			{
				if (CurrentUserIsTraveler() && DataManager.Traveler != null)
				{
					DataManager.Traveler.PictureIsLoading = isLoading;
					if (dispatchUpdate) DataManager.TravelerProfileHasChanged();
				}
				if (CurrentUserIsDriver() && DataManager.Driver != null)
				{
					DataManager.Driver.PictureIsLoading = isLoading;
					if (dispatchUpdate) DataManager.DriverProfileHasChanged();
				}
			}

			#endregion

			#region Requests

			/// <summary>
			/// Requests a validation code for the phone number
			/// </summary>
			/// <returns>The phone number validation code request.</returns>
			/// <param name="phonenumber">Recent national phone number.</param>
			/// <param name="phoneNumberCountryCode">Recent national phone number country code.</param>
			/// <param name="onSuccess">On success.</param>
			/// <param name="onError">On error.</param>
			public static RestRequest RequestPhoneNumberValidationCode(
				string phonenumber, string phoneNumberCountryCode,
				Action<int> onSuccess,
				Action<int, OperationError> onError
			)
			{
				// Offline, onError gets -1 and NoNetwork and null is returned; the same holds for
				// each request method below.
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				return VtcAPI.RequestPhoneValidationCode(
					phonenumber, phoneNumberCountryCode, 
					onSuccess,
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainPhoneNumberValidationRequestApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// Server code 201 becomes WrongCode (see ExplainPhoneNumberValidationSubmitApiError).
			/// </summary>
			public static RestRequest SubmitPhoneNumberValidationCode(
				string validationCode,
				Action<int> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				return VtcAPI.SubmitPhoneValidationCode(
					validationCode, 
					onSuccess,
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainPhoneNumberValidationSubmitApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// The new password reaches SessionManager.SavedPasswordChanged before onSuccess runs;
			/// nothing is passed on failure.
			/// </summary>
			public static RestRequest RequestPasswordChange(
				string currentPassword, string newPassword,
				Action<int> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				return VtcAPI.ChangePassword(
					currentPassword, newPassword,
					delegate (int requestId)
					{
						SessionManager.SavedPasswordChanged(newPassword);
						onSuccess(requestId);
					},
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainPasswordApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// Card fields are sent as given. On success, the returned traveler profile is merged
			/// into the local one, raising the profile event, before onSuccess runs. The returned
			/// cardBrand is not used.
			/// </summary>
			public static RestRequest RequestPaymentChange(
				string cardNumber, string cardExpiration, string cardSecurity,
				Action<int> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				return VtcAPI.SetPayment(
					cardNumber, cardExpiration, cardSecurity, 
					delegate (int requestId, Traveler traveler, string cardBrand)
					{
						User.UpdateCurrentUser(traveler);
						onSuccess(requestId);
					},
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainPaymentApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// Sends the whole local profile, so edit it with the UpdateCurrentUser… setters first.
			/// The server's answer is merged back. With no logged-in role, null is returned and
			/// neither callback runs.
			/// </summary>
			public static RestRequest RequestCurrentUserProfileUpdate(
				Action<int> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				if (CurrentUserIsTraveler()) 
				{
					return VtcAPI.SetTravelerProfile(
					DataManager.Traveler, 
					delegate (int requestId, Traveler traveler)
						{
							User.UpdateCurrentUser(traveler);
							onSuccess(requestId);
						},
						delegate (int requestId, HttpStatusCode? statusCode, int code)
						{
							onError(requestId, ExplainProfileApiError(statusCode, code));
						}
					);
				}
				if (CurrentUserIsDriver()) 
				{
					return VtcAPI.SetDriverProfile(
					DataManager.Driver, 
					delegate (int requestId, Driver driver)
						{
							User.UpdateCurrentUser(driver);
							onSuccess(requestId);
						},
						delegate (int requestId, HttpStatusCode? statusCode, int code)
						{
							onError(requestId, ExplainProfileApiError(statusCode, code));
						}
					);
				}
				return null;
			}


			public static RestRequest RequestCurrentUserProfilePictureUpdate(
				Action<int> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				// Roles are exclusive, so at most one of the two branches supplies the picture.
				byte[] pictureData = null;
				if (CurrentUserIsTraveler() && DataManager.Traveler != null)
				{
					pictureData = DataManager.Traveler.PictureData;
				}
				if (CurrentUserIsDriver() && DataManager.Driver != null)
				{
					pictureData = DataManager.Driver.PictureData;
				}
				// Without a profile picture to send, onError is told so the caller does not wait.
				if (pictureData == null)
				{
					onError(-1, OperationError.Unspecified);
					return null;
				}

				return VtcAPI.SetPicture(
					pictureData, 
					onSuccess,
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainProfilePictureApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// birthdate and the country codes are passed to VtcAPI unchanged.
			/// </summary>
			public static RestRequest RequestSignup(
				VtcUser.UserTitleEnum title,
				string firstName,
				string lastName,
				string email,
				string password,
				string phonenumber,
				string phonenumberCountry,
				DateTime birthdate,
				string nationalityCountryCode,
				string countryCountryCode,
				string tcompanyCode,
				Action<int> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				// Any title other than Mr, Undefined included, is sent as 1; without a tcompanyCode
				// the app's own company code is sent.
				return VtcAPI.Signup(
					title == VtcUser.UserTitleEnum.Mr ? 0 : 1,
					firstName,
					lastName,
					email,
					password,
					phonenumber,
					phonenumberCountry,
					birthdate,
					nationalityCountryCode,
					countryCountryCode,
					string.IsNullOrEmpty(tcompanyCode) ? Settings.TransportationCompanyCode : tcompanyCode,
					onSuccess,
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainSignupApiError(statusCode, code));
					}
				);
			}


			private static OperationError ExplainPhoneNumberValidationRequestApiError(HttpStatusCode? statusCode, int code)
			{
				return OperationError.Unspecified;
			}


			private static OperationError ExplainPhoneNumberValidationSubmitApiError(HttpStatusCode? statusCode, int code)
			{
				if (code == 201) return OperationError.WrongCode;
				return OperationError.Unspecified;
			}


			/// <summary>
			/// 201 is the only code with its own meaning here: a wrong current password.
			/// </summary>
			private static OperationError ExplainPasswordApiError(HttpStatusCode? statusCode, int code)
			{
				if (code == 201) return OperationError.WrongPassword;
				return OperationError.Unspecified;
			}


			/// <summary>
			/// Only the application code is read. Each listed code maps to one card problem, and
			/// anything else is Unspecified.
			/// </summary>
			private static OperationError ExplainPaymentApiError(HttpStatusCode? statusCode, int code)
			{
				if (code == 8002 ||
				    code == 8003) return OperationError.PaymentCardRejected;
				if (code == 105101 ||
				    code == 105202) return OperationError.PaymentCardInvalidNumber;
				if (code == 105203) return OperationError.PaymentCardInvalidExpiry;
				if (code == 105204) return OperationError.PaymentCardInvalidCVV;
				return OperationError.Unspecified;
			}


			private static OperationError ExplainProfileApiError(HttpStatusCode? statusCode, int code)
			{
				return OperationError.Unspecified;
			}


			private static OperationError ExplainProfilePictureApiError(HttpStatusCode? statusCode, int code)
			{
				return OperationError.Unspecified;
			}


			/// <summary>
			/// Codes 201 to 203 map to an unknown company code, an existing email and an invalid
			/// email; statusCode is ignored.
			/// </summary>
			private static OperationError ExplainSignupApiError(HttpStatusCode? statusCode, int code)
			{
				if (code == 201) return OperationError.SignupWrongTCompanycode;
				if (code == 202) return OperationError.SignupEmailAlreadyExists;
				if (code == 203) return OperationError.SignupInvalidEmail;
				return OperationError.Unspecified;
			}
			#endregion
		}
	}
}
