using Android.Content;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	/// <summary>
	/// The message shown for an operation error, called as OperationError.ShowAlert(...).
	/// </summary>
	public static class OperationErrorAlerts
	{
		extension(VtcApp.OperationError)
		{
			/// <summary>
			/// Name of the string resource that tells the user of the error.
			/// </summary>
			public static string GetMessageStringKey(VtcApp.OperationError error)
			{
				return error == VtcApp.OperationError.NoNetwork ? "error_no_network_body" : "error_api_generic";
			}

			public static void ShowAlert(Context context, VtcApp.OperationError error)
			{
				var textId = context.Resources.GetIdentifier(GetMessageStringKey(error), "string", context.PackageName);
				AndroidUtils.Alert(context, Resource.String.Dialog_Error_Title, textId);
			}
		}
	}
}
