using System;
using Android.Content;

namespace VTCMobile_Android
{
	/// <summary>
	/// Runs an action when a dialog is cancelled (back key or a tap outside it).
	/// </summary>
	public class VtcDialogCanceledListener : Java.Lang.Object, IDialogInterfaceOnCancelListener
	{
		readonly Action OnCanceled;

		public VtcDialogCanceledListener(Action onCanceled)
		{
			OnCanceled = onCanceled;
		}

		public void OnCancel(IDialogInterface dialog)
		{
			OnCanceled?.Invoke();
		}
	}
}
