using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using System.Linq;

using Java.Lang;


namespace VTCMobile_Android
{
	public class TableViewSectionView : FrameLayout
	{
		#region Constructors

		// This constructor is used when the class is created programatically
		public TableViewSectionView (Context context) : base (context)
		{
			Initialize ();
		}

		// This constructor is used when the class is created from XML
		public TableViewSectionView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Initialize ();
		}

		public TableViewSectionView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			Initialize ();
		}

		#endregion

		#region Init

		LinearLayout llayRoot;
		TextView tvHeader;
		void Initialize ()
		{
			// inflate and attach layout
			var inflater = Context.GetSystemService (Context.LayoutInflaterService).JavaCast<LayoutInflater> ();
			inflater.Inflate (Resource.Layout.V_C_Widget_TableViewSectionView, this, true);

			LoadViews ();
			Render ();
		}

		void LoadViews(){
			llayRoot = FindViewById<LinearLayout> (Resource.Id.llayRoot);
			tvHeader = FindViewById<TextView> (Resource.Id.tvHeader);
		}

		#endregion

		#region Properties

		TableView.TableViewSectionSource _Source = new TableView.TableViewSectionSource();
		public TableView.TableViewSectionSource Source
		{
			get{ return _Source; }
			set{ 
				_Source = value;
				Render ();
			}
		}

		#endregion

		#region Render

		void Render(){

			if(tvHeader != null){
				// A null Source clears the header text.
				tvHeader.Text = Source?.TitleForHeader;
			}

			if(llayRoot != null){
				// Clearing first releases the row views from this section; a row view still held
				// by an older section view is taken from it below before it is added.
				llayRoot.RemoveAllViews ();
			}
			if (Source != null) {

				// The counter counts only non-null rows, so separators go strictly between shown
				// rows and never before the first one.
				int i = 0;
				foreach(var row in Source.Rows){
					if(row != null){

						if(i != 0){
							// The separator is inflated against llayRoot for its layout params but
							// is not attached by the inflater, so it is added by hand.
							var separatorView = AndroidUtils.InflateView (Context, Resource.Layout.V_H_separator, llayRoot, false);
							if (llayRoot != null) {
								llayRoot.AddView (separatorView);
							}
						}
						if (llayRoot != null) {
							(row.View.Parent as ViewGroup)?.RemoveView (row.View);
							llayRoot.AddView (row.View);
						}
						i++;
					}
				}
			}
		}

		#endregion
	}
}
