// Stand-in for Android.Locations: a position as the device reports it.
using System;

namespace Android.Locations
{
	public class Location : Java.Lang.Object
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}
}
