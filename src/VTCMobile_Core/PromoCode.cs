/*
 * Holds a promo code parsed from JSON and works out how much it takes off a ride price. The raw
 * numeric type code, read through DiscountType, selects whether the proportional or the absolute
 * value applies. DiscountValue and DiscountAmountForPrice both branch on that choice.
 */
using System;
using System.Json;

namespace VTCMobile_Core
{
    public class PromoCode
    {
        public PromoCode() 
        {
        }

        public enum DiscountTypeEnum
        {
            Undefined = 0,
            Proportional = 1,
            Absolute = 2,
        }

        #region Properties

        public string Code { get; set; }                         // == code => API > code()
        public int? DiscountTypeCode { get; set; }               // == discount_type => API > code()
        public double? DiscountAbsoluteValue { get; set; }       // == discount_absolute_value => API > code()
        public double? DiscountProportionalValue { get; set; }   // == discount_proportional_value => API > code()
        public bool? ApplicableWhenNotForfait { get; set; }      // == applicable_when_not_forfait => API > code()

        public DiscountTypeEnum DiscountType
        {
            get
            {
                // A missing code maps to Undefined, and any number is cast straight to the enum,
                // so a code such as 5 gives an unnamed value that matches no branch below.
                if (DiscountTypeCode == null)
                {
                    return DiscountTypeEnum.Undefined;
                }
                else
                {
                    return (DiscountTypeEnum)DiscountTypeCode.Value;
                }
            }
        }

        public double? DiscountValue
        {
            get
            {
                // Returns null for Undefined or an unknown type, even when one of the value fields
                // is filled.
                return DiscountType == DiscountTypeEnum.Proportional ? DiscountProportionalValue : DiscountType == DiscountTypeEnum.Absolute ? DiscountAbsoluteValue : null;
            }
        }

        /// <summary>
        /// The proportional value multiplies the price directly, and a null price or value makes
        /// that product null. Capping and flooring are exclusive: a capped discount equals the
        /// price unrounded, and any other result is floored to two decimals. For example, 0.15 on a
        /// price of 23.45 gives 3.5175, which is floored to 3.51, while an absolute 10 on a price
        /// of 8 gives 8. Converting to decimal before flooring keeps 0.29 from becoming 0.28, as
        /// double arithmetic would give.
        /// </summary>
        public double? DiscountAmountForPrice(double? price)
        {
            double? result = null;
            if (DiscountType == DiscountTypeEnum.Proportional)
            {
                result = price * DiscountProportionalValue;
            }
            else if (DiscountType == DiscountTypeEnum.Absolute)
            {
                result = DiscountAbsoluteValue;
            }

            // Plafonner la réduction à la valeur de la course en cours
            if (result != null && price != null && result > price) { result = price; }
            else if (result != null) { result = (double)(Math.Floor((decimal)result.Value * 100) / 100); }

            return result;
        }

        #endregion

        #region Json

        public static PromoCode FromJsonObject(JsonObject jsonObject)
        {
            PromoCode promoCode = new PromoCode();

            // Each property is set only when the lookup for its key returns non-null, so absent
            // fields stay null; a null object gives an empty PromoCode.
            if (jsonObject != null)
            {
                JsonValue jsonValue = null;

                jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "code", JsonType.String);
                if (jsonValue != null) { promoCode.Code = (string)jsonValue; }

                jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "discount_type", JsonType.Number);
                if (jsonValue != null) { promoCode.DiscountTypeCode = (int)jsonValue; }

                jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "discount_absolute_value", JsonType.Number);
                if (jsonValue != null) { promoCode.DiscountAbsoluteValue = (double)jsonValue; }

                jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "discount_proportional_value", JsonType.Number);
                if (jsonValue != null) { promoCode.DiscountProportionalValue = (double)jsonValue; }

                jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "applicable_when_not_forfait", JsonType.Boolean);
                if (jsonValue != null) { promoCode.ApplicableWhenNotForfait = (bool)jsonValue; }
            }

            return promoCode;
        }

        #endregion

    }
}
