using System;

using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using System.Linq;

using Java.Lang;

using VTCMobile_Core;
using Newtonsoft.Json;

using Console = System.Console;

namespace VTCMobile_Android
{
	public class TableView : FrameLayout
	{
		#region Constructors

		// This constructor is used when the class is created programatically
		public TableView (Context context) : base (context)
		{
			Initialize ();
		}

		// This constructor is used when the class is created from XML
		public TableView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Initialize ();
		}

		public TableView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			Initialize ();
		}

		#endregion

		#region Init

		LinearLayout llayRoot;

		void Initialize ()
		{
			// inflate and attach layout
			var inflater = Context.GetSystemService (Context.LayoutInflaterService).JavaCast<LayoutInflater> ();
			inflater.Inflate (Resource.Layout.V_C_Widget_TableView, this, true);

			LoadViews ();
			Render ();
		}

		void LoadViews(){
			llayRoot = FindViewById<LinearLayout> (Resource.Id.llayRoot);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Sections and rows are plain lists. Changing them does not redraw the table until
		/// ReloadData or a new Source is assigned.
		/// </summary>
		public class TableViewSource
		{
			List<TableViewSectionSource> _Sections = new List<TableView.TableViewSectionSource> ();
			public List<TableViewSectionSource> Sections{ get{ return _Sections; } }

			public void AddSection(TableViewSectionSource section){
				Sections.Add (section);
			}
		}

		public class TableViewSectionSource
		{
			public string TitleForHeader{get;set;}

			List<TableViewRowSource> _Rows = new List<TableView.TableViewRowSource> ();
			public List<TableViewRowSource> Rows{ get{ return _Rows; } }

			public void AddRow(TableViewRowSource row){
				Rows.Add (row);
			}
		}

		public class TableViewRowSource
		{
			public View View;
		}

		/// <summary>
		/// The default empty source lets callers use Source.AddSection without assigning one first.
		/// </summary>
		TableViewSource _Source = new TableViewSource();
		public TableViewSource Source
		{
			get{ return _Source; }
			set{ 
				_Source = value;
				Render ();
			}
		}

		#endregion

		#region Render

		public void ReloadData(){
			Render ();
		}

		/// <summary>
		/// Every render clears and rebuilds all section views, so the cost grows with the total
		/// number of rows.
		/// </summary>
		void Render(){

			if(llayRoot != null){
				llayRoot.RemoveAllViews ();
			}

			if (Source != null) {
				foreach(var section in Source.Sections){
					if(section != null){
						var view = new TableViewSectionView (Context){
							Source = section
						};
						// Row views that are already attached to a parent cannot be added again,
						// so each section view takes its row views from the section views of the
						// previous render.
						if (llayRoot != null) {
							llayRoot.AddView (view);
						}
					}
				}
			}
		}

		#endregion

	}
}
