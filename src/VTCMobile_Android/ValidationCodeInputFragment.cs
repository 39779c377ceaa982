/*
 * Asks for a validation code in a dialog and checks it against an expected code, ignoring spaces.
 * The expected code is kept in the fragment's Arguments so that a recreated dialog still has it.
 * OK with a matching code sets CodeCorrect and dismisses. A mismatch shows an alert and leaves the
 * dialog open. Every dismissal raises CodeInputEnded with the current flag, so closing without a
 * match reports false.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using VTCMobile_Core;

namespace VTCMobile_Android
{
    public class ValidationCodeInputFragment : VtcDialogFragment
    {
        public delegate void CodeInputEndedEvent(bool codeCorrect);

        public event CodeInputEndedEvent CodeInputEnded;

        EditText etValidationCode;

        string ExpectedCode;
        bool CodeCorrect = false;

        /// <summary>
        /// Android recreates fragments through a public parameterless constructor; the code then
        /// comes from Arguments.
        /// </summary>
        public ValidationCodeInputFragment()
        {
        }

        public ValidationCodeInputFragment(string code)
        {
            // Stored already sanitized, so spaces in the expected code never count. The arguments
            // keep it too, as Android hands them back when it recreates the dialog.
            ExpectedCode = sanitizeCode(code);
            Arguments = new Bundle();
            Arguments.PutString("code", ExpectedCode);
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // Read from Arguments on each dialog creation, which also covers a recreated instance
            // built without the code.
            ExpectedCode = Arguments?.GetString("code");
            this.Layout = Resource.Layout.ValidationCodeInput;
            this.TitleResId = Resource.String.appValidationManualInputCodeTitle;
            return base.OnCreateDialog(savedInstanceState);
        }

        public override void OnDismiss(IDialogInterface dialog)
        {
            // Raised before the base dismissal runs.
            CodeInputEnded?.Invoke(CodeCorrect);
            base.OnDismiss(dialog);
        }

        protected override void LoadViews()
        {
            base.LoadViews();

            etValidationCode = this.vDialogView.FindViewById<EditText>(Resource.Id.etValidationCode);
        }

        protected override void OnPositiveButtonClicked()
        {
            // Both sides are sanitized before comparing: input "12 34 " against expected "1234"
            // gives "1234" on both sides and matches; null text never matches.
            if ((etValidationCode?.Text != null) 
                && (sanitizeCode(etValidationCode?.Text) == sanitizeCode(ExpectedCode))
            )
            {
                CodeCorrect = true;
                Dismiss();
            }
            else
            {
                CodeCorrect = false;
                AndroidUtils.Alert(this.Activity, null, Resource.String.appValidationInputCodeErrorMessage);
            }
        }

        string sanitizeCode(string code)
        {
            // Removes every space, then Trim strips other whitespace such as tabs at the ends;
            // null stays null.
            return code?.Replace(" ", string.Empty)?.Trim(); 
        }
    }
}
