/*
 * Collects static helpers that the Android screens call for view geometry, soft keyboard control,
 * alert, list, date and progress dialogs, image decoding sized to a container, picto resource
 * selection, navigation and web links, and trip order text. Most helpers take the caller's Context
 * or Activity. The user-title and country list dialogs and the country list loader instead reach
 * the app through MainActivity.Instance, so that instance must exist before they run. Bitmap
 * helpers work in two stages: a power-of-two sample size is chosen from the image bounds, then an
 * exact fit scale may be applied. Country data is read lazily from an asset CSV and handed to the
 * core country list, which the country dialogs and lookups then query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    public static class AndroidUtils
    {
        /// <summary>
        /// Looks up the layout inflater service from the context and inflates the layout into root.
        /// Returns null when the context provides no inflater.
        /// </summary>
        public static View InflateView(Context context, int layoutResId, ViewGroup root, bool attachToRoot)
        {
            var inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
            if (inflater == null)
                return null;
            return inflater.Inflate(layoutResId, root, attachToRoot);
        }

        /// <summary>
        /// Writes the view's position relative to ancestor into xy[0] and xy[1]. It sums each
        /// view's GetX and GetY, which include any translation, while walking up the parent chain
        /// until ancestor is reached. If ancestor is not in the chain, the walk stops at the first
        /// parent that is not a View, giving the offset from the top of the hierarchy. Example: a
        /// view at x 10 inside a parent at x 30 whose parent is ancestor yields xy[0] = 40.
        /// </summary>
        public static void GetViewLocationInAncestor(View view, View ancestor, int[] xy)
        {
            // An array shorter than two slots is left untouched and nothing is computed.
            if ((xy != null) && (xy.Length < 2))
                return;

            float rx = 0.0f, ry = 0.0f;

            while ((view != null) && (view != ancestor))
            {
                rx += view.GetX();
                ry += view.GetY();

                view = view.Parent as View;
            }

            // Sums are truncated toward zero, so 12.7 becomes 12.
            xy[0] = (int)rx;
            xy[1] = (int)ry;
        }

        public static void StrikeThroughTextView(TextView textView)
        {
            if (textView == null)
                return;
            // The flag is added to the paint flags already on the view.
            textView.PaintFlags |= Android.Graphics.PaintFlags.StrikeThruText;
        }

        /// <summary>
        /// Hides the soft keyboard through the window token of whichever view currently has focus.
        /// When no view has focus, nothing is done.
        /// </summary>
        public static void HideKeyboard(Activity context)
        {
            var v = context.CurrentFocus;
            if (v != null)
            {
                var inputMethodManager = (Android.Views.InputMethods.InputMethodManager)context.GetSystemService(Context.InputMethodService);
                inputMethodManager.HideSoftInputFromWindow(v.WindowToken, 0);
            }
        }

        /// <summary>
        /// Asks for the soft keyboard for the currently focused view. Like HideKeyboard, it does
        /// nothing when no view has focus.
        /// </summary>
        public static void ShowKeyboard(Activity context)
        {
            var v = context.CurrentFocus;
            if (v != null)
            {
                var inputMethodManager = (Android.Views.InputMethods.InputMethodManager)context.GetSystemService(Context.InputMethodService);
                inputMethodManager.ShowSoftInput(v, 0);
            }
        }

        /// <summary>
        /// Moves focus to input first so that the keyboard request targets a focused view, then
        /// requests the keyboard with the implicit flag. A null input does nothing, and a null
        /// context still moves focus but skips the keyboard.
        /// </summary>
        public static void FocusInput(Context context, EditText input)
        {
            if (input != null)
            {
                input.RequestFocusFromTouch();
                var inputMethodManager = (Android.Views.InputMethods.InputMethodManager)context?.GetSystemService(Context.InputMethodService);
                if (inputMethodManager != null)
                    inputMethodManager.ShowSoftInput(input, Android.Views.InputMethods.ShowFlags.Implicit);
            }
        }

        /// <summary>
        /// Resolves each resource id to text, leaving a missing id as null so the string overload
        /// omits that title or message.
        /// </summary>
        public static void Alert(Context context, int? titleId, int? textId, Action onDismissed = null)
        {
            Alert(context, titleId.HasValue ? context.GetString(titleId.Value) : null, textId.HasValue ? context.GetString(textId.Value) : null, onDismissed);
        }

        /// <summary>
        /// Shows a one-button dialog whose button uses the app's own Ok string. onDismissed runs
        /// only when that button is pressed; closing the dialog any other way does not call it.
        /// </summary>
        public static void Alert(Context context, string title, string text, Action onDismissed = null)
        {
            var builder = new AlertDialog.Builder(context);
            if (title != null)
                builder.SetTitle(title);
            if (text != null)
                builder.SetMessage(text);
            builder.SetPositiveButton(Resource.String.Ok, (sender, e) =>
            {
                if (onDismissed != null)
                    onDismissed();
            });
            var alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Uses the platform's built-in Ok and Cancel strings for the two buttons.
        /// </summary>
        public static void SimpleOkCancelAlert(Context context, string title, string text, Action onOK = null, Action onCancel = null)
        {
            OkCancelAlert(context, title, text, context.GetString(Android.Resource.String.Ok), context.GetString(Android.Resource.String.Cancel), onOK, onCancel);
        }

        /// <summary>
        /// Every argument here is a resource id resolved through GetString, so all four must be
        /// valid. Unlike the string overload, there is no way to omit the title or message.
        /// </summary>
        public static void OkCancelAlert(Context context, int title, int text, int positiveButtonText, int negativeButtonText, Action onOK = null, Action onCancel = null)
        {
            OkCancelAlert(context, context.GetString(title), context.GetString(text), context.GetString(positiveButtonText), context.GetString(negativeButtonText), onOK, onCancel);
        }

        /// <summary>
        /// A null title or text is left off the dialog. Each button runs its optional callback, and
        /// the dialog closes after either press.
        /// </summary>
        public static void OkCancelAlert(Context context, string title, string text, string positiveButtonText, string negativeButtonText, Action onOK = null, Action onCancel = null)
        {
            var builder = new AlertDialog.Builder(context);
            if (title != null)
                builder.SetTitle(title);
            if (text != null)
                builder.SetMessage(text);
            builder.SetPositiveButton(positiveButtonText, (sender, e) =>
            {
                onOK?.Invoke();
            });
            builder.SetNegativeButton(negativeButtonText, (sender, e) =>
            {
                onCancel?.Invoke();
            });
            var alert = builder.Create();
            alert.Show();
        }

        /// <summary>
        /// Shows a tappable list and calls onDismissed with the tapped item's index into items; the
        /// dialog is returned so the caller can dismiss it. onDismissed is not called if the list
        /// is closed without a choice. items must not be null because it is copied to an array.
        /// </summary>
        public static AlertDialog ListAlert(Context context, int? titleId, List<string> items, Action<int> onDismissed)
        {
            var builder = new AlertDialog.Builder(context);
            if (titleId.HasValue)
                builder.SetTitle(titleId.Value);
            builder.SetItems(items.ToArray(), (sender, e) =>
            {
                onDismissed(e.Which);
            });
            var alert = builder.Create();
            alert.Show();
            return alert;
        }

        /// <summary>
        /// Offers Mr and Mrs as a list and maps the tapped index back to the enum through the same
        /// titles list that built the labels, so both lists must stay in the same order. The result
        /// is delivered on the UI thread of MainActivity.Instance, and an index outside the list
        /// yields a null title.
        /// </summary>
        public static void UserTitleListAlert(Context context, int? titleId, Action<VtcUser.UserTitleEnum?> onDismissed)
        {
            var titles = new List<VtcUser.UserTitleEnum>();
            titles.Add(VtcUser.UserTitleEnum.Mr);
            titles.Add(VtcUser.UserTitleEnum.Mrs);

            var titlesStrings = new List<string>();
            foreach (var title in titles)
            {
                titlesStrings.Add(AndroidUtils.GetUserDisplayableTitle(title, context));
            }
            ListAlert(context, titleId, titlesStrings, (which) =>
            {
                MainActivity.Instance.RunOnUiThread(() =>
                {
                    VtcUser.UserTitleEnum? title = null;
                    if (which >= 0 && which < titles.Count)
                    {
                        title = titles[which];
                    }
                    onDismissed(title);
                });
            });
        }

        /// <summary>
        /// Shows country names and reports both the code and the name at the tapped index, so the
        /// code and name lists from CountryList must be parallel. Each list is bounds-checked on
        /// its own, so if their lengths differ one value can come back null while the other is set.
        /// The callback runs on the UI thread of MainActivity.Instance.
        /// </summary>
        public static void CountryListAlert(Context context, int? titleId, Action<string, string> onDismissed)
        {
            var countryCodes = CountryList.GetCountryCodes();
            var countryNames = CountryList.GetCountryNames();
            ListAlert(context, titleId, countryNames, (which) =>
            {
                MainActivity.Instance.RunOnUiThread(() =>
                {
                    string code = null;
                    string name = null;
                    if (which >= 0 && which < countryCodes.Count)
                    {
                        code = countryCodes[which];
                    }
                    if (which >= 0 && which < countryNames.Count)
                    {
                        name = countryNames[which];
                    }
                    onDismissed(code, name);
                });
            });
        }

        /// <summary>
        /// year, month and day are passed straight to DatePickerDialog, which takes a zero-based
        /// month (0 for January), so callers must convert from DateTime.Month themselves.
        /// onDismissed receives the date from the picker's set event and is not called when the
        /// picker is cancelled.
        /// </summary>
        public static void DatePickerAlert(Context context, int year, int month, int day, Action<DateTime> onDismissed)
        {
            var picker = new DatePickerDialog(context, (sender, e) =>
            {
                onDismissed(e.Date);
            }, year, month, day);
            picker.Show();
        }

        /// <summary>
        /// Builds a spinner-style dialog without showing it. The back button cannot dismiss it, so
        /// the caller must call Dismiss itself. The title id is passed to SetTitle directly, while
        /// the message id is first resolved to text; a null id leaves that part empty.
        /// </summary>
        public static ProgressDialog BuildProgressDialog(Context context, int? titleId, int? textId)
        {
            var dialog = new ProgressDialog(context);
            
            dialog.Indeterminate = true;
            if (titleId.HasValue)
                dialog.SetTitle(titleId.Value);
            if (textId.HasValue)
                dialog.SetMessage(context.GetString(textId.Value));
            dialog.SetCancelable(false);
            return dialog;
        }

        /// <summary>
        /// Same dialog as BuildProgressDialog but already shown. The returned dialog is the handle
        /// the caller must later dismiss.
        /// </summary>
        public static ProgressDialog ShowProgressDialog(Context context, int? titleId, int? textId)
        {
            var dialog = BuildProgressDialog(context, titleId, textId);
            dialog.Show();
            return dialog;
        }

        /// <summary>
        /// A null user gives a null title and so a null result.
        /// </summary>
        public static string GetUserDisplayableTitle(VtcUser user, Context context)
        {
            return GetUserDisplayableTitle(user?.GetTitle(), context);
        }

        /// <summary>
        /// Only Mr and Mrs have display strings. Any other value, a null title or a null context
        /// returns null.
        /// </summary>
        public static string GetUserDisplayableTitle(VtcUser.UserTitleEnum? title, Context context)
        {
            if (title == VtcUser.UserTitleEnum.Mr)
                return context?.GetString(Resource.String.Profile_DisplayableMr);
            if (title == VtcUser.UserTitleEnum.Mrs)
                return context?.GetString(Resource.String.Profile_DisplayableMrs);
            return null;
        }

        /// <summary>
        /// Maps the card brand to its payment picto. A null payment makes the switch value null,
        /// which, like any other unlisted brand, lands in the default branch and returns the
        /// platform transparent color resource id instead of a drawable.
        /// </summary>
        public static int GetDrawableForPaymentBrand(VtcUser.PaymentInformation payment)
        {
            switch (payment?.Brand)
            {
                case VtcUser.PaymentInformation.CardBrandEnum.CB:
                    return Resource.Drawable.Picto_Payment_CB;
                case VtcUser.PaymentInformation.CardBrandEnum.VISA:
                    return Resource.Drawable.Picto_Payment_Visa;
                case VtcUser.PaymentInformation.CardBrandEnum.MASTERCARD:
                    return Resource.Drawable.Picto_Payment_Mastercard;
                default:
                    return Android.Resource.Color.Transparent;
            }
        }

        /// <summary>
        /// Chooses the category image in three steps. It first tries the base64 Picto data, decoded
        /// at a size suited to the container, then a built-in picto looked up by TypeId, then the
        /// generic car picto. Each step returns as soon as it sets an image, so a later step runs
        /// only when the earlier one is missing or produced no bitmap.
        /// </summary>
        public static void SetVehicleCategoryPicto(VehicleCategory category, ImageView container)
        {
            if (category == null || container == null)
                return;

            if (category.Picto != null)
            {
                var imgData = Convert.FromBase64String(category.Picto);
                if (imgData != null)
                {
                    // Sizing uses the container's current Width and Height. Before layout these
                    // are 0, so the bytes are decoded at full resolution.
                    var bitmap = AndroidUtils.GetDecodedBitmapInSampleSizeForContainer(imgData, container);
                    if (bitmap != null)
                    {
                        container.SetImageBitmap(bitmap);
                        return;
                    }
                }
            }

            if (category.TypeId.HasValue)
            {
                // Type ids 1 through 11 have their own picto; any other id falls through to the
                // generic car picto.
                var drawableDic = new Dictionary<int, int>
                {
                    { 1, Resource.Drawable.Picto_Cat_ELegancePrestige},
                    { 2, Resource.Drawable.Picto_Cat_Business},
                    { 3, Resource.Drawable.Picto_Cat_Eco},
                    { 4, Resource.Drawable.Picto_Cat_ECars},
                    { 5, Resource.Drawable.Picto_Cat_Van_Small},
                    { 6, Resource.Drawable.Picto_Cat_Van},
                    { 7, Resource.Drawable.Picto_Cat_Suv},
                    { 8, Resource.Drawable.Picto_Cat_Suv_Small},
                    { 9, Resource.Drawable.Picto_Cat_Luxury},
                    { 10, Resource.Drawable.Picto_Cat_Luxury_Small},
                    { 11, Resource.Drawable.Picto_Cat_Family},
                };
                if (drawableDic.ContainsKey(category.TypeId.Value))
                {
                    container.SetImageResource(drawableDic[category.TypeId.Value]);
                    return;
                }
            }

            container.SetImageResource(Resource.Drawable.Picto_Car);
        }

        /// <summary>
        /// Reads the target size from the ImageView; the int overload describes how the sample size
        /// is chosen.
        /// </summary>
        public static Bitmap GetDecodedBitmapInSampleSizeForContainer(byte[] data, ImageView imageView)
        {
            return GetDecodedBitmapInSampleSizeForContainer(data, imageView.Width, imageView.Height);
        }

        /// <summary>
        /// Decodes in two passes. The first pass, with InJustDecodeBounds, reads only the image's
        /// width and height into options without allocating pixels. Those bounds choose a
        /// power-of-two sample size, and the second pass decodes the pixels reduced by that factor.
        /// If the bounds cannot be read, the width and height are not positive and the sample size
        /// falls back to 1.
        /// </summary>
        public static Bitmap GetDecodedBitmapInSampleSizeForContainer(byte[] data, int containerWidth, int containerHeight)
        {
            if (data == null)
                return null;

            var options = new BitmapFactory.Options { InJustDecodeBounds = true };

            Bitmap originalImage = BitmapFactory.DecodeByteArray(data, 0, data.Length, options);

            if (options == null)
            {
                return null;
            }

            int inSampleSize = GetImageSampleSizeNeededForContainer(options.OutWidth, options.OutHeight, containerWidth, containerHeight);
            // A fresh Options object is needed because InJustDecodeBounds must be off for the
            // second pass to return a bitmap.
            options = new BitmapFactory.Options { InSampleSize = inSampleSize };
            originalImage = BitmapFactory.DecodeByteArray(data, 0, data.Length, options);
            return originalImage;
        }

        /// <summary>
        /// Subsamples first to cut memory, then rescales the result so it fits inside the container
        /// with its aspect ratio kept. Example: a 4000 by 3000 image for a 500 by 400 container
        /// decodes at sample size 4 to 1000 by 750, then scale 0.5 gives 500 by 375.
        /// </summary>
        public static Bitmap GetDecodedBitmapScaledForContainer(byte[] data, int containerWidth, int containerHeight)
        {
            var bitmap = GetDecodedBitmapInSampleSizeForContainer(data, containerWidth, containerHeight);

            if (bitmap == null)
            {
                return null;
            }


            double scale = GetImageScaleForContainer(bitmap.Width, bitmap.Height, containerWidth, containerHeight);
            if (scale <= 0)
            {
                scale = 1;
            }
            // Passing false turns off filtering, so the resize uses unsmoothed sampling. The new
            // size is truncated to whole pixels.
            bitmap = Bitmap.CreateScaledBitmap(bitmap, (int)(bitmap.Width * scale), (int)(bitmap.Height * scale), false);

            return bitmap;
        }

        /// <summary>
        /// Doubles the sample size while half of the subsampled image is still larger than the
        /// container in both width and height, so each doubling keeps the subsampled size above the
        /// container in both dimensions. Example, 4000 by 3000 for 500 by 400: at 1, 2000 &gt; 500
        /// and 1500 &gt; 400, so it becomes 2; at 2, 1000 &gt; 500 and 750 &gt; 400, so it becomes
        /// 4; at 4, 500 is not &gt; 500, so 4 is returned. Any non-positive size returns 1.
        /// </summary>
        public static int GetImageSampleSizeNeededForContainer(int imageWidth, int imageHeight, int containerWidth, int containerHeight)
        {
            if (imageWidth <= 0 || imageHeight <= 0 || containerWidth <= 0 || containerHeight <= 0)
                return 1;

            int inSampleSize = 1;

            while (imageWidth / 2 / inSampleSize > containerWidth && imageHeight / 2 / inSampleSize > containerHeight)
            {
                inSampleSize *= 2;
            }

            return inSampleSize;
        }

        /// <summary>
        /// Returns the factor that fits the image inside the container with its aspect ratio kept.
        /// It tries the width-limited factor first and switches to height when the scaled height
        /// would overflow. Example: 1000 by 750 in 500 by 300 gives 0.5 by width, but 375 &gt; 300,
        /// so 300 / 750 = 0.4, giving 400 by 300. A smaller image gives a factor above 1, and any
        /// non-positive size returns 1.
        /// </summary>
        public static double GetImageScaleForContainer(int imageWidth, int imageHeight, int containerWidth, int containerHeight)
        {
            if (imageWidth <= 0 || imageHeight <= 0 || containerWidth <= 0 || containerHeight <= 0)
                return 1;

            double ratio = containerWidth / (double)imageWidth;
            if (imageHeight * ratio > containerHeight)
            {
                ratio = containerHeight / (double)imageHeight;
            }

            return ratio;
        }

        /// <summary>
        /// ToString uses the current culture, so a locale with a decimal comma produces text such
        /// as 45,5. A comma also separates latitude from longitude in the link, so every comma is
        /// turned into a dot before the pair is joined.
        /// </summary>
        public static global::Android.Net.Uri BuildWazeUrl(double latitude, double longitude)
        {
            // WARNING : need to set decimal separator back to '.'. Else won't work on some phones.
            string lat = latitude.ToString().Replace(',', '.');
            string lon = longitude.ToString().Replace(',', '.');
            return Android.Net.Uri.Parse("waze://?ll=" + lat + "," + lon + "&navigate=yes");
        }

        /// <summary>
        /// Same culture handling as BuildWazeUrl, producing a google.navigation link with the
        /// coordinate pair as the query.
        /// </summary>
        public static global::Android.Net.Uri BuildGoogleNavigationUrl(double latitude, double longitude)
        {
            // WARNING : need to set decimal separator back to '.'. Else won't work on some phones.
            string lat = latitude.ToString().Replace(',', '.');
            string lon = longitude.ToString().Replace(',', '.');
            return Android.Net.Uri.Parse("google.navigation:q=" + lat + "," + lon);
        }

        public static class Date
        {
            /// <summary>
            /// Uses the Java field constructor, which counts years from 1900 and months from 0, so
            /// month 3 becomes 2. Seconds and milliseconds are dropped, and the fields are read in
            /// the device's default time zone.
            /// </summary>
            public static Java.Util.Date ToJavaDate(DateTime date)
            {
                return new Java.Util.Date(date.Year - 1900, date.Month - 1, date.Day, date.Hour, date.Minute);
            }

            /// <summary>
            /// Copies the offset value's own year-to-minute fields. The offset is not passed on, so
            /// Java reads those fields in the device's default time zone as well.
            /// </summary>
            public static Java.Util.Date ToJavaDate(DateTimeOffset date)
            {
                return new Java.Util.Date(date.Year - 1900, date.Month - 1, date.Day, date.Hour, date.Minute);
            }
        }

        /// <summary>
        /// Loads the country CSV from the app assets on first use and hands its text to the core
        /// country list, which answers every query. MainActivity.Instance must be set before the
        /// first call.
        /// </summary>
        public static class CountryList
        {
            static string Data;
            /// <summary>
            /// Set only after the asset has been read, so a failed read leaves it false and the
            /// next call tries again.
            /// </summary>
            static bool Initialized = false;

            static void Init()
            {
                using (var streamReader = new System.IO.StreamReader(MainActivity.Instance.Assets.Open("ISO-3166-1-alpha-2.csv")))
                {
                    Data = streamReader.ReadToEnd();
                }
                Initialized = true;
            }

            static void InitCore()
            {
                VTCMobile_Core.CoreUtils.CountryList.InitWithData(Data);
            }

            /// <summary>
            /// Runs before every query, and the two flags are checked separately. The asset is read
            /// at most once after a successful read, while the core list is given the cached text
            /// whenever it reports itself uninitialized.
            /// </summary>
            static void EnsureInit()
            {
                if (!Initialized)
                    Init();
                if (!VTCMobile_Core.CoreUtils.CountryList.Initialized)
                    InitCore();
            }

            public static List<string> GetCountryNames()
            {
                EnsureInit();
                return VTCMobile_Core.CoreUtils.CountryList.GetCountryNames();
            }

            public static List<string> GetCountryCodes()
            {
                EnsureInit();
                return VTCMobile_Core.CoreUtils.CountryList.GetCountryCodes();
            }

            public static string GetNameForCode(string code)
            {
                EnsureInit();
                return VTCMobile_Core.CoreUtils.CountryList.GetNameForCode(code);
            }
        }

        /// <summary>
        /// Selects which of the three picto variants is wanted: input fields, list rows or
        /// read-only display.
        /// </summary>
        public enum PlacePictoTypeEnum
        {
            Input,
            List,
            Display,
        }

        /// <summary>
        /// Classifies the place through VtcApp.GetKnownPlaceTypeForPlace and picks the picto for
        /// that class.
        /// </summary>
        public static int GetDrawableResourceForPlacePicto(Place place, PlacePictoTypeEnum pictoType = PlacePictoTypeEnum.Display, TripEndPointTypeEnum endPointType = TripEndPointTypeEnum.None)
        {
            var knownType = VtcApp.GetKnownPlaceTypeForPlace(place);
            return GetDrawableResourceForKnowPlaceTypePicto(knownType, pictoType, endPointType);
        }

        /// <summary>
        /// Selects the picto by place class (airport, train station or anything else), then by
        /// variant, then by trip end point. For airports and train stations the List variant
        /// ignores the end point; every other combination handles only None and End. Any unmatched
        /// combination returns -1, which is not a resource id, so callers must check for it before
        /// setting an image.
        /// </summary>
        public static int GetDrawableResourceForKnowPlaceTypePicto(VtcApp.KnownPlaceTypesEnum knownPlaceType, PlacePictoTypeEnum pictoType = PlacePictoTypeEnum.Display, TripEndPointTypeEnum endPointType = TripEndPointTypeEnum.None)
        {
            if (knownPlaceType == VtcApp.KnownPlaceTypesEnum.Airport)
            {
                if (pictoType == PlacePictoTypeEnum.List)
                {
                    return Resource.Drawable.Picto_Address_List_Airport;
                }
                else if (pictoType == PlacePictoTypeEnum.Display)
                {
                    switch (endPointType)
                    {
                        case TripEndPointTypeEnum.None:
                            return Resource.Drawable.Picto_Address_Display_Airport;
                        case TripEndPointTypeEnum.End:
                            return Resource.Drawable.Picto_Address_Display_End_Airport;
                        default:
                            break;
                    }
                }
                else if (pictoType == PlacePictoTypeEnum.Input)
                {
                    switch (endPointType)
                    {
                        case TripEndPointTypeEnum.None:
                            return Resource.Drawable.Picto_Address_Input_Airport;
                        case TripEndPointTypeEnum.End:
                            return Resource.Drawable.Picto_Address_Input_End_Airport;
                        default:
                            break;
                    }
                }
            }
            else if (knownPlaceType == VtcApp.KnownPlaceTypesEnum.TrainStation)
            {
                if (pictoType == PlacePictoTypeEnum.List)
                {
                    return Resource.Drawable.Picto_Address_List_Train;
                }
                else if (pictoType == PlacePictoTypeEnum.Display)
                {
                    switch (endPointType)
                    {
                        case TripEndPointTypeEnum.None:
                            return Resource.Drawable.Picto_Address_Display_Train;
                        case TripEndPointTypeEnum.End:
                            return Resource.Drawable.Picto_Address_Display_End_Train;
                        default:
                            break;
                    }
                }
                else if (pictoType == PlacePictoTypeEnum.Input)
                {
                    switch (endPointType)
                    {
                        case TripEndPointTypeEnum.None:
                            return Resource.Drawable.Picto_Address_Input_Train;
                        case TripEndPointTypeEnum.End:
                            return Resource.Drawable.Picto_Address_Input_End_Train;
                        default:
                            break;
                    }
                }
            }
            else
            {
                if (pictoType == PlacePictoTypeEnum.List)
                {
                    switch (endPointType)
                    {
                        case TripEndPointTypeEnum.None:
                            return Resource.Drawable.Picto_Address_List_Start;
                        case TripEndPointTypeEnum.End:
                            return Resource.Drawable.Picto_Address_List_End;
                        default:
                            break;
                    }
                }
                else if (pictoType == PlacePictoTypeEnum.Display)
                {
                    switch (endPointType)
                    {
                        case TripEndPointTypeEnum.None:
                            return Resource.Drawable.Picto_Address_Display_Start;
                        case TripEndPointTypeEnum.End:
                            return Resource.Drawable.Picto_Address_Display_End;
                        default:
                            break;
                    }
                }
                else if (pictoType == PlacePictoTypeEnum.Input)
                {
                    switch (endPointType)
                    {
                        case TripEndPointTypeEnum.None:
                            return Resource.Drawable.Picto_Address_Input_Start;
                        case TripEndPointTypeEnum.End:
                            return Resource.Drawable.Picto_Address_Input_End;
                        default:
                            break;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Opens url with an ACTION_VIEW intent only if some installed activity can handle it,
        /// which avoids the exception StartActivity raises when none can. A null url or an
        /// unhandled link shows the failure alert with the url placed in its text. The return value
        /// tells the caller whether an activity was started.
        /// </summary>
        public static bool OpenUrl(Activity context, string url)
        {
            bool opened = false;
            if (url != null)
            {
                var uri = Android.Net.Uri.Parse(url);
                Intent intent = new Intent(Intent.ActionView, uri);
                var component = intent.ResolveActivity(context.PackageManager);
                if (component != null)
                {
                    context.StartActivity(intent);
                    opened = true;
                }
            }
            if (!opened)
            {
                AndroidUtils.Alert(context, context.GetString(Resource.String.OpenUrlFailureTitle), context.GetString(Resource.String.OpenUrlFailureText, url));
            }
            return opened;
        }

        /// <summary>
        /// Turns a trip order's times and addresses from the core helpers into text and fills the
        /// matching TextViews.
        /// </summary>
        public static class TripOrders
        {
            /// <summary>
            /// Takes the first point from the core order hours as the start and the second as the
            /// end, passing the override dates through. Each missing point becomes --:--, so the
            /// result always holds exactly two strings, start then end.
            /// </summary>
            public static List<string> GetDisplayableOrderHours(Context context, TripOrder order, DateTimeOffset? overridenStartDate = null, DateTimeOffset? overridenEndDate = null)
            {
                var points = CoreUtils.TripOrders.GetOrderHours(order, overridenStartDate, overridenEndDate);
                DateTimeOffset? startPoint = points?.Count > 0 ? points[0] : null;
                DateTimeOffset? endPoint = points?.Count > 1 ? points[1] : null;

                string startText = null;
                string endText = null;
                if (startPoint.HasValue)
                {
                    startText = CoreUtils.Date.FormattedTime(startPoint.Value);
                }
                else
                {
                    startText = "--:--";
                }
                if (endPoint.HasValue)
                {
                    endText = CoreUtils.Date.FormattedTime(endPoint.Value);
                }
                else
                {
                    endText = "--:--";
                }

                var strings = new List<string>();
                strings.Add(startText);
                strings.Add(endText);
                return strings;
            }

            /// <summary>
            /// A null TextView is skipped, so either field can be filled on its own.
            /// </summary>
            public static void FillOrderHours(Context context, TextView tvStartTime, TextView tvEndTime, TripOrder order, DateTimeOffset? overridenStartDate = null, DateTimeOffset? overridenEndDate = null)
            {
                var points = GetDisplayableOrderHours(context, order, overridenStartDate, overridenEndDate);
                if (tvStartTime != null)
                    tvStartTime.Text = points?.Count > 0 ? points[0] : null;
                if (tvEndTime != null)
                    tvEndTime.Text = points?.Count > 1 ? points[1] : null;
            }

            /// <summary>
            /// Addresses come from the core helpers in start, end order. A missing entry or a null
            /// list leaves that TextView's text null.
            /// </summary>
            public static void FillOrderAddressFields(TextView tvStartAddress, TextView tvEndAddress, TripOrder order)
            {
                var addresses = CoreUtils.TripOrders.GetDisplayableOrderAddresses(order);
                if (tvStartAddress != null)
                    tvStartAddress.Text = addresses?.Count > 0 ? addresses[0] : null;
                if (tvEndAddress != null)
                    tvEndAddress.Text = addresses?.Count > 1 ? addresses[1] : null;
            }
        }
    }
}
