/*
 * Sends driver validations, traveler validations and alternative payment requests to the server
 * through VtcAPI when a connection is available. Otherwise it marks each item Delayed, queues it
 * in memory, stores it through DataManager, and applies its effect to the local order at once.
 * Init must supply the reachability source first; until then CanPostData is false and every item
 * is queued. TryPostQueuedData drains the three queues and uses three completion flags to raise
 * TryPostComplete once all three kinds have finished. A queued item is deleted from storage when
 * it posts successfully and is queued and stored again when it fails.
 */
using System;
using System.Net;
using System.Collections.Generic;
using VTCMobile_Core;

namespace VTCMobile_Core
{
	public static class ValidationQueue
    {
        /// <summary>
        /// Raised once per TryPostQueuedData run, either after all three kinds of queued data have
        /// finished or right away when there is no connection.
        /// </summary>
        public delegate void TryPostCompleteEvent ();
        public static event TryPostCompleteEvent TryPostComplete = null;

        /// <summary>
        /// Stays null until Init is called, and while it is null CanPostData returns false.
        /// </summary>
        static IReachability Reachability = null;
        /// <summary>
        /// These in-memory queues are mirrored in storage: EnqueueNew* writes each item through
        /// DataManager, and a successful queued post deletes it.
        /// </summary>
        static Queue<ValidationDriver> QueuedValidationsDriver = new Queue<ValidationDriver> ();
        static Queue<ValidationTraveler> QueuedValidationsTraveler = new Queue<ValidationTraveler> ();
        static Queue<AlternativePaymentRequest> QueuedPaymentRequests = new Queue<AlternativePaymentRequest> ();

        /// <summary>
        /// Set only while a TryPostQueuedData run is active; every completion handler returns early
        /// when it is false, so callbacks arriving outside a run change nothing.
        /// </summary>
        static bool TryPostIsRunning = false;
        /// <summary>
        /// Each flag records that one kind of queued data has finished for the current run; the run
        /// completes only when all three are true.
        /// </summary>
        static bool TryPostIsCompleteDriver = false;
        static bool TryPostIsCompleteTraveler = false;
        static bool TryPostIsCompletePayment = false;

        /// <summary>
        /// Also subscribes OnNetworkAvailabilityChange, whose body is empty, so a change in
        /// connectivity starts no posting by itself. Calling Init again adds another subscription.
        /// </summary>
        public static void Init (IReachability reachability)
        {
            Reachability = reachability;
            Reachability.ReachabilityChanged += OnNetworkAvailabilityChange;
        }

        /// <summary>
        /// Returns true when the post to the server has been started and false when the validation
        /// was queued. onPostedOrQueued receives (true, server order) after the server succeeds, or
        /// (false, null) right away when queued. On this immediate path a server error only calls
        /// onError; the validation is not queued.
        /// </summary>
        public static bool AddValidationDriver (ValidationDriver validation, Action<bool, TripOrder> onPostedOrQueued = null, Action<int, HttpStatusCode?, int> onError = null)
        {
            if (CanPostData ()) {
                validation.Delayed = false;
                PostValidationDriver (validation, onPostedOrQueued, onError);
                return true;
            } else {
                validation.Delayed = true;
                EnqueueNewValidationDriver (validation);
                // The local order takes the validation's values now, so it shows the validated
                // state before the server has received it.
                UpdateOrderFromValidationDriver (validation);
                if (onPostedOrQueued != null)
                    onPostedOrQueued (false, null);
                return false;
            }
        }

        /// <summary>
        /// The extra bool and string passed to onPostedOrQueued carry the server's payment result
        /// and secure-mode URL; the queued path passes false and null for them.
        /// </summary>
        public static bool AddValidationTraveler (ValidationTraveler validation, Action<bool, TripOrder, bool, string> onPostedOrQueued = null, Action<int, HttpStatusCode?, int> onError = null)
        {
            if (CanPostData ()) {
                validation.Delayed = false;
                PostValidationTraveler (validation, onPostedOrQueued, onError);
                return true;
            } else {
                validation.Delayed = true;
                EnqueueNewValidationTraveler (validation);
                UpdateOrderFromValidationTraveler (validation);
                if (onPostedOrQueued != null)
                    onPostedOrQueued (false, null, false, null);
                return false;
            }
        }

