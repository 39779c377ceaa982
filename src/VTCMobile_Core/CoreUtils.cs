/*
 * Turns raw values into display strings and classifies trip orders. Durations, numbers, distances,
 * prices and dates are formatted with one lazily cached culture from GetCultureInfo, so the output
 * does not follow the device locale, while TryParseDouble parses with the current culture. Nested
 * static classes group several other helpers: Unix timestamp conversion, phone number parsing and
 * formatting through the PhoneNumbers library, payment card display, file reading, HTML-to-text
 * cleanup, and trip order tests keyed on string status codes. They also hold a country list kept
 * in shared static lists, which InitWithData must fill before lookups find anything. Most
 * formatters return null for a null input instead of throwing.
 */
using System;
using static VTCMobile_Core.VtcApp.VtcUser;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Json;

namespace VTCMobile_Core
{
    public static class CoreUtils
    {
        /// <summary>
        /// Selects how FormattedDuration shows durations of an hour or more; below an hour both
        /// values give the same "N min" output.
        /// </summary>
        public enum DurationFormatEnum
        {
            Default,
            MinimumPrecision, // Will cut DISPLAYED minutes if more than 60
        }

        /// <summary>
        /// Converts to whole seconds, dropping any fraction toward zero, and delegates to the int
        /// overload; a null TimeSpan gives null.
        /// </summary>
        public static string FormattedDuration(TimeSpan? duration, DurationFormatEnum format=DurationFormatEnum.Default)
        {
            if (!duration.HasValue)
                return null;
            return FormattedDuration((int)duration.Value.TotalSeconds, format);
        }

        /// <summary>
        /// Integer division truncates at each step, so leftover seconds never round up: 3725
        /// seconds gives 62 minutes and 1 hour, shown as "1 h 2 min", or "1 h" with
        /// MinimumPrecision, and 59 seconds gives "0 min". Hours are not split into days, so 90000
        /// seconds gives "25 h 0 min".
        /// </summary>
        public static string FormattedDuration(int? seconds, DurationFormatEnum format=DurationFormatEnum.Default)
        {
            if (!seconds.HasValue)
                return null;

            string formatted = string.Empty;

            int? minutes = (seconds/60);
            int? hours = (minutes/60);

            if (hours > 0)
            {
                int? remainingMinutes = minutes;
                // Both values are non-null here because seconds was checked above, so the guard
                // always passes and this leaves only the minutes past the whole hours.
                if (remainingMinutes.HasValue && hours.HasValue)
                    remainingMinutes -= (hours * 60);
                formatted = hours + " h";
                if (format != DurationFormatEnum.MinimumPrecision)
                    formatted += " " + remainingMinutes + " min";
            }
            else
            {
                formatted = minutes + " min";
            }

            return formatted;
        }


        /// <summary>
        /// Cache for GetCultureInfo; it stays null until the first formatting call fills it and is
        /// never reset afterwards.
        /// </summary>
        static private CultureInfo CultureInfo = null;

        /// <summary>
        /// Builds the French (France) culture on first use. If the platform cannot provide it, the
        /// exception is logged and the invariant culture is cached instead, so later calls never
        /// retry. All number, price and date formatting in this class goes through it.
        /// </summary>
        static CultureInfo GetCultureInfo()
        {
            if (CultureInfo == null)
            {
                CultureInfo cultureInfo = null;
                try
                {
                    cultureInfo = CultureInfo.GetCultureInfo("fr-FR");
                }
                catch(Exception e)
                {
                    Console.WriteLine("CoreUtils.GetCultureInfo NOTICE : "+e.Message);
                }
                if (cultureInfo == null)
                    cultureInfo = CultureInfo.InvariantCulture;
                CultureInfo = cultureInfo;
            }
            return CultureInfo;
        }

        /// <summary>
        /// Formats the value with the current culture through string concatenation and asks
        /// int.TryParse whether the text is a whole number. So 3.0 prints as "3" and gives true,
        /// and 3.5 gives false. Null becomes "" and gives false, and a whole number beyond the int
        /// range also gives false.
        /// </summary>
        public static bool ValueIsInteger(double? value)
        {
            int tryIntValue = 0;
            return int.TryParse(""+value, out tryIntValue);
        }

