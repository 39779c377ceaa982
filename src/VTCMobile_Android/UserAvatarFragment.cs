/*
 * Shows a user's profile picture and lets the user take a new one with the device camera.
 * SelectPicture stores the callbacks and starts the camera, which writes into a temp file.
 * OnActivityResult normalizes that file in place, reads its bytes, deletes it and keeps the bytes
 * for GetSelectedPicture. Normalizing reads the EXIF orientation, decodes the image scaled for 400
 * by 400, crops a centered square, rotates it and rewrites the file as JPEG. The light or dark
 * mask over the avatar comes from a style attribute read at inflation.
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using VTCMobile_Core;
using static VTCMobile_Core.CoreUtils;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    public class UserAvatarFragment : VtcFragment
    {
        /// <summary>
        /// Set from XML in OnInflate and compared against ColorStyleEnum values.
        /// </summary>
        private int ColorStyle = 0; // Default is Light

        private ImageView ivPictureMask        = null;
        private ImageView ivUserAvatar         = null;
        private ProgressBar pbUserAvatarProgressBar = null;

        /// <summary>
        /// Bytes of the last successful capture; null until one succeeds, and only overwritten by a
        /// later capture.
        /// </summary>
        private byte[] SelectedPicture;

        /// <summary>
        /// Held between SelectPicture and OnActivityResult, because the camera result arrives
        /// later.
        /// </summary>
        private Action<byte[]> OnPictureSelectedCallback = null;
        private Action OnPictureSelectionErrorCallback = null;

        /// <summary>
        /// Identifies this fragment's camera result in OnActivityResult.
        /// </summary>
        private const int PROFILE_PICTURE_CAPTURE_REQUEST_CODE = 100;
        private Java.IO.File ProfilePictureFile;

        public UserAvatarFragment() : base() { }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Layout = Resource.Layout.FragmentUserAvatar;

            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        /// <summary>
        /// A missing attribute defaults to Light; the TypedArray is recycled once the value is
        /// read.
        /// </summary>
        public override void OnInflate(Activity activity, IAttributeSet attrs, Bundle savedInstanceState)
        {
            base.OnInflate(activity, attrs, savedInstanceState);

            var typedArray = activity.ObtainStyledAttributes(attrs, Resource.Styleable.UserAvatarFragment);
            ColorStyle = typedArray.GetInt(Resource.Styleable.UserAvatarFragment_styleUserAvatarFragment, (int)ColorStyleEnum.Light);
            typedArray.Recycle();
        }

        protected override void LoadViews()
        {
            ivPictureMask        = View?.FindViewById<ImageView>(Resource.Id.ivPictureMask);
            ivUserAvatar         = View?.FindViewById<ImageView>(Resource.Id.ivUserAvatar);
            pbUserAvatarProgressBar = View?.FindViewById<ProgressBar>(Resource.Id.pbUserAvatarProgressBar);
        }

        /// <summary>
        /// Any style value other than Light gets the dark mask.
        /// </summary>
        protected override void InitUI()
        {
            if (ivPictureMask != null)
                ivPictureMask.SetImageResource((ColorStyle == (int)ColorStyleEnum.Light) ? Resource.Drawable.user_picture_mask : Resource.Drawable.user_picture_mask_dark);
        }

        /// <summary>
        /// The progress bar shows only while the user's picture is still loading.
        /// </summary>
        public void SetPicture(VtcUser user)
        {
            Console.WriteLine("UserAvatarFragment.SetPicture(user)");
            if (user == null)
                return;

            var pictureData = user.GetProfilePicture();
            SetPicture(pictureData);

            if (pbUserAvatarProgressBar == null)
                return;
            
            pbUserAvatarProgressBar.Indeterminate = true;
            pbUserAvatarProgressBar.Visibility = user.ProfilePictureIsLoading() ? ViewStates.Visible : ViewStates.Invisible;
        }

        /// <summary>
        /// Views are looked up again on each call; without a View the lookup yields null and
        /// nothing is drawn. The placeholder is set first, so null or undecodable data leaves it
        /// showing.
        /// </summary>
        public void SetPicture(byte[] pictureData)
        {
            LoadViews();
            Console.WriteLine("UserAvatarFragment.SetPicture(pictureData)");
            if (ivUserAvatar == null)
            {
                Console.WriteLine("UserAvatarFragment.SetPicture ivUserAvatar is null !");
                return;
            }

            ivUserAvatar.SetImageResource(Resource.Drawable.user_placeholder);
            if (pictureData != null)
            {
                var bitmap = AndroidUtils.GetDecodedBitmapInSampleSizeForContainer(pictureData, ivUserAvatar);
                if (bitmap != null)
                    ivUserAvatar.SetImageBitmap(bitmap);
                else
                    Console.WriteLine("UserAvatarFragment.SetPicture decoded bitmap is null !");
            }
            else
                Console.WriteLine("UserAvatarFragment.SetPicture pictureData is null !");
        }

        /// <summary>
        /// If no app can handle the capture intent, nothing starts and neither callback is called.
        /// </summary>
        public void SelectPicture(Action<byte[]> onPictureSelected, Action onError)
        {
            var intent = new Intent(MediaStore.ActionImageCapture);
            if (intent.ResolveActivity(Activity.PackageManager) != null)
            {
                OnPictureSelectedCallback = onPictureSelected;
                OnPictureSelectionErrorCallback = onError;

                InitProfilePictureFile();

                // The "output" extra tells the camera app to write the full image into the temp
                // file.
                intent.PutExtra("output", Android.Net.Uri.FromFile(ProfilePictureFile));
                StartActivityForResult(intent, PROFILE_PICTURE_CAPTURE_REQUEST_CODE);
            }
        }

        public byte[] GetSelectedPicture()
        {
            return SelectedPicture;
        }

        private void InitProfilePictureFile()
        {
            ProfilePictureFile = Java.IO.File.CreateTempFile(Guid.NewGuid().ToString(), ".jpg", Activity.GetExternalFilesDir(Android.OS.Environment.DirectoryPictures));
        }

        /// <summary>
        /// A cancelled capture calls nothing; any other non-OK result calls the error callback if
        /// one is set.
        /// </summary>
        public override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (requestCode == PROFILE_PICTURE_CAPTURE_REQUEST_CODE)
            {
                if (resultCode == Result.Ok)
                {
                    // The file is rewritten in place before it is read and then deleted, so only
                    // the bytes remain.
                    ProcessRawProfilePictureFile();

                    var path = ProfilePictureFile?.AbsolutePath;
                    var profilePictureData = CoreUtils.Files.GetFileContent(path);
                    ProfilePictureFile.Delete();

                    SelectedPicture = profilePictureData;
                    if (OnPictureSelectedCallback == null)
                        return;
                    
                    OnPictureSelectedCallback.Invoke(SelectedPicture);
                }
                else if (resultCode != Result.Canceled && OnPictureSelectionErrorCallback != null)
                    OnPictureSelectionErrorCallback.Invoke();
            }
        }

        private void ProcessRawProfilePictureFile()
        {
            var path = ProfilePictureFile?.AbsolutePath;

            // The orientation is read before the tag is reset to Normal, since the rotation is
            // applied to the pixels further down.
            var exif = new ExifInterface(path);
            var orientation = (Android.Media.Orientation)exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);
            exif.SetAttribute(ExifInterface.TagOrientation, "" + (int)Android.Media.Orientation.Normal);
            exif.SaveAttributes();

            var pictureData = CoreUtils.Files.GetFileContent(path);
            var bitmap = AndroidUtils.GetDecodedBitmapScaledForContainer(pictureData, 400, 400);
            if (bitmap == null)
                return;

            var w = bitmap.Width;
            var h = bitmap.Height;
            // Center crop to a square: a 400 by 300 bitmap gives a dimension of 300, an x offset
            // of (400 - 300) / 2 = 50 and a y offset of 0.
            var dimension = Math.Min(w, h);
            bitmap = Bitmap.CreateBitmap(bitmap, (dimension == w) ? 0 : (w - dimension) / 2, (dimension == h) ? 0 : (h - dimension) / 2, dimension, dimension);
            if (bitmap == null)
                return;

            // Orientations other than the three rotations, including the mirrored ones, leave the
            // angle at 0.
            int angle = 0;
            if (orientation == Android.Media.Orientation.Rotate90)
                angle = 90;
            else if (orientation == Android.Media.Orientation.Rotate180)
                angle = 180;
            else if (orientation == Android.Media.Orientation.Rotate270)
                angle = 270;
            var matrix = new Matrix();
            matrix.PreRotate(angle);
            bitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, false);

            if (bitmap == null)
                return;
            
            // FileMode.Create truncates the camera's file, so it now holds the processed JPEG at
            // quality 90.
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Create))
            {
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, 90, stream);
                stream.Flush();
            }
        }

        private enum ColorStyleEnum
        {
            Light = 0,
            Dark = 1,
        }
    }
}