        /// <summary>
        /// Works like AddValidationDriver, but a queued request closes the local order and marks
        /// its payment as pending.
        /// </summary>
        public static bool AddPaymentRequest(AlternativePaymentRequest request, Action<bool, TripOrder> onPostedOrQueued = null, Action<int, HttpStatusCode?, int> onError = null)
        {
            if (CanPostData())
            {
                request.Delayed = false;
                PostPaymentRequest(request, onPostedOrQueued, onError);
                return true;
            }
            else
            {
                request.Delayed = true;
                EnqueueNewPaymentRequest(request);
                UpdateOrderFromPaymentRequest(request);
                if (onPostedOrQueued != null)
                    onPostedOrQueued(false, null);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the driver queue from a stored list and skips null entries. Because
        /// EnqueueNewValidationDriver is used, each item is also written through DataManager again.
        /// </summary>
        public static void LoadQueuedValidationsDriver (List<ValidationDriver> validations)
        {
            if (validations != null)
            {
                foreach (ValidationDriver v in validations)
                {
                    if (v != null)
                        EnqueueNewValidationDriver(v);   
                }
            }
        }

        /// <summary>
        /// Same as LoadQueuedValidationsDriver, for traveler validations.
        /// </summary>
        public static void LoadQueuedValidationsTraveler (List<ValidationTraveler> validations)
        {
            if (validations != null)
            {
                foreach (ValidationTraveler v in validations)
                {
                    if (v != null)
                        EnqueueNewValidationTraveler(v);   
                }
            }
        }

        /// <summary>
        /// Same as LoadQueuedValidationsDriver, for alternative payment requests.
        /// </summary>
        public static void LoadQueuedAlternativePayment(List<AlternativePaymentRequest> requests)
        {
            if (requests != null)
            {
                foreach (AlternativePaymentRequest r in requests)
                {
                    if (r != null)
                        EnqueueNewPaymentRequest(r);   
                }
            }
        }

        public static void TryPostQueuedData ()
        {
            Console.WriteLine("ValidationQueue.TryPostQueuedData");
            // Without a connection nothing is posted and the completion event is raised at once.
            if (!CanPostData()) {
                Console.WriteLine ("ValidationQueue.TryPostQueuedData no internet connection");
                // TryPostIsRunning is set here so that OnTryPostComplete gets past its guard and
                // raises the event.
                TryPostIsRunning = true;
                OnTryPostComplete ();
                return;
            }

            // The flags are reset before any posting starts. Each Post* method calls its
            // completion handler directly when its queue is empty, so if all three queues are
            // empty the event is raised before this method returns.
            TryPostIsRunning = true;
            TryPostIsCompleteDriver = false;
            TryPostIsCompleteTraveler = false;
            TryPostIsCompletePayment = false;

            // Each TryPost* checks the connection again. If the connection drops between these
            // calls, the later kinds never set their flags, and the run does not complete.
            TryPostQueuedValidationsDriver ();
            TryPostQueuedPaymentRequests ();
            TryPostQueuedValidationsTraveler ();
        }

        /// <summary>
        /// Does nothing when the validation has no OrderRemoteId or the order is not found locally.
        /// Otherwise it marks the order as validated by the driver and copies in the measured
        /// distances, durations and every price component before saving it.
        /// </summary>
        static void UpdateOrderFromValidationDriver (ValidationDriver validation)
        {
            if (validation == null || validation.OrderRemoteId == null)
                return;
            TripOrder order = DataManager.FindOrder (validation.OrderRemoteId.Value);
            if (order == null)
                return;
            // update order
            order.ValidateByDriver();
            order.ValidationDriverDate = validation.Date;
            order.DistanceRealDay = validation.DistanceDay;
            order.DistanceRealNight = validation.DistanceNight;
            order.DurationRealDay = validation.DurationDay;
            order.DurationRealNight = validation.DurationNight;
            order.WaitTimeReal = validation.WaitTime;
            order.PriceDistanceDay = validation.PriceDistanceDay;
            order.PriceDistanceNight = validation.PriceDistanceNight;
            order.PriceDurationDay = validation.PriceDurationDay;
            order.PriceDurationNight = validation.PriceDurationNight;
            order.PriceToll = validation.PriceToll;
            order.PriceSurcharge = validation.PriceSurcharge;
            order.PriceDiscount = validation.PriceDiscount;
            order.PriceTotal = validation.PriceTotal;
            order.PriceWaiting = validation.PriceWaiting;
            order.PriceForfaitBase = validation.PriceForfaitBase;
            order.PriceForfaitExtra = validation.PriceForfaitExtra;
            order.DistanceForfaitExtra = validation.DistanceForfaitExtra;
            order.PriceDiscountPromoCode = validation.PriceDiscountPromoCode;
            // PromoCodeApplied is copied only when the order has a Pricing object.
            if (order.Pricing != null)
                order.Pricing.PromoCodeApplied = validation.PromoCodeApplied;
            DataManager.OrderHasChanged (order);
        }

        static void UpdateOrderFromValidationTraveler (ValidationTraveler validation)
        {
            if (validation == null || validation.OrderRemoteId == null)
                return;
            TripOrder order = DataManager.FindOrder (validation.OrderRemoteId.Value);
            if (order == null)
                return;
            // update order
            order.ValidateByTraveler ((validation.Problem != null) ? validation.Problem.Value : false);
            order.ValidationTravelerDate = validation.Date;
            // When a problem is reported, the traveler's comment is stored; when none is reported,
            // the payment is marked pending.
            if (validation.Problem.GetValueOrDefault (false))
                order.ValidationTravelerComment = validation.Comment;
            else
                order.PaymentStatus = PaymentStatusEnum.Pending;
            DataManager.OrderHasChanged(order);
        }

        static void UpdateOrderFromPaymentRequest(AlternativePaymentRequest request)
        {
            if (request == null || request.OrderRemoteId == null)
                return;
            TripOrder order = DataManager.FindOrder(request.OrderRemoteId.Value);
            if (order == null)
                return;
            // update order
            order.CloseNormal(false);
            order.PaymentStatus = PaymentStatusEnum.Pending;
            DataManager.OrderHasChanged(order);
        }

        /// <summary>
        /// Resets every flag before raising the event, so callbacks still arriving from this run
        /// are ignored and a handler can start a new run right away.
        /// </summary>
        static void OnTryPostComplete ()
        {
            if (!TryPostIsRunning)
                return;
            TryPostIsRunning = false;
            TryPostIsCompleteDriver = false;
            TryPostIsCompleteTraveler = false;
            TryPostIsCompletePayment = false;

            if (TryPostComplete != null)
                TryPostComplete ();
        }

        /// <summary>
        /// Completes the run only when all three flags are set; a partial set just returns.
        /// </summary>
        static void OnTryPostCompleteDriverOrTravelerOrPayment ()
        {
            if (!TryPostIsRunning)
                return;
            if (TryPostIsCompleteDriver && 
                TryPostIsCompleteTraveler && 
                TryPostIsCompletePayment) {
                OnTryPostComplete ();
                return;
            }
        }

        static void OnTryPostCompleteDriver ()
        {
            if (!TryPostIsRunning)
                return;
            TryPostIsCompleteDriver = true;
            OnTryPostCompleteDriverOrTravelerOrPayment ();
        }

        static void OnTryPostCompleteTraveler ()
        {
            if (!TryPostIsRunning)
                return;
            TryPostIsCompleteTraveler = true;
            OnTryPostCompleteDriverOrTravelerOrPayment ();
        }

        static void OnTryPostCompletePayment()
        {
            if (!TryPostIsRunning)
                return;
            TryPostIsCompletePayment = true;
            OnTryPostCompleteDriverOrTravelerOrPayment();
        }

        /// <summary>
        /// Both a reachability source from Init and a reported internet connection are required.
        /// </summary>
        static bool CanPostData ()
        {
            return Reachability != null && Reachability.InternetConnectionIsAvailable();
        }

        static void OnNetworkAvailabilityChange (object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// The item is stored through DataManager as soon as it is queued, so it can be reloaded
        /// later with LoadQueuedValidationsDriver.
        /// </summary>
        static void EnqueueNewValidationDriver (ValidationDriver validation)
        {
            QueuedValidationsDriver.Enqueue (validation);
            DataManager.WriteValidationDriver (validation);
        }

        static void EnqueueNewValidationTraveler (ValidationTraveler validation)
        {
            QueuedValidationsTraveler.Enqueue (validation);
            DataManager.WriteValidationTraveler (validation);
        }

        static void EnqueueNewPaymentRequest(AlternativePaymentRequest request)
        {
            QueuedPaymentRequests.Enqueue(request);
            DataManager.WriteAlternativePaymentRequest(request);
        }

        /// <summary>
        /// Returns whether posting was started. When there is no connection, the driver flag stays
        /// unset for the current run.
        /// </summary>
        static bool TryPostQueuedValidationsDriver ()
        {
            if (CanPostData()) {
                PostQueuedValidationsDriver ();
                return true;
            } else {
                return false;
            }
        }

        static bool TryPostQueuedValidationsTraveler ()
        {
            if (CanPostData()) {
                PostQueuedValidationsTraveler ();
                return true;
            } else {
                return false;
            }
        }

        static bool TryPostQueuedPaymentRequests()
        {
            if (CanPostData())
            {
                PostQueuedPaymentRequests();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Moves everything into a local queue and clears the shared one, so items that fail are
        /// queued again for a later run rather than being retried in this loop. The count falls by
        /// one for each success or error callback, and the driver part completes when it reaches
        /// zero. Example: with 3 validations where 2 succeed and 1 fails, the count goes 3, 2, 1,
        /// 0; the failed one is back in QueuedValidationsDriver and stored again, and
        /// OnTryPostCompleteDriver runs.
        /// </summary>
        static void PostQueuedValidationsDriver ()
        {
            if (QueuedValidationsDriver.Count == 0) {
                OnTryPostCompleteDriver ();
                return;
            }

            Queue<ValidationDriver> validations = new Queue<ValidationDriver>();
            foreach (ValidationDriver v in QueuedValidationsDriver)
                validations.Enqueue(v);
            QueuedValidationsDriver.Clear ();

            int count = validations.Count;
            Action onDone = () => {
                count --;
                if (count == 0)
                    OnTryPostCompleteDriver();
            };

            while (validations.Count > 0) {
                // get first
                ValidationDriver v = validations.Dequeue ();
                // post it
                PostValidationDriver(v, (bool posted, TripOrder updatedOrder) => {
                    // notify
                    DataManager.DeleteValidationDriver (v);
                    onDone();
                }, (requestId, statusCode, code) => {
                    // On failure the validation goes back into the shared queue and is written to
                    // storage again.
                    EnqueueNewValidationDriver (v);
                    onDone ();
                });
            }
        }

        /// <summary>
        /// Same pattern as PostQueuedValidationsDriver, for traveler validations. The payment
        /// result and URL returned by the server are not used for queued items.
        /// </summary>
        static void PostQueuedValidationsTraveler ()
        {
            if (QueuedValidationsTraveler.Count == 0) {
                OnTryPostCompleteTraveler ();
                return;
            }

            Queue<ValidationTraveler> validations = new Queue<ValidationTraveler>();
            foreach (ValidationTraveler v in QueuedValidationsTraveler)
                validations.Enqueue (v);
            QueuedValidationsTraveler.Clear ();

            int count = validations.Count;
            Action onDone = () => {
                count --;
                if (count == 0)
                    OnTryPostCompleteTraveler();
            };

            while (validations.Count > 0) {
                // get first
                ValidationTraveler v = validations.Dequeue ();
                // post it
                PostValidationTraveler(v, (bool posted, TripOrder updatedOrder, bool payment_success, string payment_secure_mode_url) => {
                    // notify
                    DataManager.DeleteValidationTraveler (v);
                    onDone();
                }, (requestId, statusCode, code) => {
                    EnqueueNewValidationTraveler (v);
                    onDone ();
                });
            }
        }

        /// <summary>
        /// Same pattern as PostQueuedValidationsDriver, for alternative payment requests. A failed
        /// request is queued again and stored, and a successful one is deleted from storage.
        /// </summary>
        static void PostQueuedPaymentRequests()
        {
            if (QueuedPaymentRequests.Count == 0)
            {
                OnTryPostCompletePayment();
                return;
            }

            Queue<AlternativePaymentRequest> requests = new Queue<AlternativePaymentRequest>();
            foreach (AlternativePaymentRequest r in QueuedPaymentRequests)
                requests.Enqueue(r);
            QueuedPaymentRequests.Clear();

            int count = requests.Count;
            Action onDone = () => {
                count--;
                if (count == 0)
                    OnTryPostCompletePayment();
            };

            while (requests.Count > 0)
            {
                // get first
                AlternativePaymentRequest r = requests.Dequeue();
                // post it
                PostPaymentRequest(r, (bool posted, TripOrder updatedOrder) => {
                    // notify
                    DataManager.DeleteAlternativePaymentRequest(r);
                    onDone();
                }, (requestId, statusCode, code) => {
                    EnqueueNewPaymentRequest(r);
                    onDone();
                });
            }
        }

        /// <summary>
        /// On success, the local order with the validation's OrderRemoteId is overwritten with the
        /// server's order through UpdateFromOther and saved before onPostedOrQueued gets (true,
        /// updatedOrder). If the order is not found locally, only the callback runs. Errors are
        /// logged and then forwarded unchanged to onError.
        /// </summary>
        static void PostValidationDriver (ValidationDriver validation, Action<bool, TripOrder> onPostedOrQueued = null, Action<int, HttpStatusCode?, int> onError = null)
        {
            VtcAPI.SetDriverValidation (validation, (requestId, updatedOrder, validationDate, orderStartDate, orderEndDate) => {
                // update order
                if (validation != null && validation.OrderRemoteId != null) {
                    TripOrder order = DataManager.FindOrder (validation.OrderRemoteId.Value);
                    if (order != null) {
                        order.UpdateFromOther (updatedOrder);
                        DataManager.OrderHasChanged (order);
                    }
                }
                if (onPostedOrQueued != null)
                    onPostedOrQueued(true, updatedOrder);
            }, (requestId, statusCode, code) => {
                Console.WriteLine ("ValidationQueue.PostValidationDriver.VtcAPI.SetDriverValidation ERROR : " + statusCode.ToString () + " : " + code.ToString ());
                if (onError != null)
                    onError (requestId, statusCode, code);
            });
        }

        /// <summary>
        /// Same flow as PostValidationDriver. The server's payment success flag and secure-mode URL
        /// are passed through to onPostedOrQueued.
        /// </summary>
        static void PostValidationTraveler (ValidationTraveler validation, Action<bool, TripOrder, bool, string> onPostedOrQueued = null, Action<int, HttpStatusCode?, int> onError = null)
        {
            VtcAPI.SetTravelerValidation (validation, (requestId, updatedOrder, validationDate, payment_success, payment_secure_mode_url) => {
                // update order
                if (validation != null && validation.OrderRemoteId != null) {
                    TripOrder order = DataManager.FindOrder (validation.OrderRemoteId.Value);
                    if (order != null) {
                        order.UpdateFromOther (updatedOrder);
                        DataManager.OrderHasChanged (order);
                    }
                }
                if (onPostedOrQueued != null)
                    onPostedOrQueued(true, updatedOrder, payment_success, payment_secure_mode_url);
            }, (requestId, statusCode, code) => {
                Console.WriteLine ("ValidationQueue.PostValidationTraveler.VtcAPI.SetTravelerValidationViaDriver ERROR  : " + statusCode.ToString () + " : " + code.ToString ());
                if (onError != null)
                    onError (requestId, statusCode, code);
            });
        }

        /// <summary>
        /// Same flow as PostValidationDriver, using VtcAPI.SetAlternatePayment; its success
        /// callback returns only the request id and the updated order.
        /// </summary>
        static void PostPaymentRequest(AlternativePaymentRequest request, Action<bool, TripOrder> onPostedOrQueued = null, Action<int, HttpStatusCode?, int> onError = null)
        {
            VtcAPI.SetAlternatePayment (request, (requestId, updatedOrder) => {
                // update order
                if (request != null && request.OrderRemoteId != null) {
                    TripOrder order = DataManager.FindOrder (request.OrderRemoteId.Value);
                    if (order != null) {
                        order.UpdateFromOther (updatedOrder);
                        DataManager.OrderHasChanged (order);
                    }
                }
                if (onPostedOrQueued != null)
                    onPostedOrQueued(true, updatedOrder);
            }, (requestId, statusCode, code) => {
                Console.WriteLine ("ValidationQueue.PostPaymentRequest.VtcAPI.SetAlternatePayment ERROR  : " + statusCode.ToString () + " : " + code.ToString ());
                if (onError != null)
                    onError (requestId, statusCode, code);
            });
        }
    }
}
