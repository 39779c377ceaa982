/*
 * Shows the current user's saved payment card (brand logo, last four digits, expiry) in a compound
 * view, with a button that opens a dialog to change it. Every constructor runs Initialize, which
 * inflates the layout, looks up the child views and wires the button. The card details appear only
 * after the owner calls Hydrate. HostActivity or HostFragment must be set first, or the change
 * button does nothing.
 */
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

using System;

using VTCMobile_Core;
using static VTCMobile_Core.CoreUtils;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
  public class PaymentView : LinearLayout
  {
    /// <summary>
    /// Set by the owner. ChangePayment uses HostActivity when it is set and otherwise falls back to
    /// HostFragment.
    /// </summary>
    public Activity HostActivity;
    public Fragment HostFragment;

    ImageView ivUserPaymentLogo;
    TextView tvUserPaymentNumber;
    TextView tvUserPaymentExpiration;
    TextView tvUserPaymentNoPayment;
    Button btnPaymentChange;

    #region Constructors

    public PaymentView(Context context) : base(context)
    {
      Initialize();
    }

    public PaymentView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
      Initialize();
    }

    public PaymentView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
    {
      Initialize();
    }

    #endregion

    #region Initializers

    void Initialize()
    {
      var layoutInflater = (LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService);
      // Attaching to this view makes the inflated children part of it, so FindViewById in
      // LoadViews can find them.
      layoutInflater.Inflate(Resource.Layout.PaymentView, this, true);

      LoadViews();
      InitUI();
    }

    void LoadViews()
    {
      ivUserPaymentLogo = FindViewById<ImageView>(Resource.Id.ivPaymentBrand);
      tvUserPaymentNumber = FindViewById<TextView>(Resource.Id.tvPaymentNumber);
      tvUserPaymentExpiration = FindViewById<TextView>(Resource.Id.tvPaymentExpiry);
      tvUserPaymentNoPayment = FindViewById<TextView>(Resource.Id.tvPaymentNoPayment);
      // A lookup returns null if the layout lacks that id, which is why every later use checks for
      // null.
      btnPaymentChange = FindViewById<Button>(Resource.Id.btnChangePayment);
    }

    void InitUI()
    {
      if (btnPaymentChange != null)
      {
        btnPaymentChange.Click += (sender, e) =>
        {
          ChangePayment();
        };
        // The enabled state reflects the order state only at construction, so ChangePayment checks
        // the rule again on each click.
        btnPaymentChange.Enabled = CanChangePayment();
      }
    }

    #endregion

    #region Payment

    void ChangePayment()
    {
      if (HostActivity == null && HostFragment == null)
        return;

      if (!CanChangePayment())
      {
        // Alerts on the host activity if there is one, otherwise on the fragment's activity.
        AndroidUtils.Alert(HostActivity ?? (Context)HostFragment.Activity, Resource.String.alert_payment_lock_title, Resource.String.alert_payment_lock_message);
        return;
      }

      var fragment = new TravelerPaymentChangeFragment();
      fragment.Show(HostActivity != null ? HostActivity.FragmentManager : HostFragment.FragmentManager, string.Empty);
    }

    /// <summary>
    /// With no user or no payment, the card views become Invisible (keeping their space) and only
    /// the no-payment label shows.
    /// </summary>
    public void Hydrate()
    {
      var user = User.GetCurrentUser();
      var payment = user == null ? null : user.GetPaymentInformation();
      if (payment != null)
      {
        if (ivUserPaymentLogo != null)
        {
          ivUserPaymentLogo.SetImageResource(AndroidUtils.GetDrawableForPaymentBrand(payment));
        }

        if (tvUserPaymentNumber != null)
        {
          tvUserPaymentNumber.Text = Payment.LastFourCardNumbers(payment);
        }

        if (tvUserPaymentExpiration != null)
        {
          tvUserPaymentExpiration.Text = Payment.FormattedExpirationDate(payment);
        }
      }

      if (ivUserPaymentLogo != null)
      {
        ivUserPaymentLogo.Visibility = payment != null ? ViewStates.Visible : ViewStates.Invisible;
      }
      if (tvUserPaymentNumber != null)
      {
        tvUserPaymentNumber.Visibility = payment != null ? ViewStates.Visible : ViewStates.Invisible;
      }
      if (tvUserPaymentExpiration != null)
      {
        tvUserPaymentExpiration.Visibility = payment != null ? ViewStates.Visible : ViewStates.Invisible;
      }
      if (tvUserPaymentNoPayment != null)
      {
        tvUserPaymentNoPayment.Visibility = payment != null ? ViewStates.Invisible : ViewStates.Visible;
      }
    }

    bool CanChangePayment()
    {
      var currentOrder = VTCMobile_Core.VtcApp.TripOrders.GetCurrentUserRunningOrder();
      // Changing is allowed when there is no running order, or when the running order is still
      // waiting for a dispatch result.
      return currentOrder == null || VTCMobile_Core.CoreUtils.TripOrders.OrderIsWaitingForDispatchResult(currentOrder);
    }

    #endregion
  }
}
