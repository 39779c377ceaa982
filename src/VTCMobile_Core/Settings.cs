using System;
using System.Linq;

namespace VTCMobile_Core
{
	/// <summary>
	/// Nothing in Settings refers to this address, so switching environment means changing which
	/// constant callers use.
	/// </summary>
	public static class SettingsDev
	{
		public  const string VtcApiBaseAddress = "http://dapi.obriren.com/index.php/";
	}

	/// <summary>
	/// Most are const, so their values are compiled into every assembly that uses them. A change
	/// needs those assemblies rebuilt. VtcApiBaseAddress and GoogleMapsWebServiceBaseAddress are
	/// static readonly: they take VTC_API_BASE_ADDRESS and GOOGLE_MAPS_BASE_ADDRESS when set.
	/// </summary>
	public static class Settings
	{
		public const string HttpUserAgent = "obriren.com";

		/// <summary>
		/// The trailing slash is required because relative paths are appended directly.
		/// </summary>
		public  static readonly string VtcApiBaseAddress = Environment.GetEnvironmentVariable("VTC_API_BASE_ADDRESS") ?? "https://api.obriren.com/index.php/";

		// Twilio Numbers : make sure to change this for production

		// DEV NUMBERS

		public const string TwilioNumberContactDriverDev = "+33100000001";
		public const string TwilioNumberContactTravelerDev = "+33100000001";

		// PROD NUMBERS

		public const string TwilioNumberContactDriverProd = "+33100000002";
		public const string TwilioNumberContactTravelerProd = "+33100000002";

		// ********************************
		// CHANGE THESE TO PROD FOR RELEASE
		// ********************************

		public const string TwilioNumberContactDriver = Settings.TwilioNumberContactDriverProd;
		/// <summary>
		/// Must select the same environment as TwilioNumberContactDriver above.
		/// </summary>
		public const string TwilioNumberContactTraveler = Settings.TwilioNumberContactTravelerProd;

		// GCM : Make sure to change tracking ID for production

		// GOOGLE ANALYTICS TRACKING ID
		public  const string GcmTrackingIDiOS = "UA-00000000-2";
		public  const string GcmTrackingIDAndroid = "UA-00000000-3";
		/// <summary>
		/// This build selects the Android tracking ID. Because it refers to another const, the
		/// choice is made at compile time.
		/// </summary>
		public  const string GcmTrackingID = Settings.GcmTrackingIDAndroid;

		public  const string GcmVtcApiServerID = "YOUR_GCM_SENDER_ID";

		/// <summary>
		/// GetAbsoluteUrl concatenates the relative path straight after this, so the trailing slash
		/// must stay.
		/// </summary>
		public static readonly string GoogleMapsWebServiceBaseAddress = Environment.GetEnvironmentVariable("GOOGLE_MAPS_BASE_ADDRESS") ?? "https://maps.googleapis.com/maps/api/";
		/// <summary>
		/// Sent as the key parameter on every maps web service request.
		/// </summary>
		public const string GoogleMapsWebServiceKey = "YOUR_GOOGLE_MAPS_API_KEY";

		/// <summary>
		/// Sent as the language parameter, so autocomplete predictions come back in French.
		/// </summary>
		public const string GoogleResultLanguage = "fr";
		public const string GoogleSearchRadius = "50000";

		// ASPECT RATIO 1:1
		public  const int ProfilePictureMaxWidth = 400;
		/// <summary>
		/// Both limits are 400, keeping the 1:1 ratio noted above.
		/// </summary>
		public  const int ProfilePictureMaxHeight = 400;
		/// <summary>
		/// JPEG quality on the 0 to 100 scale.
		/// </summary>
		public  const int ProfilePictureJPEGQuality = 90;

		// PARIS DEFAULT LOCATION
		public const Double MapDefaultLatitude = 48.856578;
		public const Double MapDefaultLongitude = 2.351828;

		// Distance between current map location and centered location minimum to consider that it has changed
		public const Double MapLocationChangeDistanceMin = 0.0003;

