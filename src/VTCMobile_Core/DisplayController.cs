/*
 * Turns promo codes and numeric values into display strings, through a single shared instance
 * created on first use of Instance. The PromoCode overloads read the code or discount from the
 * entity and hand off to the string-based or number-based formatters. Null inputs give an empty
 * string rather than null.
 */
using System;
using SQLite;

namespace VTCMobile_Core
{
    public class DisplayController
    {
        protected DisplayController()
        {
        }

        static DisplayController _Instance = null;
        /// <summary>
        /// Built lazily on first access; the protected constructor means only this class or a
        /// subclass can create one.
        /// </summary>
        public static DisplayController Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new DisplayController();

                return _Instance;
            }
        }

        public string PromoCodeCode(PromoCode promoCode)
        {
            return this.PromoCodeCode(promoCode == null ? null : promoCode.Code);
        }

        public string PromoCodeCode(string code)
        {
            if (code == null)
                return string.Empty;

            return code.Trim().ToUpper();
        }

        public string PromoCodeValue(PromoCode promoCode)
        {
            if (promoCode != null && promoCode.DiscountType == PromoCode.DiscountTypeEnum.Absolute)
                return this.FormattedPriceWithMinimumDecimals(promoCode.DiscountValue == null ? null : (double?)-promoCode.DiscountValue);

            if (promoCode != null && promoCode.DiscountType == PromoCode.DiscountTypeEnum.Proportional)
                return this.FormattedPercentageWithMinimumDecimals(promoCode.DiscountValue == null ? null : (double?)-promoCode.DiscountValue);

            return string.Empty;
        }

        public string Trim(string raw)
        {
            return raw.Trim();
        }

        public string FormattedPercentageWithMinimumDecimals(double? number)
        {
            if (number == null)
                return string.Empty;

            // The fraction is scaled by 100 before the check, so 0.15 (15) uses 0 decimals while
            // 0.155 (15.5) uses 2.
            bool valueIsInteger = CoreUtils.ValueIsInteger(number == null ? null : (double?)number.Value * 100.0);
            return CoreUtils.FormattedNumber(number, valueIsInteger ? 0 : 2, "P");
        }

        public string FormattedPriceWithMinimumDecimals(double? number)
        {
            if (number == null)
                return string.Empty;

            bool valueIsInteger = CoreUtils.ValueIsInteger(number);
            return CoreUtils.FormattedNumber(number, valueIsInteger ? 0 : 2, "C");
        }
    }
}
