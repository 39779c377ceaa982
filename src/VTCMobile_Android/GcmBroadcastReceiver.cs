/*
 * Registers the GCM receiver with the Gcm.Client library. It accepts boot-completed intents and
 * GCM message, registration-callback and retry intents in the app's package category, and its
 * generic base hands them to GcmService. SENDER_IDS is the sender list that GcmService passes to
 * its base.
 */
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Util;
using Android.Widget;
using Gcm.Client;
using Newtonsoft.Json;
using Org.Apache.Http;
using System.Json;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	[BroadcastReceiver(Permission = Gcm.Client.Constants.PERMISSION_GCM_INTENTS)]
	[IntentFilter(new[] { Intent.ActionBootCompleted })]
	[IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE }, Categories = new[] { "com.pribenia.vtcbooking" })]
	[IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK }, Categories = new[] { "com.pribenia.vtcbooking" })]
	[IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_LIBRARY_RETRY }, Categories = new[] { "com.pribenia.vtcbooking" })]
	public class GcmBroadcastReceiver : GcmBroadcastReceiverBase<GcmService>
	{
		public static string[] SENDER_IDS = new string[] { "YOUR_GCM_SENDER_ID" };
	}
}