		/// <summary>
		/// On the Google Maps zoom scale, 6 shows a wide region and 16 shows street level.
		/// </summary>
		public const float MapDefaultZoom = 6.0f;
		public const float MapFocusZoom = 16.0f;

		// Width of map routing line strok
		public const int MapRoutingStrokeWidth = 8;

		public const int MapInitialShowUserLocationDelay = 2 * 1000;

		/// <summary>
		/// A two-letter region code, the form libphonenumber expects for a default region.
		/// </summary>
		public const string PhoneNumberDefaultCountryCode = "FR";

		// Delay to send position data during a trip (ms)
		public  const int DriverPositionUpdateInterval = 30 * 1000;

		// Update interval for distance covered during a trip (ms)
		public  const int DistanceMeasureInterval = 10 * 1000;

		// Delay before opening Waze after a travel was accepted by driver (ms)
		public const int WazeOpenDelay = 5 * 1000;

		// Delay for driver to accept a travel proposition (ms)
		public  const int DriverResponseDelay = 60 * 1000;

		// Delay for traveler to confirm a travel after driver has accepted (ms)
		public  const int TravelerConfirmationDelay = 3 * 60 * 1000;

		// Validation timer delay (ms)
		public  const int ValidationTimerDelay = 60 * 1000;

		// Payment timer retry delay (ms)
		public  const int PaymentTimerDelay = 60 * 1000;

		// Minimum token remaining lifetime (ms)
		public  const int SessionTokenMinRemainingLifetime = 10 * 1000;

		// Tolerance for total distance check before validation (Down)
		public  const Double ValidationTotalDistanceToleranceDown = 0.1;

		// Splash screen background file name
		public  const string HomeScreenBackgroundFile = "vtc-ios-splash"; // app home screen file name without extension (with @ retina tags and so on for decline), ex : "vtc-ios-is-splash"

		// Home screen logo file
		public  const string HomeScreenLogoFile = "logo-splash";

		// Top bar logo width (in actual size, on a retina screen logo will be twice as big)
		private const float TopBarLogoWidthiOS = 120.0f;

		// Top bar logo height (in actual size, on a retina screen logo will be twice as big)
		private const float TopBarLogoHeightiOS = 35.0f;

		public  const string TransportationCompanyNameiOS = "CYSANIA"; // To display in the Stripe button
		public  const string TransportationCompanyNameAndroid = "CYSANIA";
		public  const string TransportationCompanyName = "CYSANIA";

		// App Package Name (Android)

		public  const string AppPackageName = "com.alfredchauffeurprive.app"; // This is the application package name for Android

		// Transportation Company Codes

		// DEV COMPANY CODE
		public  const string TransportationCompanyCodeDev = "1234";

		// INT COMPANY CODE
		public  const string TransportationCompanyCodeInt = "676822";

		// PROD COMPANY CODE
		public  const string TransportationCompanyCodeProd = "978753";

		// ********************************
		// CHANGE THIS TO PROD TO USE PROD
		public  const string TransportationCompanyCode = Settings.TransportationCompanyCodeProd;

		public  const int ReservationMinimumDelayExtraMargin = 300;

		// Time before repeating driver notification sound (ms)
		public  const int DriverPropositionSoundRepeatInterval = 3000;

		// On ios, the sound name is extracted from the notification message itself (there's no choice in Xamarin)
		public  const string DriverOrderPropositionNotificationSoundNameiOS = null;
		public  const string DriverOrderPropositionNotificationSoundNameAndroid = null; // null string to use default sound
		// File must be placed in Resources/raw/order_sound folder
		public  const string DriverOrderPropositionNotificationSoundName = Settings.DriverOrderPropositionNotificationSoundNameAndroid;
		public  const string DriverOrderPropositionNotificationSoundDefType = null;

		// Si la valeur est à true, on affiche le libellé de l'estimation de prix du péage côte conducteur.
		public const Boolean ShowTravelerInfoEstimatedTollPriceLabel = true;
	}
}
