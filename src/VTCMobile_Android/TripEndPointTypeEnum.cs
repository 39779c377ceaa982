/*
 * Marks a trip end as Start, End or None; unlike TripEndPoint, its default value zero is Start
 * rather than None.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Locations;
using System.Collections.Concurrent;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	public enum TripEndPointTypeEnum {
		Start,
		End,
		None
	}
}
