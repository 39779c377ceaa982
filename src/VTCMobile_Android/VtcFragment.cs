/*
 * Base fragment that inflates its Layout resource when one is set, then runs LoadViews, InitUI and
 * Init in that order once the host activity exists. Subclasses hook events through SubscribeEvents
 * and UnsubscribeEvents, which run in OnStart and OnStop. Each OnResume reports a screen view
 * named after the runtime type. Fragments found through FindFragmentById are recorded in a list
 * and removed from the FragmentManager when this fragment's view is destroyed, provided the host
 * activity is still alive and the session is connected.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;

using VTCMobile_Core;

namespace VTCMobile_Android
{
    public class VtcFragment : Android.App.Fragment
    {
        protected int? Layout = null;

        #region Privates
        private List<Android.App.Fragment> Fragments = new List<Android.App.Fragment>();
        #endregion

        #region Constructors
        public VtcFragment() :
            base()
        {

        }
        #endregion

        #region Override Methods
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {            
            // When no Layout is set, returning null leaves the fragment without a view.
            if (Layout != null)                
                return inflater.Inflate(Layout.Value, container, false);

            return null;
        }

        public override void OnActivityCreated(Android.OS.Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            LoadViews();
            InitUI();
            Init();
        }

        public override void OnStart()
        {
            base.OnStart();
            // Pairing subscribe with OnStart and unsubscribe with OnStop keeps handlers attached
            // only between those two calls.
            SubscribeEvents();
        }

        public override void OnStop()
        {
            base.OnStop();
            UnsubscribeEvents();
        }

        public override void OnResume()
        {
            base.OnResume();
            SendGoogleAnalyticsScreenViewHit();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // Activity.IsDestroyed exists only on versions above JellyBean, so older versions rely
            // on VtcActivity's own IsDestroyed. On those versions, a host that is not a
            // VtcActivity skips the removal.
            if ((Android.OS.Build.VERSION.SdkInt > BuildVersionCodes.JellyBean && !Activity.IsDestroyed)
                ||
                (Android.OS.Build.VERSION.SdkInt <= BuildVersionCodes.JellyBean && Activity is VtcActivity && !(Activity as VtcActivity).IsDestroyed))
            {
                // remove all registered fragments
                if (VtcApp.Session.IsConnected())
                {
                    // Each registered fragment gets its own transaction. Null entries, which
                    // FindFragmentById registers when nothing is found, are skipped.
                    foreach (Android.App.Fragment frag in Fragments)
                    {
                        if (frag != null)
                        {
                            Android.App.FragmentTransaction trans = FragmentManager.BeginTransaction();                            
                            trans.Remove(frag);

                            try
                            {
                                // A failed commit is written to the console, and the loop goes on
                                // to the next fragment.
                                trans.Commit();
                            }
                            catch (Exception e)
                            {
                                System.Console.WriteLine(e.Message);
                            }
                        }
                    }
                }
            }            
        }
        #endregion

        #region Private Methods
        protected virtual void LoadViews() 
        { 
        }

        /// <summary>
        /// T should be explicitly indicated
        /// </summary>
        /// <typeparam name="T">Type of the fragment found from xml id</typeparam>
        /// <param name="resId">Resource id, to fetch in XML</param>
        /// <returns>Instance of Fragment, NULL if not found</returns>
        protected T FindFragmentById<T>(int resId) where T : Android.App.Fragment
        {
            // The FragmentManager is searched first, and the ChildFragmentManager only when that
            // finds nothing. Either manager may be null, which the ?. turns into a null result.
            T oFragment = FragmentManager?.FindFragmentById<T>(resId);

            if (oFragment == null)
                oFragment = ChildFragmentManager?.FindFragmentById<T>(resId);

            RegisterFragment(oFragment);
                        
            return oFragment;
        }

        protected void RegisterFragment(Android.App.Fragment frag)
        {
            // Contains keeps each fragment in the list once, even when it is looked up repeatedly.
            if (!Fragments.Contains(frag))
            {
                Fragments.Add(frag);
            }
        }

        /// <summary>
        /// Init all view components
        /// </summary>
        protected virtual void InitUI() 
        { 
        }

        /// <summary>
        /// Treatment after init of ui
        /// </summary>
        protected virtual void Init() 
        { 
        }

        protected virtual void SubscribeEvents()
        {
        }

        protected virtual void UnsubscribeEvents()
        {
        }

        public void SendGoogleAnalyticsScreenViewHit()
        {
            // Sends no hit when MainActivity.Instance is null. Otherwise the screen name is the
            // subclass's full type name.
            if (MainActivity.Instance == null)
                return;

            MainActivity.Instance.SendGoogleAnalyticsScreenViewHit(GetType().ToString());
        }

        #endregion
    }
}
