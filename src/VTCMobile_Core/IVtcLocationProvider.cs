/*
 * Latitude and longitude pair, plus a contract that returns the last user location.
 */
using System;

namespace VTCMobile_Core
{
	public struct Position
	{
		public Double Latitude;
		public Double Longitude;
	}

	public interface IVtcLocationProvider {

		VtcLocation GetLastUserLocation();
	}
}
