/*
 * Inflates the vehicle page for one pager position and sets its picture from the category of the
 * Vehicle field, which VehicleAdapter.GetItem assigns when it creates the fragment.
 */
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    /// <summary>
    /// A [`Fragment`](http://developer.android.com/reference/android/support/v4/app/Fragment.html) implementation that show vtc
    /// vehicle information
    /// </summary>
    public class VehicleFragment : Fragment
    {
        /// <summary>
        /// A plain field, not stored in the fragment's arguments, so a fragment rebuilt through the
        /// empty constructor has it null; OnCreateView checks for that.
        /// </summary>
        public TripEstimatedDataResult.ResultItem Vehicle;

        public VehicleFragment()
        {
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater?.Inflate(Resource.Layout.VehicleView, container, false);

            ImageView ivVehicle = view?.FindViewById<ImageView>(Resource.Id.VehicleView_Picto);
            // If any piece is missing, the image keeps its layout default.
            if (ivVehicle != null && Vehicle != null && Vehicle.VehicleCategory != null)
            {
                AndroidUtils.SetVehicleCategoryPicto(Vehicle.VehicleCategory, ivVehicle);
            }

            return view;
        }
    }
}
