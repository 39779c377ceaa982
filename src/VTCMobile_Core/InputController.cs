/*
 * Normalises a user-typed promo code, through one lazily created shared instance.
 */
using System;

namespace VTCMobile_Core
{
    public class InputController
    {
        protected InputController()
        {
        }

        static InputController _Instance = null;
        public static InputController Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new InputController();

                return _Instance;
            }
        }

        public string PromoCodeCode(string input)
        {
            // Unlike the display version, null input returns null, not an empty string.
            return input == null ? null : input.Trim().ToUpper();
        }
    }
}