        /// <summary>
        /// Builds a standard numeric format string: the format letter defaults to "F" and
        /// numberOfDecimals is appended as its precision. So (1234.5, 2) uses "F2" and, under the
        /// French culture, gives "1234,50". Without numberOfDecimals the culture's default
        /// precision for that format applies.
        /// </summary>
        public static string FormattedNumber(double? value, int? numberOfDecimals=null, string format=null)
        {
            if (!value.HasValue)
                return null;

            if (string.IsNullOrWhiteSpace(format))
                format = "F";
            if (numberOfDecimals.HasValue)
                format += numberOfDecimals;
            return value.Value.ToString(format, GetCultureInfo());
        }

        /// <summary>
        /// Values are labelled as metres. Values of 1000 or more are divided by 1000 and shown in
        /// km with one decimal, and smaller ones in m with no decimals. Under the French culture
        /// 1534 gives "1,5 km" and 250 gives "250 m". Rounding happens after the unit is chosen, so
        /// 999.6 gives "1000 m".
        /// </summary>
        public static string FormattedDistance(double? distance)
        {
            if (!distance.HasValue)
                return null;

            string distanceUnit = string.Empty;
            int numberOfDecimals = 0;
            if (distance >= 1000)
            {
                distance = (distance / 1000);
                distanceUnit = "km";
                numberOfDecimals = 1;
            }
            else
            {
                distanceUnit = "m";
                numberOfDecimals = 0;
            }

            string formattedDistance = FormattedNumber(distance, numberOfDecimals);
            if (!string.IsNullOrWhiteSpace(formattedDistance))
                formattedDistance = formattedDistance + " " + distanceUnit;
            else
                formattedDistance = null;

            return formattedDistance;
        }

        /// <summary>
        /// With the symbol, the "C" format uses the culture's currency symbol and its own decimal
        /// count. Without it, the amount is shown with exactly two decimals and no symbol.
        /// </summary>
        public static string FormattedPrice(double? price, bool withCurrencySymbol=true)
        {
            if (!price.HasValue)
                return null;
            
            if (withCurrencySymbol)
                return FormattedNumber(price, null, "C");
            return FormattedNumber(price, 2);
        }

        /// <summary>
        /// Truncates toward negative infinity at two decimals instead of rounding, so 12.349 gives
        /// 12.34 and -1.231 gives -1.24.
        /// </summary>
        public static double GetPriceRounded(double price)
        {
            return Math.Floor(price * 100) / 100;
        }

