/*
 * Reads claims from a JSON Web Token by base64url-decoding its middle segment and parsing it as a
 * JSON object. Its exp claim gives the expiry that decides whether the token is expired or close
 * to it. Every decoding failure is logged and becomes null, which IsExpiredOrAboutTo counts as
 * expired.
 */
using System;
using System.Json;
using System.Text;
using static VTCMobile_Core.CoreUtils;

namespace VTCMobile_Core
{
    public static class JWT
    {
        public static JsonObject DecodePayload(string token)
        {
            try
            {
                // A token with fewer than two dot-separated segments throws at parts[1] and
                // returns null; a payload that is not a JSON object fails the cast and also
                // returns null.
                var parts = token.Split('.');
                var payload = parts[1];
                var decodedPayload = Base64UrlDecode(payload);
                var jsonPayload = (JsonObject)JsonValue.Parse(decodedPayload);
                return jsonPayload;
            }
            catch(Exception e)
            {
                Console.WriteLine("JWT.DecodePayload ERROR " + e.Message);
                return null;
            }
        }

        // Return DateTime in UTC
        public static DateTime? GetExpirationDate(string token)
        {
            try
            {
                // A null payload or an absent exp claim throws inside the try, so this method
                // returns null for them as well.
                var jsonPayload = DecodePayload(token);
                var expDate = Date.DateTimeFromTimestamp((int)jsonPayload["exp"]);
                return expDate;
            }
            catch(Exception e)
            {
                Console.WriteLine("JWT.GetExpirationDate ERROR " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// minRemaingLifetime is in milliseconds and is compared against the time left until the
        /// UTC expiry. A token without a readable expiry counts as expired.
        /// </summary>
        public static bool IsExpiredOrAboutTo(string token, int minRemaingLifetime)
        {
            var expirationDate = JWT.GetExpirationDate(token);
            // Lifted subtraction gives a null span for a null expiry. Example: an expiry 30 s away
            // with minRemaingLifetime 60000 gives 30 s < 60 s, so the result is true.
            var remainingLifeTime = expirationDate - DateTime.UtcNow;
            return remainingLifeTime == null || remainingLifeTime < TimeSpan.FromMilliseconds(minRemaingLifetime);
        }

        private static string Base64UrlDecode(string input)
        {
            // Restores the padding that base64url leaves out: a 22-character segment has mod4 2
            // and gains two '=' to reach 24. A length of 4n+1 gets three '=' and
            // Convert.FromBase64String rejects it.
            var mod4 = input.Length % 4;
            if (mod4 != 0)
            {
                var padLen = 4 - mod4;
                input = input.PadRight(input.Length + padLen, '=');
            }
            // Maps the URL-safe alphabet back to standard Base64 before decoding.
            input = input.Replace('-', '+').Replace('_', '/');
            var bytes = Convert.FromBase64String(input);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
