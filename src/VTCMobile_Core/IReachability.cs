/*
 * Answers whether an internet connection is available and raises ReachabilityChanged.
 */
using System;

namespace VTCMobile_Core
{
	public interface IReachability {

		event EventHandler ReachabilityChanged;
		bool InternetConnectionIsAvailable ();
	}
}
