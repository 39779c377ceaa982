/*
 * List row that shows a place's pictogram, its name and a check mark. Each constructor inflates
 * the row layout and finds its views, and every property setter redraws, so Place, TripEndPoint
 * and CheckMark can be set in any order and the last setter leaves the full picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;

using VTCMobile_Core;

using Console = System.Console;

namespace VTCMobile_Android
{
	public class PlaceSelectItemView : FrameLayout
	{
		#region Constructors

		// This constructor is used when the class is created programatically
		public PlaceSelectItemView (Context context) : base (context)
		{
			Initialize ();
		}

		// This constructor is used when the class is created from XML
		public PlaceSelectItemView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Initialize ();
		}

		public PlaceSelectItemView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			Initialize ();
		}



		#endregion

		#region Init

		void Initialize ()
		{
			// inflate and attach layout
			var inflater = Context.GetSystemService (Context.LayoutInflaterService).JavaCast<LayoutInflater> ();
			// Passing true attaches the inflated layout under this view, so FindViewById in
			// LoadViews can find its children.
			inflater.Inflate (Resource.Layout.V_C_Widget_PlaceSelectItemView, this, true);

			LoadViews ();
			// This first render runs before any property is set, so it shows a null place with the
			// default end point.
			Render ();
		}

		ImageView ivPicto;
		void LoadViews(){

			ivPicto = FindViewById<ImageView> (Resource.Id.ivPicto);
			ivCheckMark = FindViewById<ImageView> (Resource.Id.ivCheckMark);
			tvName = FindViewById<TextView> (Resource.Id.tvName);
		}

		#endregion

		#region Properties

		Place _Place;
		public Place Place
		{
			get{ return _Place; }
			set{
				_Place = value;
				Render ();
			}
		}

		bool _CheckMark;
		public bool CheckMark
		{
			get{ return _CheckMark; }
			set{
				_CheckMark = value;
				Render ();
			}
		}

		TripEndPointTypeEnum _TripEndPoint;
		public TripEndPointTypeEnum TripEndPoint
		{
			get{ return _TripEndPoint; }
			set{
				_TripEndPoint = value;
				Render ();
			}
		}

		#endregion

		#region Render

		ImageView ivCheckMark;
		TextView tvName;
		void Render(){

			if(ivPicto != null){
				// The pictogram depends on both the place and the end point, so it is recomputed
				// whenever either changes.
				var drawableId = AndroidUtils.GetDrawableResourceForPlacePicto (Place, AndroidUtils.PlacePictoTypeEnum.List, TripEndPoint);
				ivPicto.SetImageResource (drawableId);
			}
			if(tvName != null){
				tvName.Text = Place?.Name;
			}

			if(ivCheckMark != null){
				// Invisible rather than Gone keeps the mark's space reserved whether or not the
				// row is checked.
				ivCheckMark.Visibility = CheckMark ? ViewStates.Visible : ViewStates.Invisible;
			}
		}

		#endregion
	}
}
