/*
 * Coordinates login and logout. A login request goes through VtcAPI. On success the user type is
 * stored, local data left by a different previous user is wiped, DataManager is loaded and filled
 * with company settings, traveler addresses are requested, UserLoggedIn fires and the caller's
 * onSuccess runs; only then are the identity and, optionally, the credentials written. Init must
 * be called first, because it supplies the credentials storage and the folder for the identity
 * file. Until then the file steps fail inside their own catch blocks and the storage steps are
 * skipped. All state lives in static fields shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Json;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VTCMobile_Core
{
    public static class SessionManager
    {
        /// <summary>
        /// Set on successful login and reset by Logout; IsTraveler and IsDriver read only this
        /// field.
        /// </summary>
        private static VtcAPI.UserType UserType = VtcAPI.UserType.Undefined;

        /// <summary>
        /// Filled by TryGetSavedCredentials and used only by LoginWithSavedCredentials;
        /// SavedPasswordChanged does not update them.
        /// </summary>
        private static string SavedEmail;
        private static string SavedPassword;
        private static string SavedTCompanyCode;

        private const string LastIdentityFileName = "identity";
        /// <summary>
        /// Built in Init from the cache directory; the file holds the email of the last successful
        /// login.
        /// </summary>
        private static string LastIdentityFilePath;
        /// <summary>
        /// Filled by GetLastIdentity and set to null by ClearLastIdentity; the login path compares
        /// against this field, not against GetLastIdentity's return value.
        /// </summary>
        private static string LastIdentity;

        private static CredentialsStorage CredentialsStorage;
        private static string CacheDirectory;

        public delegate void UserLoggedInEvent();
        public static event UserLoggedInEvent UserLoggedIn;

        public static void Init(CredentialsStorage credentialsStorage, string cacheDirectory)
        {
            CredentialsStorage = credentialsStorage;
            CacheDirectory = cacheDirectory;
            LastIdentityFilePath = Path.Combine(cacheDirectory, LastIdentityFileName);
        }

        public static RestRequest LoginWithCredentials(string email, string password, string tcompanyCode, bool saveCredentials,
                                                       Action<VtcAPI.UserType> onSuccess, Action<JsonArray> onAmbiguous,
                                                       Action<HttpStatusCode?, int> onError)
        {
            // An empty company code falls back to the configured default, and that substituted
            // value is also what gets saved with the credentials.
            if (string.IsNullOrEmpty(tcompanyCode)) tcompanyCode = Settings.TransportationCompanyCode;

            Console.WriteLine("SessionManager.LoginWithCredentials");
            Console.WriteLine("SessionManager.LoginWithCredentials email: " + email);
            Console.WriteLine("SessionManager.LoginWithCredentials company: " + tcompanyCode);

            // The three callbacks handle success, an ambiguous login answered with a JSON array of
            // companies, and an error with an optional HTTP status and a numeric code. The request
            // object goes back to the caller as returned by VtcAPI.
            var loginRequest = VtcAPI.Login(email, password, tcompanyCode,
                                            (int requestId, VtcAPI.UserType userType, string tcompanyName, byte[] tcompanyLogo, bool tcompanyRequiresCreditCard, bool tcompanyAcceptsRealTimeOrders, TimeSpan? delayMinimumReservation, int tcompanyTimeZoneOffset, List<string> tcompanyRoutingAvoid,
                                             List<PlaceType> placeTypes, List<Place> places, MessageParameters messageParameters) =>
                                            {
                                                Console.WriteLine("SessionManager.LoginWithCredentials connexion success");
                                                Console.WriteLine("SessionManager.LoginWithCredentials userType: " + userType);
                                                Console.WriteLine("SessionManager.LoginWithCredentials companyName: " + tcompanyName);

                                                SessionManager.UserType = userType;

                                                GetLastIdentity();
                                                // The comparison is exact, so an email differing
                                                // only in letter case also counts as another user.
                                                // In that case the earlier user's data, measures
                                                // file and saved credentials are removed before
                                                // anything is loaded. When no identity is recorded,
                                                // nothing is cleared.
                                                if (LastIdentity != email && LastIdentity != null)
                                                {
                                                    ClearUserData(clearSavedCredentials:true);
                                                }
                                                // Runs after the possible clear, so the clear takes
                                                // effect before local storage is read.
                                                DataManager.LoadFromLocalStorage();
                                                DataManager.UpdateGeneral();

                                                // Tcompany params
                                                DataManager.TCompanyName = tcompanyName;
                                                DataManager.TCompanyLogo = tcompanyLogo;
                                                DataManager.TCompanyRequiresCreditCard = tcompanyRequiresCreditCard;
                                                DataManager.TCompanyAcceptsRealTimeOrders = tcompanyAcceptsRealTimeOrders;
                                                DataManager.TCompanyDelayMinimumReservation = delayMinimumReservation;
                                                DataManager.TCompanyTimeZoneOffset = tcompanyTimeZoneOffset;
                                                DataManager.TCompanyRoutingAvoid = tcompanyRoutingAvoid;

                                                // Messages parameters
                                                if (messageParameters != null)
                                                {
                                                    // Texts are converted from HTML to plain text before
                                                    // being stored; a null messageParameters is stored
                                                    // as null.
                                                    messageParameters.DriverTitle = CoreUtils.Strings.htmlToPlainText(messageParameters.DriverTitle);
                                                    messageParameters.DriverText = CoreUtils.Strings.htmlToPlainText(messageParameters.DriverText);
                                                    messageParameters.TravelerTitle = CoreUtils.Strings.htmlToPlainText(messageParameters.TravelerTitle);
                                                    messageParameters.TravelerText = CoreUtils.Strings.htmlToPlainText(messageParameters.TravelerText);
                                                }
                                                DataManager.MessageParameters = messageParameters;

                                                // Place types
                                                DataManager.PlaceTypes = placeTypes;

                                                // Favorite places
                                                DataManager.Places = places;

                                                // Traveler addresses
                                                GetTravelerAddresses(
                                                            (retreivedRequestId, travelerAddresses) =>
                                                            {
                                                                DataManager.TravelerAddresses = travelerAddresses;
                                                            },
                                                            (int _requestId, HttpStatusCode? _statusCode, int _code) =>
                                                            {
                                                                DataManager.TravelerAddresses  = new List<TravelerAddress>();
                                                            });

                                                // Order matters: listeners are notified, then
                                                // onSuccess runs, then the identity and credentials
                                                // are saved. An exception from a listener or from
                                                // onSuccess escapes before those saves.
                                                if (UserLoggedIn != null)
                                                {
                                                    UserLoggedIn.Invoke();
                                                }

                                                onSuccess(userType);

                                                SaveLastIdentity(email);
                                                if (saveCredentials)
                                                {
                                                    // Stores the code after the fallback above, so a
                                                    // later LoginWithSavedCredentials reuses the same
                                                    // company.
                                                    SaveCredentials(email, password, tcompanyCode);
                                                }
                                            },
                                            TCompanies =>
                                            {
                                                Console.WriteLine("SessionManager.LoginWithCredentials ambiguous login");
                                                onAmbiguous(TCompanies);
                                            },
                                            (requestId, statusCode, code) =>
                                            {
                                                Console.WriteLine("SessionManager.LoginWithCredentials ERROR : " + statusCode + " : " + code);
                                                onError(statusCode, code);
                                            });

            return loginRequest;
        }

        /// <summary>
        /// Logs failures before passing them on; the request id is forwarded unchanged to both
        /// callbacks.
        /// </summary>
        public static void GetTravelerAddresses(Action<int, List<TravelerAddress>> onSuccess, Action<int, HttpStatusCode?, int> onError)
        {
            VtcAPI.GetTravelerAddresses(
                (requestId, travelerAddresses) =>
                {
                    onSuccess(requestId, travelerAddresses);
                },
                (requestId, statusCode, code) =>
                {
                    Console.WriteLine("SessionManager.GetTravelerAddresses ERROR : " + statusCode + " : " + code);
                    onError(requestId, statusCode, code);
                });
        }

        /// <summary>
        /// Uses the fields filled by TryGetSavedCredentials; if they were never filled, email and
        /// password are null and the company falls back to the default.
        /// </summary>
        public static RestRequest LoginWithSavedCredentials(bool saveCredentials, Action<VtcAPI.UserType> onSuccess, Action<JsonArray> onAmbiguous, Action<HttpStatusCode?, int> onError)
        {
            return LoginWithCredentials(SavedEmail, SavedPassword, SavedTCompanyCode, saveCredentials, onSuccess, onAmbiguous, onError);
        }

        /// <summary>
        /// Besides the token and user type, this clears local data, the measures file, optionally
        /// the saved credentials, and the identity file, so the next login has no earlier user to
        /// compare with.
        /// </summary>
        public static void Logout(bool clearSavedCredentials = true)
        {
            Console.WriteLine("SessionManager.Logout");
            VtcAPI.ClearToken();
            UserType = VtcAPI.UserType.Undefined;
            ClearUserData(clearSavedCredentials);
            ClearLastIdentity();
        }

        /// <summary>
        /// Deletes only the measures file; LocationTracker's in-memory totals are left untouched.
        /// </summary>
        public static void ClearUserData(bool clearSavedCredentials = true)
        {
            DataManager.ClearAll();
            LocationTracker.DeleteSavedMeasures();
            if (clearSavedCredentials) ClearSavedCredentials();
        }

        /// <summary>
        /// Returns true whenever storage yields a bundle, even one whose fields are all null.
        /// Returns false when no storage was set or the read failed, for example because no file
        /// was saved.
        /// </summary>
        public static bool TryGetSavedCredentials()
        {
            Console.WriteLine("SessionManager.TryGetSavedCredentials");
            var credentials = CredentialsStorage == null ? null : CredentialsStorage.GetSavedCredentials();
            if (credentials != null)
            {
                SavedEmail = credentials.Email;
                SavedPassword = credentials.Password;
                SavedTCompanyCode = credentials.CompanyCode;

                Console.WriteLine("SessionManager.TryGetSavedCredentials email: " + SavedEmail);
                Console.WriteLine("SessionManager.TryGetSavedCredentials company: " + SavedTCompanyCode);

                return true;
            }
            else
            {
                Console.WriteLine("SessionManager.TryGetSavedCredentials found no credentials");
                return false;
            }
        }

        public static bool IsConnected()
        {
            return VtcAPI.IsConnected;
        }

        public static bool IsTraveler()
        {
            return UserType == VtcAPI.UserType.Traveler;
        }

        public static bool IsDriver()
        {
            return UserType == VtcAPI.UserType.Driver;
        }

        /// <summary>
        /// The boolean result of the storage write is ignored; with no storage this does nothing.
        /// </summary>
        private static void SaveCredentials(string email, string password, string tcompanyCode)
        {
            Console.WriteLine("SessionManager.SaveCredentials");
            Console.WriteLine("SessionManager.SaveCredentials email: " + email);
            Console.WriteLine("SessionManager.SaveCredentials company: " + tcompanyCode);

            if (CredentialsStorage != null) CredentialsStorage.SaveCredentials(email, password, tcompanyCode);
        }

        /// <summary>
        /// Puts a changed password in the saved credentials, when some are saved.
        /// </summary>
        public static void SavedPasswordChanged(string password)
        {
            var credentials = CredentialsStorage == null ? null : CredentialsStorage.GetSavedCredentials();
            // Reads the stored file again instead of the Saved fields and keeps the stored company
            // code; SavedPassword itself stays unchanged.
            if (credentials?.Email != null) SaveCredentials(credentials.Email, password, credentials.CompanyCode);
        }

        private static void ClearSavedCredentials()
        {
            Console.WriteLine("SessionManager.ClearSavedCredentials");
            if (CredentialsStorage != null) CredentialsStorage.ClearSavedCredentials();
        }

        /// <summary>
        /// Called after every successful login. It rewrites the one-line file, and through
        /// ClearLastIdentity it also resets the in-memory field to null.
        /// </summary>
        private static void SaveLastIdentity(string email)
        {
            Console.WriteLine("SessionManager.SaveLastIdentity");
            Console.WriteLine("SessionManager.SaveLastIdentity email: " + email);
            try
            {
                // Clear previous data
                ClearLastIdentity();

                // Write new data
                var data = new string[] { email };
                System.IO.File.WriteAllLines(LastIdentityFilePath, data);
            }
            catch (Exception e)
            {
                Console.WriteLine("SessionManager.SaveLastIdentity ERROR : " + e.Message);
            }
        }

        private static void ClearLastIdentity()
        {
            Console.WriteLine("SessionManager.ClearLastIdentity");
            try
            {
                System.IO.File.Delete(LastIdentityFilePath);
                // Set to null only after the delete succeeds; File.Delete does not throw for a
                // missing file.
                LastIdentity = null;
            }
            catch (Exception e)
            {
                Console.WriteLine("SessionManager.ClearLastIdentity ERROR : " + e.Message);
            }
        }

        private static string GetLastIdentity()
        {
            Console.WriteLine("SessionManager.GetLastIdentity");
            try
            {
                var data = System.IO.File.ReadAllLines(LastIdentityFilePath);
                // An empty file leaves LastIdentity at its earlier value, and blank text becomes
                // null. A missing file throws, returns null and leaves the field as it was.
                if (data.Length > 0) LastIdentity = data[0];
                if (string.IsNullOrWhiteSpace(LastIdentity)) LastIdentity = null;
                Console.WriteLine("SessionManager.GetLastIdentity email: " + LastIdentity);
                return LastIdentity;
            }
            catch (Exception e)
            {
                Console.WriteLine("SessionManager.GetLastIdentity ERROR : " + e.Message);
                return null;
            }
        }
    }
}
