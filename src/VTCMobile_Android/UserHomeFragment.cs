/*
 * Serves as a base home fragment built around a map. Init goes on only when Google Play services
 * are available and a map fragment is set, then waits for the map to be ready before it runs the
 * order-change handler. That same handler is subscribed to TripOrders.CurrentUserOrdersChanged; it
 * switches to the UI thread and calls ConfigureAfterOrderChanged. That method, UpdateMapPadding
 * and BackPressed are empty hooks for subclasses.
 */
using System.Threading.Tasks;

using Android.App;
using Android.Content.Res;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    public class UserHomeFragment : VtcFragment
    {
        protected VtcMapFragment fragMap;

        public UserHomeFragment() : base()
        {
        }

        public virtual void OnConfigurationChanged()
        {
            // Padding is recomputed 1.5 seconds later, back on the UI thread, because the
            // continuation runs on a thread-pool thread.
            Task.Delay(1500).ContinueWith(task =>
            {
                Activity.RunOnUiThread(() => UpdateMapPadding());
            });
        }

        protected override void InitUI()
        {
            if (fragMap != null)
                fragMap.Init();
        }

        private bool IsGooglePlayServicesAvailable()
        {
            return MainActivity.Instance != null && MainActivity.Instance.IsGooglePlayServicesAvailable();
        }

        protected override void Init()
        {
            if (!IsGooglePlayServicesAvailable()) return;

            if (fragMap == null) return;

            fragMap.WhenReady(MapIsReady);
        }

        protected virtual void MapIsReady() {
            OnCurrentUserOrdersChanged();
        }

        protected void OnCurrentUserOrdersChanged()
        {
            if (!IsGooglePlayServicesAvailable()) return;

            Activity?.RunOnUiThread(() =>
            {
                ConfigureAfterOrderChanged();
            });
        }

        protected override void SubscribeEvents()
        {
            // Removing first means a repeated subscribe never attaches the handler twice; removing
            // a handler that was never added does nothing.
            TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
            TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;
        }

        protected override void UnsubscribeEvents()
        {
            TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
        }

        public virtual void BackPressed() 
        {
            
        }
        
        protected virtual void UpdateMapPadding()
        {
            
        }
            
        protected virtual void ConfigureAfterOrderChanged(bool force=false)
        {
        
        }       
    }
}
