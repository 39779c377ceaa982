/*
 * Trip end marker whose default value zero is None, followed by Start and End.
 */
using Android.Gms.Maps.Model;
using SQLite;

namespace VTCMobile_Core
{
	public enum TripEndPoint {
		None,
		Start,
		End
	}
}