        /// <summary>
        /// Assumes ',' as decimal separator. If it tries to parse a decimal with '.' we accept it anyway, for lack of support of alternative decimal separator at the Json den/serializer level
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        public static bool TryParseDouble(string input, out double output)
        {
            // A null input reports failure with output 0 rather than throwing.
            if (input == null)
            {
                output = default(double);
                return false;
            }
            // Both separator forms are parsed with the current culture, without thousands
            // separators. "1,5" is first tried as "1.5", and if that is rejected it is tried as
            // "1,5", so whichever decimal separator the culture accepts wins.
            if (double.TryParse(input.Replace(',', '.'), NumberStyles.Float, CultureInfo.CurrentCulture, out output))
            {
                return true;
            }
            else if (double.TryParse(input.Replace('.', ','), NumberStyles.Float, CultureInfo.CurrentCulture, out output))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    

        /// <summary>
        /// Accepts letters, digits and ._%+- before the @, then a domain of letters, digits, dots
        /// and hyphens, then a final suffix of only 2 to 4 letters. A null email throws
        /// ArgumentNullException from Regex.IsMatch.
        /// </summary>
        public static bool IsEmailValid(string email)
        {
            return Regex.IsMatch(email, @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,4}$");
        }

        /// <summary>
        /// String equality here is ordinal and case-sensitive. A null needle matches only a null
        /// entry, and an empty haystack gives false. Status checks below call it as
        /// IsInSet(order.Status, "0", "1").
        /// </summary>
        public static bool IsInSet(string needle, params string[] haystack)
        {
            for (int i = 0; i < haystack.Length; ++i)
            {
                if (needle == haystack[i])
                {
                    return true;
                }
            }
            return false;
        }
            
        /// <summary>
        /// Returns the child only when jsonValue is an object holding key with a non-null value of
        /// exactly jsonType. A missing parent, a missing key, a null child or a type mismatch all
        /// give null, so callers cannot tell these cases apart.
        /// </summary>
        public static JsonValue TryGetJsonValue(JsonValue jsonValue, string key, JsonType jsonType)
        {
            if (jsonValue != null
                && jsonValue.JsonType == JsonType.Object
                && jsonValue.ContainsKey(key)
                && jsonValue[key] != null
                && jsonValue[key].JsonType == jsonType)
            {
                return jsonValue[key];
            }
            return null;
        }


        /// <summary>
        /// API DateTime Format is in seconds, while .NET uses 100ns ticks
        /// See http://msdn.microsoft.com/en-us/library/system.datetime.ticks.aspx
        /// See http://msdn.microsoft.com/en-us/library/system.timespan.ticksperday
        /// Thanks to http://stackoverflow.com/questions/249760/how-to-convert-unix-timestamp-to-datetime-and-vice-versa
        /// </summary>
        public static class Date
        {
            /// <summary>
            /// Converts DateTime to its Timestamp representation stored as int32. (Converts DateTime to seconds without Milliseconds or Ticks)
            /// </summary> 
			public static int ToTimestamp(DateTime datetime) 
			{
			    // Both sides are converted to UTC before subtracting, and ToUniversalTime treats a
			    // DateTime of Kind Unspecified as local. The cast drops fractional seconds toward
			    // zero.
			    return (int)(datetime.ToUniversalTime() - unixreference.ToUniversalTime()).TotalSeconds;
			}
                                                     
			/// <summary>
			/// Converts DateTime to its Timestamp representation stored as int32, Removes Timezone
            /// </summary> 
			public static int ToLocalTimestamp(DateTime datetime) 
			{
                // DateTime subtraction ignores Kind, so datetime is not converted: its clock
                // reading is counted from the UTC reference. A Local 10:00 and a Utc 10:00 on the
                // same day give the same number here, whereas ToTimestamp gives results that
                // differ by the local offset.
                return (int)(datetime - unixreference.ToUniversalTime()).TotalSeconds;
			}
                        
			/// <summary>
            /// Converts DateTimeOffset to its Timestamp representation stored as int32
			/// </summary> 
			public static int ToTimestamp(DateTimeOffset datetimeOffset) 
			{
                // UtcDateTime already has Kind Utc, so ToTimestamp's conversion leaves it
                // unchanged and the input's offset has no effect on the result.
                return ToTimestamp(datetimeOffset.UtcDateTime);
            }

            /// <summary>
			/// Converts int32 from a Timestamp to its DateTime representation 
			/// </summary> 
			public static DateTime DateTimeFromTimestamp(int timestamp) 
			{
                // The result has Kind Utc, and a negative timestamp gives a moment before the
                // reference.
                return unixreference.ToUniversalTime().AddSeconds(timestamp);
			}

			/// <summary>
            /// Converts int32 from a Timestamp to its DateTimeOffset representation 
			/// </summary> 
            public static DateTimeOffset DateTimeOffsetFromTimestamp(int timestamp, int offset_minutes=0) 
            {
                // Wrapping a Utc DateTime yields offset zero, and ToOffset then changes only the
                // displayed offset, not the instant: timestamp 0 with offset_minutes 60 shows
                // 01:00 at +01:00. ToOffset throws for offsets beyond plus or minus 14 hours.
                return new DateTimeOffset(DateTimeFromTimestamp(timestamp)).ToOffset(TimeSpan.FromMinutes(offset_minutes));
            }

            public static TimeSpan GetUTCOffset()
            {
                // The legacy TimeZone API is queried at the current moment, so the offset is the
                // one in effect now, daylight saving included, whatever date it is later applied
                // to.
                return System.TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now);
            }

            /// <summary>
            /// Moves a date to the given offset in minutes, or to the device's current offset when
            /// offset is null. The instant is unchanged: offset 120 shows an 08:00 UTC instant as
            /// 10:00 +02:00. A null date passes through as null.
            /// </summary>
            public static DateTimeOffset? ApplyDateTimeOffset(DateTimeOffset? date, int? offset)
            {
                if (date.HasValue)
                    date = date.Value.ToOffset(offset.HasValue ? TimeSpan.FromMinutes(offset.Value) : GetUTCOffset());
                return date;
            }

            public static string FormattedDate(DateTimeOffset? date)
            {
                if (!date.HasValue)
                    return null;
                // With the French culture, "dddd" writes the full weekday name in French before
                // the day, month and year joined with dots.
                return date.Value.ToString("dddd dd.MM.yyyy", GetCultureInfo());
            }

            public static string FormattedTime(DateTimeOffset? date)
            {
                if (!date.HasValue)
                    return null;
                // "HH" is the 24-hour clock, so 2 p.m. shows as "14:00"; the hour is read in the
                // date's own offset.
                return date.Value.ToString("HH:mm", GetCultureInfo());
            }

            public static string FormattedDateTime(DateTimeOffset? date, string format="dd.MM.yyyy HH:mm")
            {
                if (!date.HasValue)
                    return null;
                // Any custom or standard format string may be passed, and the cached culture still
                // supplies names and separators.
                return date.Value.ToString(format, GetCultureInfo());
            }


            /// <summary>
            /// Holds the Unix epoch midnight converted through the legacy local time zone when the
            /// type is initialized. Every method above calls ToUniversalTime on it before use.
            /// </summary>
            static DateTime unixreference = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0));
        }




        public static class PhoneNumber
        {

            static PhoneNumbers.PhoneNumberUtil PhoneUtil
            {
                get
                {
                    // Fetches the library's shared instance on each access; nothing is stored in
                    // this class.
                    return PhoneNumbers.PhoneNumberUtil.GetInstance();
                }
            }

            static string CountryCodeForInput(string phoneNumberCountryCode)
            {
                // A null or blank code falls back to Settings.PhoneNumberDefaultCountryCode. The
                // result is the region hint the library uses for numbers written without an
                // international prefix.
                string defaultCountry = Settings.PhoneNumberDefaultCountryCode;
                string countryCodeForInput = defaultCountry;
                if (!string.IsNullOrWhiteSpace(phoneNumberCountryCode))
                    countryCodeForInput = phoneNumberCountryCode;
                return countryCodeForInput;
            }

            public static string Canonical(string phonenumber, string phoneNumberCountryCode)
            {
                // Gives the E.164 form, a "+" followed by the country code and digits with no
                // spaces. Text that cannot be parsed is returned unchanged, and null stays null.
                if (phonenumber == null)
                    return phonenumber;
                
                return FormatPhoneNumber(phonenumber, phoneNumberCountryCode, PhoneNumbers.PhoneNumberFormat.E164);
            }

            public static string Formatted(string phonenumber, string phoneNumberCountryCode)
            {
                // Gives the library's national layout for the number's country, falling back to
                // the raw input when parsing fails.
                if (phonenumber == null)
                    return phonenumber;
                
                return FormatPhoneNumber(phonenumber, phoneNumberCountryCode, PhoneNumbers.PhoneNumberFormat.NATIONAL);
            }

            public static bool IsValid(string phonenumber, string phoneNumberCountryCode)
            {
                // True only when parsing succeeds and the library judges the number valid; any
                // parse failure yields false.
                string countryCode = CountryCodeForInput(phoneNumberCountryCode);

                bool isValid = false;


                // ParsePhoneNumber resolves the country code again, which leaves an already
                // resolved code unchanged.
                var phoneNumber = ParsePhoneNumber(phonenumber, countryCode);

                if (phoneNumber != null)
                {
                    if (PhoneUtil.IsValidNumber(phoneNumber)){
                        isValid = true;
                    }
                 
                }

                return isValid;
            }
                
            public static PhoneNumbers.PhoneNumber ParsePhoneNumber(string phoneNumber, string phoneNumberCountryCode)
            {
                string countryCode = CountryCodeForInput(phoneNumberCountryCode);
                PhoneNumbers.PhoneNumber number = null;
                // Returns null when the library rejects the text. Only NumberParseException is
                // caught, so other exceptions reach the caller.
                try
                {
                    number = PhoneUtil.Parse(phoneNumber, countryCode);
                }
                catch (PhoneNumbers.NumberParseException ex)
                {
                    Console.WriteLine("CoreUtils.PhoneNumber.IsValid Exception "+ex?.GetType()+" "+ex?.Message);
                }
                return number;
            }

            public static string FormatPhoneNumber(string phoneNumber, string phoneNumberCountryCode, PhoneNumbers.PhoneNumberFormat format)
            {
                // Parsing and formatting are chained so that a parse failure, or an empty
                // formatted result, returns the caller's original text rather than null.
                string countryCode = CountryCodeForInput(phoneNumberCountryCode);

                string result = null;

                var number = ParsePhoneNumber(phoneNumber, countryCode);
                if (number != null)
                {
                    result = PhoneUtil.Format(number, format);
                }

                if (string.IsNullOrWhiteSpace(result))
                    result = phoneNumber;

                return result;
            }
        }




        public static class Payment
        {
            public static string LastFourCardNumbers(PaymentInformation payment)
            {
                // Returns the final four characters of the stored number, so a 16-digit number
                // gives its last four digits; a shorter number is returned whole. A null payment
                // or number gives null.
                if (payment == null)
                    return null;
                
                if (payment.Number == null)
                    return null;
                
                return payment.Number.Length >= 4 ? payment.Number.Substring(payment.Number.Length - 4) : payment.Number;
            }

            public static string FormattedExpirationDate(PaymentInformation payment)
            {
                // String concatenation turns null parts into empty text, so a null payment or
                // Expiration gives "/" rather than null.
                return payment?.Expiration?.Month + "/" + payment?.Expiration?.Year;
            }
        }


        public static class Files
        {
            public static byte[] GetFileContent(string path)
            {
                byte[] content = null;

                // Any exception, such as a missing file or denied access, is swallowed and
                // reported as a null result, so callers cannot tell why reading failed.
                try
                {
                    content = System.IO.File.ReadAllBytes(path);
                }
                catch (Exception)
                {
                }
                return content;
            }
        }


        public static class CountryList
        {
            /// <summary>
            /// InitWithData sets this once parsing finishes; until then the lists are empty and
            /// lookups give null. Nothing resets it.
            /// </summary>
            public static bool Initialized = false;

            /// <summary>
            /// Names and codes are parallel lists: each index in one belongs to the same country as
            /// that index in the other, and InitWithData always adds to both together.
            /// </summary>
            static List<string> CountryNames = new List<string>();

            static List<string> CountryCodes = new List<string>();

            public static List<string> GetCountryNames()
            {
                // Returns the live shared list, so a later InitWithData, or a caller's own edits,
                // are seen through the same reference.
                return CountryNames;
            }

            public static List<string> GetCountryCodes()
            {
                return CountryCodes;
            }

            public static string GetNameForCode(string code)
            {
                string name = null;

                // Finds the first matching code, case-sensitively; an unknown code gives null.
                int index = CountryCodes.IndexOf(code);
                if (index >= 0 && index < CountryNames.Count)
                {
                    name = CountryNames[index];
                }
                return name;
            }

            public static void InitWithData(string data)
            {
                // Replaces any earlier content rather than appending. Each non-empty line becomes
                // one country: the line "Korea, Republic of",KR splits into three fields, the
                // first two are joined back as Korea, Republic of, and KR becomes the code. Lines
                // without a comma are skipped. A null data throws before Initialized is set.
                CountryNames.Clear();
                CountryCodes.Clear();

                string[] linesInput = data.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (linesInput != null)
                {
                    foreach (var line in linesInput)
                    {
                        if (line != null)
                        {
                            // The last column is the code; commas before it belong to the name. Double quotes are removed from the name.
                            var fields = line.Split(',');
                            if (fields.Length > 1)
                            {
                                string name = fields[0]?.Trim('"');
                                for (int i = 1; i < fields.Length - 1; i++)
                                {
                                    name += ","+fields[i]?.Trim('"');
                                }
                                // The code is not trimmed, so a quoted or space-padded code keeps
                                // those characters and must be looked up the same way.
                                string code = fields[fields.Length - 1];
                                CountryNames.Add(name);
                                CountryCodes.Add(code);
                            }
                        }
                    }
                }
                // Set even when no line produced an entry.
                Initialized = true;
            }
        }


        public static class Strings
        {
            /// <summary>
            /// Upper Case First Letter, thanks to http://stackoverflow.com/questions/3181876/capitalize-first-letter-of-first-name-and-last-name
            /// </summary>
            /// <param name="input"></param>
            /// <returns></returns>
            public static string UcFirst(string input)
            {
                // Only the first character changes, using the current culture's casing, and the
                // rest is kept, so "hELLO" gives "HELLO". Null or empty input is returned as is.
                if (string.IsNullOrEmpty(input))
                    return input;
                if (input.Length == 1)
                    return input.ToUpper();
                return (char.ToUpper(input[0]) + input.Substring(1));
            }

            public static string SmartJoin(string glue, params string[] strings_in)
            {
                // Drops null, empty and whitespace-only parts before joining, so no doubled
                // separators appear. SmartJoin(", ", "a", " ", null, "b") gives "a, b", and
                // all-blank input gives "". A null array throws when iterated.
                List<string> stringscleaned = new List<string>();

                foreach (var st in strings_in)
                {
                    if (!string.IsNullOrWhiteSpace(st))
                        stringscleaned.Add(st);
                }

                return string.Join(glue, stringscleaned);
            }

            public static string SmartJoin(string glue, List<string> strings_in)
            {
                // A null list throws when ToArray is called.
                return SmartJoin(glue, strings_in.ToArray());
            }

            public static string stripHtmlTags(string text)
            {
                // The lazy pattern removes each shortest span from "<" to the next ">", across
                // newlines too, so "<p>Hi</p>" gives "Hi". A "<" with no later ">" is left in
                // place.
                if (text != null)
                    return Regex.Replace(text, "<(.|\\n)*?>", string.Empty);
                return null;
            }

            public static string decodeHtmlEntities(string text)
            {
                // Named and numeric references are decoded, so "&amp;" becomes "&" and "&#233;"
                // becomes its accented letter.
                if (text != null)
                    return System.Net.WebUtility.HtmlDecode(text);
                return null;
            }

            public static string htmlToPlainText(string text)
            {
                // Tags are stripped before entities are decoded, so encoded markup such as
                // "&lt;b&gt;" survives as visible text.
                if (text != null)
                    return decodeHtmlEntities(stripHtmlTags(text));
                return null;
            }
        }


        public static class TripOrders
        {
            public enum TripOrderTagEnum
            {
                DriverPending,
                DriverComing,
                DriverWaiting,
                ValidatedByDriver,
                ValidatedManually,
                Complete,
                Contested,
                Cancelled,
                PaymentInProgress, // Considered In Progress
                PaymentPending, // Considered as Complete as well, as well as others below this one
                PaymentFailed,
                NoPayment, // Free ride
                None // Nothing special
            }

            public static List<DateTimeOffset?> GetOrderHours(TripOrder order, DateTimeOffset? overridenStartDate=null, DateTimeOffset? overridenEndDate=null)
            {
                // Returns a two-item list, start then end, or null for a null order. Each override
                // replaces the order's own value. When the end is not overridden, it is computed
                // by the order from the chosen start, so an overridden start is what that
                // computation receives.
                if (order == null)
                    return null;
                
                DateTimeOffset? startDate = null;
                if (overridenStartDate != null)
                {
                    startDate = overridenStartDate.Value;
                }
                else
                {
                    startDate = order.RealOrPlannedStartDate;
                }

                DateTimeOffset? endDate = null;
                if (overridenEndDate != null)
                {
                    endDate = overridenEndDate;
                }
                else
                {
                    endDate = order.RealOrPlannedEndDateForStartDate(startDate);
                }

                var tripOrderHours = new List<DateTimeOffset?>();
                tripOrderHours.Add(startDate);
                tripOrderHours.Add(endDate);
                return tripOrderHours;
            }

            public static List<Placemark> GetOrderAddressesAsPlacemarks(TripOrder order)
            {
                // Always returns two placemarks, start then end; a null order gives two placemarks
                // whose fields are all null rather than a null list.
                Placemark startPlacemark = new Placemark { 
                    Label = order?.StartAddressLabel,
                    Number = order?.StartAddressNumber,
                    Road = order?.StartAddressRoad,
                    PostCode = order?.StartAddressPostCode,
                    City = order?.StartAddressCity,
                    Country = order?.StartAddressCountry
                };

                Placemark endPlacemark = new Placemark { 
                    Label = order?.EndAddressLabel,
                    Number = order?.EndAddressNumber,
                    Road = order?.EndAddressRoad,
                    PostCode = order?.EndAddressPostCode,
                    City = order?.EndAddressCity,
                    Country = order?.EndAddressCountry
                };

                var addresses = new List<Placemark>();
                addresses.Add(startPlacemark);
                addresses.Add(endPlacemark);
                return addresses;
            }

            public static string GetDisplayableOrderAddress(Placemark placemark)
            {
                // Builds up to three parts joined with ", ": the label, then number and road
                // joined by a space, then postcode and city joined by a space, each skipped when
                // blank. So Label L, Number N, Road R, PostCode P and City C give "L, N R, P C",
                // and without a label "N R, P C". Country is not shown, and a placemark with every
                // field blank gives "". A null placemark throws.
                List<string> lineArr = new List<string>();

                string label = null;
                if (!string.IsNullOrWhiteSpace(placemark.Label))
                    label = placemark.Label;

                if (!string.IsNullOrWhiteSpace (placemark.Number))
                    lineArr.Add (placemark.Number);
                if (!string.IsNullOrWhiteSpace (placemark.Road))
                    lineArr.Add (placemark.Road);
                string line1 = string.Join (" ", lineArr);
                lineArr.Clear ();
                if (!string.IsNullOrWhiteSpace (placemark.PostCode))
                    lineArr.Add (placemark.PostCode);
                if (!string.IsNullOrWhiteSpace (placemark.City))
                    lineArr.Add (placemark.City);
                string line2 = string.Join (" ", lineArr);

                lineArr.Clear ();
                if (!string.IsNullOrWhiteSpace (label))
                    lineArr.Add (label);
                if (!string.IsNullOrWhiteSpace (line1))
                    lineArr.Add (line1);
                if (!string.IsNullOrWhiteSpace (line2))
                    lineArr.Add (line2);
                string fulladdress = string.Join (", ", lineArr);

                lineArr.Clear ();
                return fulladdress;
            }

            public static List<string> GetDisplayableOrderAddresses(TripOrder order)
            {
                // GetOrderAddressesAsPlacemarks always yields two placemarks, so both entries are
                // built and neither is null, though either may be "".
                List<Placemark> addresses = GetOrderAddressesAsPlacemarks(order);

                string startAddress = (addresses?.Count > 0) ? GetDisplayableOrderAddress(addresses[0]) : null;
                string endAddress = (addresses?.Count > 1) ? GetDisplayableOrderAddress(addresses[1]) : null;

                var displayableOrderAddresses = new List<string>();
                displayableOrderAddresses.Add(startAddress);
                displayableOrderAddresses.Add(endAddress);
                return displayableOrderAddresses;
            }

            public static TripOrderTagEnum GetOrderTag(TripOrder order)
            {
                // Status codes are compared as strings, and a null order throws. Codes 7, 8, 12
                // and 13 are decided by PaymentStatus alone, and any payment status not listed
                // falls to PaymentFailed. So 8 and 13, which OrderIsCancelled counts as cancelled,
                // are tagged by payment rather than Cancelled. Status 0 gives DriverPending only
                // for non-reservations, so a reservation at 0 falls through to None, as do
                // statuses 1, 4 and 5.
                if (order.Status == "7"
                    || order.Status == "12"
                    || order.Status == "8"
                    || order.Status == "13") {

                    if (order.PaymentStatus == PaymentStatusEnum.Pending) {
                        return TripOrderTagEnum.PaymentPending;
                    }
                    else if (order.PaymentStatus == PaymentStatusEnum.NoPayment 
                        || order.PaymentStatus == PaymentStatusEnum.NotDone) {
                        return TripOrderTagEnum.NoPayment;
                    }
                    else if (order.PaymentStatus == PaymentStatusEnum.SecureModePending 
                        || order.PaymentStatus == PaymentStatusEnum.InProgress) {
                        return TripOrderTagEnum.PaymentInProgress;
                    }
                    else {
                        return TripOrderTagEnum.PaymentFailed;
                    }
                }
                else if (order.Status == "10") {
                    return TripOrderTagEnum.Complete;
                }
                else if (order.Status == "9") {
                    return TripOrderTagEnum.Contested;
                }
                else if (order.Status == "11") {
                    return TripOrderTagEnum.Cancelled;
                }
                else if (order.Status == "0" && !OrderIsReservation(order)) {
                    return TripOrderTagEnum.DriverPending;
                }
                else if (order.Status == "2") {
                    return TripOrderTagEnum.DriverComing;
                }
                else if (order.Status == "3") {
                    return TripOrderTagEnum.DriverWaiting;
                }
                else if (order.Status == "6") {
                    if (order.RegisteredManualValidation) {
                        return TripOrderTagEnum.ValidatedManually;
                    }
                    else {
                        return TripOrderTagEnum.ValidatedByDriver;
                    }
                }

                return TripOrderTagEnum.None;
            }

            public static bool OrderIsWaitingForDispatchResult(TripOrder order)
            {
                // The null-conditional access makes this check, and the others written with ?.,
                // return false for a null order, since null never equals a status string.
                return order?.Status == "0";
            }

            public static bool OrderIsDriverAffectedOrComing(TripOrder order)
            {
                return order?.Status == "1" || order?.Status == "2";
            }

            public static bool OrderIsDriverComing(TripOrder order)
            {
                return order?.Status == "2";
            }

            public static bool OrderIsDriverWaiting(TripOrder order)
            {
                return order?.Status == "3";
            }

            public static bool OrderIsDriverComingOrWaiting(TripOrder order)
            {
                return OrderIsDriverComing(order) || OrderIsDriverWaiting(order);
            }

            public static bool OrderHasNotStartedYet(TripOrder order)
            {
                // Covers the four pre-trip codes 0 to 3 whether or not the order is a reservation.
                return 
                    order?.Status == "0"
                    || order?.Status == "1"
                    || order?.Status == "2"
                    || order?.Status == "3";
            }

            public static bool OrderIsCancelled(TripOrder order)
            {
                // A null order throws here, as in every other check below that reads Status
                // without ?..
                return
                    order.Status == "8"
                    || order.Status == "11"
                    || order.Status == "13";
            }

            public static bool OrderIsRunning(TripOrder order)
            {
                // Counts codes 0 to 5 regardless of reservation, so a reservation at 0 or 1 is
                // running here but not in the traveler or driver variants.
                return
                    order.Status == "0"
                    || order.Status == "1"
                    || order.Status == "2"
                    || order.Status == "3"
                    || order.Status == "4"
                    || order.Status == "5";
            }

            public static bool OrderNeedsToShowManualValidation(TripOrder order)
            {
                // True for codes 1 to 6 and 9; codes 0, 7, 8 and 10 to 13 give false.
                return
                    order.Status == "1"
                    || order.Status == "2"
                    || order.Status == "3"
                    || order.Status == "4"
                    || order.Status == "5"
                    || order.Status == "6"
                    || order.Status == "9";
            }

            public static bool OrderHasDriver(TripOrder order)
            {
                // Requires both a driver object and its RemoteId; a null order gives false.
                return order?.Driver != null && order?.Driver?.RemoteId != null;
            }

            public static bool OrderIsRuningOrderForTraveler(TripOrder order)
            {
                // Differs from the driver variant only in counting status 6 as running. Statuses 0
                // and 1 count only for non-reservations, because reservations in those statuses
                // are reported as upcoming instead.
                return IsInSet(order.Status, "2", "3", "4", "5", "6")
                    || (IsInSet(order.Status, "0", "1") && !OrderIsReservation(order));
            }

            public static bool OrderIsRuningOrderForDriver(TripOrder order)
            {
                return IsInSet(order.Status, "2", "3", "4", "5")
                    || (IsInSet(order.Status, "0", "1") && !OrderIsReservation(order));
            }

            public static bool OrderIsReservation(TripOrder order)
            {
                return order.StartDateReserved != null;
            }

            public static bool OrderIsUpcomingReservationForTraveler(TripOrder order)
            {
                // Together with the running checks, this splits statuses 0 and 1: reservations are
                // upcoming and other orders are running.
                return OrderIsReservation(order)
                    && IsInSet(order.Status, "0", "1");
            }

            public static bool OrderIsUpcomingReservationForDriver(TripOrder order)
            {
                return OrderIsReservation(order)
                    && IsInSet(order.Status, "0", "1");
            }

            public static List<TripOrder> FilterEarlyCancellations(List<TripOrder> allOrders)
            {
                // Builds a new list, never null, and keeps the input order without modifying the
                // input. Null entries are dropped. Orders with status 8 or 11 are also dropped
                // when CancellationCause is 1 or 2, or when no driver with a RemoteId is set.
                // Status 13 is always kept.
                var filteredList = new List<TripOrder>();

                if (allOrders == null)
                    return filteredList;

                foreach (var order in allOrders)
                {
                    if (order == null)
                        continue;

                    if (order.Status == "8"
                        || order.Status == "11") {
                        if (order.CancellationCause == 1
                            || order.CancellationCause == 2
                            || (order.Driver == null || order.Driver.RemoteId == null)) {
                            continue;
                        }
                    }
                    filteredList.Add(order);
                }

                return filteredList;
            }

            public static bool PromoCodeConsideredApplied(TripOrder order)
            {
                // Comparing the flags with == true makes a null order or a null flag count as
                // false; both flags must be true.
                return (order?.HasPromoCode==true) && (order?.PromoCodeApplied==true);
            }
        }
    }

}
