using Android.App;
using Android.Content;

using VTCMobile_Core;

namespace VTCMobile_Android
{
    /// <summary>
    /// Base dialog that builds an AlertDialog with optional content view and title, Ok and Cancel
    /// buttons, and hooks for subclasses.
    /// </summary>
    public class VtcDialogFragment : DialogFragment
    {
        #region Protected attributes
        protected int? Layout = null;
        protected int? TitleResId = null;

        protected Android.Views.View vDialogView;
        #endregion        

        /// <summary>
        /// The dialog that ConfigureButtons, InitUI and Init last ran for.
        /// </summary>
        Android.App.Dialog ConfiguredDialog = null;

        #region Constructors
        public VtcDialogFragment() :
            base()
        {
        }
        #endregion

        #region Override Methods
        public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
        {
            // Views must be inflated before BuildDialog, which adds vDialogView only when it is
            // not null.
            LoadViews();

            return BuildDialog();
        }

        public override void OnStart()
        {
            base.OnStart();
            // Buttons exist only once the dialog is shown, so they are configured in OnStart
            // rather than when the dialog is built. OnStart runs again for the same dialog when
            // the app comes back to the front, and that dialog is configured already.
            if (Dialog == ConfiguredDialog)
                return;
            ConfiguredDialog = Dialog;
            ConfigureButtons();
            InitUI();
            Init();
        }
        #endregion
    
        #region Private Methods
        protected virtual void LoadViews()
        {
            if (Layout != null)
                vDialogView = Activity?.LayoutInflater?.Inflate(Layout.Value, null);
        }

        protected virtual Android.App.AlertDialog BuildDialog()
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

            // content view in dialog
            if (vDialogView != null)
            {
                builder.SetView(vDialogView);
            }

            // title
            if (TitleResId.GetValueOrDefault() != 0)
                builder.SetTitle(this.GetString(TitleResId.Value));

            // Called before the default buttons are set, so an Ok or Cancel button set here is
            // replaced.
            ConfigureDialogBuilder(builder);

            builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) => 
                { 
                    return;
                });

            builder.SetNegativeButton(Android.Resource.String.Cancel, (sender, e) =>
                {
                    return;
                });

            return builder.Create();
        }

        protected virtual void ConfigureDialogBuilder(AlertDialog.Builder builder)
        {
        }

        protected virtual void ConfigureButtons()
        {
            // Adds a click handler beside the builder's own one; the builder's handler still
            // closes the dialog.
            var button = (Dialog as AlertDialog).GetButton((int)DialogButtonType.Positive);

            if (button != null)
            {
                // OnStart configures each dialog once, so one handler is attached.
                button.Click += (sender, e) => OnPositiveButtonClicked();
            }
        }

        protected virtual void InitUI()
        {
        }

        protected virtual void OnPositiveButtonClicked()
        {
        }

        protected virtual void Init()
        {
        }
        #endregion
    }
}
