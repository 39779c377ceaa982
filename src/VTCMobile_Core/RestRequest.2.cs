using System.Net.Http;
using Newtonsoft.Json;

namespace VTCMobile_Core
{
	// Implement RestRequestEnd event handler prototype
	public delegate void RestRequestEndHandler(RestRequest sender);

	// Implement RestRequestStart event handler prototype
	public delegate void RestRequestStartHandler(RestRequest sender);
}
