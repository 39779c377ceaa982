// Stand-in for the Google Play services Maps binding (Android.Gms.Maps): no Android here.
using System;

namespace Android.Gms.Maps
{
	public class GoogleMap : Java.Lang.Object
	{
	}
}

namespace Android.Gms.Maps.Model
{
	public class LatLng : Java.Lang.Object
	{
		public double Latitude;
		public double Longitude;

		public LatLng(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}
	}
}
