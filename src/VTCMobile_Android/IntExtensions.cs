/*
 * Converts a density-independent pixel count to physical pixels for the main activity's display.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;

namespace VTCMobile_Android
{
    public static class IntExtensions
    {
        public static int DpToPx(this int dp)
        {
            var resources = MainActivity.Instance.ApplicationContext.Resources;
            // Convert.ToInt32 rounds to nearest: 10 dp at density 2.625 gives 26.25, returning 26.
            return Convert.ToInt32(Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, dp, resources.DisplayMetrics));
        }
    }
}
