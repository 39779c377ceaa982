// Stand-in for the Gcm.Client binding and Org.Apache.Http: registration hands a device token to the app's GcmService, and messages typed on the device are handed to its OnMessage.
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.StandIn;

namespace Gcm.Client
{
	public static class Constants
	{
		public const string PERMISSION_GCM_INTENTS = "com.google.android.c2dm.permission.SEND";
		public const string INTENT_FROM_GCM_MESSAGE = "com.google.android.c2dm.intent.RECEIVE";
		public const string INTENT_FROM_GCM_REGISTRATION_CALLBACK = "com.google.android.c2dm.intent.REGISTRATION";
		public const string INTENT_FROM_GCM_LIBRARY_RETRY = "com.google.android.gcm.intent.RETRY";
	}

	public abstract class GcmServiceBase : Service
	{
		internal readonly string[] SenderIds;

		protected GcmServiceBase(params string[] senderIds)
		{
			SenderIds = senderIds;
		}

		protected abstract void OnRegistered(Context context, string registrationId);
		protected abstract void OnUnRegistered(Context context, string registrationId);
		protected abstract void OnMessage(Context context, Intent intent);
		protected abstract void OnError(Context context, string errorId);

		public override Android.OS.IBinder OnBind(Intent intent)
		{
			return null;
		}

		internal void Registered(Context context, string token)
		{
			OnRegistered(context, token);
		}

		internal void Message(Context context, Intent intent)
		{
			OnMessage(context, intent);
		}
	}

	public abstract class GcmBroadcastReceiverBase<TService> : BroadcastReceiver where TService : GcmServiceBase
	{
		public override void OnReceive(Context context, Intent intent)
		{
		}
	}

	/// <summary>
	/// The device's GCM client: a registration token of this device, and the messages that
	/// arrive for it.
	/// </summary>
	public static class GcmClient
	{
		/// <summary>
		/// The token GCM gave this device, once registered.
		/// </summary>
		public static string RegistrationId { get; private set; }

		public static void CheckDevice(Context context)
		{
		}

		public static void CheckManifest(Context context)
		{
		}

		public static void Register(Context context, params string[] senderIds)
		{
			if (RegistrationId == null)
				RegistrationId = "gcm-" + Guid.NewGuid().ToString("N");
			UiThread.Post(() => Service()?.Registered(context, RegistrationId));
		}

		/// <summary>
		/// A message for this device, with its extras, as GCM delivers it to the app's service.
		/// </summary>
		public static void Deliver(Intent intent)
		{
			UiThread.Post(() => Service()?.Message(Application.Context, intent));
		}

		/// <summary>
		/// The app's service named by its GcmBroadcastReceiverBase&lt;TService&gt;, started as
		/// Android starts a service on demand.
		/// </summary>
		static GcmServiceBase Service()
		{
			var receiver = AppResources.AppAssembly?.GetTypes().FirstOrDefault(t => t.BaseType != null && t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(GcmBroadcastReceiverBase<>));
			if (receiver == null)
				return null;
			var serviceType = receiver.BaseType.GetGenericArguments()[0];
			return (GcmServiceBase)ActivityManager.RunningService(serviceType);
		}
	}
}

namespace Org.Apache.Http
{
	/// <summary>
	/// Present because the app imports the namespace; nothing of it is used.
	/// </summary>
	public interface IHttpEntity
	{
	}
}
