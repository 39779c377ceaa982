/*
 * Distance unit; Miles is the default value zero.
 */
using System.Net.Http;
using System.Security.Cryptography;
using SQLite;
using VTCMobile_Core;

namespace VTCMobile_Core
{
	public enum DistanceType {

		Miles,
		Kilometers
	}
}
