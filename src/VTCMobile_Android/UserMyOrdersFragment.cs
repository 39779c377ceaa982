/*
 * Lists the current user's orders in two parts: upcoming reservations, drawn as TripOrderView rows
 * inside the list's header, and past orders, fed to the list through a TripOrderAdapter. A
 * running-order fragment, created once by the subclass, is placed in its own container. Both parts
 * are rebuilt on the UI thread whenever TripOrders.CurrentUserOrdersChanged fires, on Init and
 * again on OnStart. Tapping a row, a reservation or the running-order detail opens the subclass's
 * detail activity with the order's remote id.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    public abstract class UserMyOrdersFragment : VtcFragment
    {
        private ListView lvMainList;
        private View vListHeaderView;

        private UserMyOrdersRunningOrderFragment fragUserRunningOrder;
        private TextView tvCaptionReservations;
        private LinearLayout llayReservations;
        private TextView tvReservationsHint;
        private TextView tvPassedOrdersListEmptyHint;

        /// <summary>
        /// Kept across refreshes, so the list keeps its adapter when only the contents change;
        /// reset when the activity is recreated.
        /// </summary>
        private TripOrderAdapter PassedOrdersListAdapter = null;

        protected UserMyOrdersFragment() : base()
        {
        }

        protected abstract UserMyOrdersRunningOrderFragment CreateRunningOrderFragment();

        protected abstract System.Type GetOrderDetailActivityType();

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater,
            Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            Layout = Resource.Layout.user_my_orders_fragment;

            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            // Cleared before the base call, so the next refresh builds a new adapter for the new
            // ListView instead of reusing one bound to an old list.
            PassedOrdersListAdapter = null;

            base.OnActivityCreated(savedInstanceState);
        }
        
        public override void OnStart()
        {
            base.OnStart();

            // Refreshes on every start, not only when a change event arrives.
            OnCurrentUserOrdersChanged();
        }
        
        protected override void LoadViews()
        {
            lvMainList = View?.FindViewById<ListView>(Resource.Id.user_my_orders_main_lview);

            // The header is inflated for each new list: one still held by the list of a destroyed
            // view cannot be added to the recreated one.
            if (lvMainList != null)
            {
                vListHeaderView = AndroidUtils.InflateView(Activity, Resource.Layout.user_my_orders_list_header, lvMainList, false);
            }
            if (vListHeaderView != null)
            {
                tvCaptionReservations = vListHeaderView?.FindViewById<TextView>(Resource.Id.user_activities_caption_reservations_tview);
                llayReservations = vListHeaderView?.FindViewById<LinearLayout>(Resource.Id.user_activities_reservations_llay);
                tvReservationsHint = vListHeaderView?.FindViewById<TextView>(Resource.Id.user_activities_reservations_hint_tview);
                tvPassedOrdersListEmptyHint = vListHeaderView?.FindViewById<TextView>(Resource.Id.user_activities_passed_orders_hint_tview);
            }

            // The running-order fragment outlives view recreation: it is created, hooked to
            // OpenRunningOrderDetail and registered only the first time.
            if (fragUserRunningOrder == null)
            {
                fragUserRunningOrder = CreateRunningOrderFragment();
                fragUserRunningOrder.RunningOrderDetailRequested += OpenRunningOrderDetail;
                RegisterFragment(fragUserRunningOrder);
            }
        }

        protected override void InitUI()
        {
            if (lvMainList != null)
            {
                lvMainList.ItemClick += (sender, e) =>
                {
                    OnItemClicked(e?.Position);
                };
            }
            if (vListHeaderView != null)
            {
                // The header cannot be selected, and as position 0 it shifts every adapter item
                // down by one.
                lvMainList?.AddHeaderView(vListHeaderView, null, false);
            }

            if (fragUserRunningOrder != null)
            {
                // Replace rather than Add, so a recreated view does not end up with two
                // running-order fragments in its container.
                var transaction = FragmentManager.BeginTransaction();
                transaction.Replace(Resource.Id.user_my_orders_running_order_frag, fragUserRunningOrder);
                transaction.Commit();
            }
        }

        private void OnItemClicked(int? position)
        {
            if (position == null) return;
            if (PassedOrdersListAdapter == null) return;

            // Because of the header offset, a tap at list position 3 is adapter item 2. A null
            // position, or no adapter yet, means nothing opens.
            OpenOrderDetail(PassedOrdersListAdapter.GetItemAtPosition((int)position - 1));
        }
        
        protected override void Init()
        {
            OnCurrentUserOrdersChanged();
        }

        private void OnCurrentUserOrdersChanged()
        {
            Activity?.RunOnUiThread(() =>
            {
                SetupUpcomingReservations();
                SetupPassedOrders();
            });
        }

        protected override void SubscribeEvents()
        {
            TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
            TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;
        }

        protected override void UnsubscribeEvents()
        {
            TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
        }

        private void SetupUpcomingReservations()
        {
            var reservations = TripOrders.GetCurrentUserUpcomingReservations();
            // A null or empty list hides the caption, the container and the hint alike.
            var noReservations = reservations == null || reservations.Count == 0;
            if (tvCaptionReservations != null)
                tvCaptionReservations.Visibility = noReservations ? ViewStates.Gone : ViewStates.Visible;
            if (llayReservations != null)
            {
                llayReservations.Visibility = noReservations ? ViewStates.Gone : ViewStates.Visible;
                // Old rows are cleared on each refresh so they are not added twice; null orders in
                // the list are skipped.
                llayReservations.RemoveAllViews();
            }
            if (tvReservationsHint != null)
                tvReservationsHint.Visibility = noReservations ? ViewStates.Gone : ViewStates.Visible;
            if (reservations != null && !noReservations)
            {
                foreach (var order in reservations)
                {
                    if (order != null)
                    {
                        var tov = new TripOrderView(Activity);
                        tov.SetTripOrder(order);
                        tov.Click += delegate
                        {
                            OpenOrderDetail(order);
                        };
                        llayReservations?.AddView(tov);
                    }
                }

                // The hint shows only when a subclass returns text that isn't blank; the base
                // returns null, which keeps it hidden.
                var hintText = GetReservationsHintText();
                
                if(tvReservationsHint!=null)
                {
                    tvReservationsHint.Text = hintText;
                    tvReservationsHint.Visibility = string.IsNullOrWhiteSpace(hintText) ? ViewStates.Gone : ViewStates.Visible;
                }
            }
        }

        protected virtual string GetReservationsHintText()
        {
            return null;
        }
        
        private void SetupPassedOrders()
        {
            var passedOrders = TripOrders.GetCurrentUserPassedOrders();
            // Early cancellations are filtered out before sorting.
            passedOrders = CoreUtils.TripOrders.FilterEarlyCancellations(passedOrders);
            passedOrders.Sort((x, y) =>
            {
                // Null orders or ones without a display date sort before dated ones, as equals
                // among themselves; dated ones run oldest first.
                if ((x == null || !x.DisplayDate.HasValue) && (y == null || !y.DisplayDate.HasValue)) return 0;
                if (x == null || !x.DisplayDate.HasValue) return -1;
                if (y == null || !y.DisplayDate.HasValue) return  1;

                return x.DisplayDate.Value.CompareTo(y.DisplayDate.Value);
            });

            // When the count changes, a new adapter is set on the list; with the same count, the
            // existing adapter takes the new list and is notified to redraw.
            if (PassedOrdersListAdapter != null)
            {
                if (passedOrders.Count != PassedOrdersListAdapter?.Items?.Count)
                {
                    PassedOrdersListAdapter = new TripOrderAdapter(Activity, passedOrders);
                    if(lvMainList!=null)
                        lvMainList.Adapter = PassedOrdersListAdapter;
                }
                else
                {
                    PassedOrdersListAdapter.Items = passedOrders;
                    PassedOrdersListAdapter.NotifyDataSetChanged();
                }
            }
            else
            {
                PassedOrdersListAdapter = new TripOrderAdapter(Activity, passedOrders);
                if(lvMainList!=null)
                    lvMainList.Adapter = PassedOrdersListAdapter;
            }

            if (tvPassedOrdersListEmptyHint != null)
            {
                // For a null list the lifted comparison is false, so the empty hint shows.
                if (passedOrders?.Count > 0)
                {
                    tvPassedOrdersListEmptyHint.Visibility = ViewStates.Gone;
                }
                else
                {
                    tvPassedOrdersListEmptyHint.Visibility = ViewStates.Visible;
                }
            }
        }

        private void OpenRunningOrderDetail()
        {
            OpenOrderDetail(TripOrders.GetCurrentUserRunningOrder());
        }

        private void OpenOrderDetail(TripOrder order)
        {
            if (order!=null)
            {
                // Orders without a remote id cannot be opened; the id goes to the detail activity
                // as the "order_id" extra.
                if (order.RemoteId != null)
                {
                    var intent = new Intent(Activity, GetOrderDetailActivityType());
                    intent.PutExtra("order_id", order.RemoteId.Value);
                    Activity?.StartActivity(intent);
                }
            }
        }
    }
}
