// The stand-in phone: starts the app's launcher activity on the Android stand-in, acts on its views as a person would and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.StandIn;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;

namespace Device
{
	public class Phone
	{
		readonly Assembly app;
		readonly TextWriter output;

		public Phone(Assembly app, TextWriter output)
		{
			this.app = app;
			this.output = output;
		}

		/// <summary>
		/// Starts the app as the launcher does and returns the first screen.
		/// </summary>
		public string Launch()
		{
			DeviceState.Output = output;
			// The app's personal folder (Environment.SpecialFolder.Personal), where it keeps its
			// credentials and its store: .NET gives it only when it exists.
			Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", "Documents"));
			AppResources.Load(app);
			HttpWatch.Start();
			UiThread.Start();
			var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			var intent = new Intent(Application.Context, launcher).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
			ActivityManager.Start(null, intent, -1, null);
			return Show();
		}

		/// <summary>
		/// Runs one typed command, waits until the app is idle, and returns (and prints) the
		/// screen.
		/// </summary>
		public string Run(string line)
		{
			line = line.Trim();
			if (line.Length == 0)
				return Show();
			var parts = line.Split(' ', 2);
			string argument = parts.Length > 1 ? parts[1].Trim() : "";
			try
			{
				switch (parts[0])
				{
				case "screen":
					break;
				case "tap":
					Tap(argument);
					break;
				case "type":
					var typed = argument.Split(' ', 2);
					Type(typed[0], typed.Length > 1 ? typed[1] : "");
					break;
				case "back":
					UiThread.Invoke(Back);
					break;
				case "menu":
					Menu(argument);
					break;
				case "dialog":
					Dialog(argument);
					break;
				case "push":
					Push(argument);
					break;
				case "location":
					var position = argument.Split(' ');
					DeviceState.SetLocation(double.Parse(position[0], CultureInfo.InvariantCulture), double.Parse(position[1], CultureInfo.InvariantCulture));
					break;
				case "network":
					DeviceState.NetworkAvailable = argument == "on";
					Application.Context.SendBroadcast(new Intent(Android.Net.ConnectivityManager.ConnectivityAction));
					break;
				case "wait":
					System.Threading.Thread.Sleep(int.Parse(argument));
					break;
				default:
					throw new ArgumentException("unknown command: " + parts[0] + " (screen, tap, type, back, menu, dialog, push, location, network, wait, quit)");
				}
			}
			catch (Exception e)
			{
				output.WriteLine("! " + (e is InvalidOperationException && e.InnerException != null ? e.InnerException.Message : e.Message));
			}
			return Show();
		}

		string Show()
		{
			UiThread.WaitIdle();
			string screen = null;
			UiThread.Invoke(() => screen = Describe());
			output.Write(screen);
			output.Flush();
			return screen;
		}

		#region Acting on the screen
		/// <summary>
		/// The window on top: the last dialog shown, else the current activity's views.
		/// </summary>
		static View TopWindow(out Android.App.Dialog dialog)
		{
			dialog = TopDialog();
			if (dialog != null)
				return dialog.ContentView;
			return ActivityManager.Top?.Window.DecorView;
		}

		/// <summary>
		/// The last dialog shown over the current activity: an activity started later covers the
		/// dialogs of the ones below it.
		/// </summary>
		static Android.App.Dialog TopDialog()
		{
			lock (Android.App.Dialog.Shown)
				return Android.App.Dialog.Shown.LastOrDefault(d => !(d.Context is Android.App.Activity) || d.Context == ActivityManager.Top);
		}

		/// <summary>
		/// The index-th view on screen with that id (several rows of a layout share their ids).
		/// </summary>
		static View Find(string idName, int index = 0)
		{
			var root = TopWindow(out _);
			// A view the app made without an id is named by its type and its rank on the
			// screen, as it is listed: EditText[1] is the second shown EditText.
			var byType = System.Text.RegularExpressions.Regex.Match(idName, @"^(\w+)\[(\d+)\]$");
			if (byType.Success)
			{
				return All(root).Where(v => v.GetType().Name == byType.Groups[1].Value && v.IsShown).Skip(int.Parse(byType.Groups[2].Value)).FirstOrDefault()
					?? throw new ArgumentException(idName + " is not on the screen");
			}
			int id = AppResources.GetId("Id", idName);
			if (id == 0)
				throw new ArgumentException("no id named " + idName);
			var view = All(root).Where(v => v.Id == id && v.IsShown).Skip(index).FirstOrDefault();
			if (view == null)
				throw new ArgumentException(idName + (index > 0 ? " " + index : "") + " is not on the screen");
			return view;
		}

		static IEnumerable<View> All(View root)
		{
			if (root == null)
				yield break;
			yield return root;
			if (root is ViewGroup group)
				for (int i = 0; i < group.ChildCount; i++)
					foreach (var child in All(group.GetChildAt(i)))
						yield return child;
			if (root is ListView list)
				foreach (var header in list.GetRows().Take(list.HeaderViewsCount))
					foreach (var child in All(header))
						yield return child;
		}

		void Tap(string argument)
		{
			var words = argument.Split(' ');
			UiThread.Invoke(() =>
			{
				var view = Find(words[0]);
				if (words.Length > 1 && !(view is ListView) && !(view is ViewPager))
					view = Find(words[0], int.Parse(words[1]));
				else if (words.Length > 1)
				{
					int index = int.Parse(words[1]);
					if (view is ListView list)
					{
						var rows = list.GetRows();
						if (index < 0 || index >= rows.Count)
							throw new ArgumentException(words[0] + " has no row " + index);
						// The row index is passed as the id, where Android passes the adapter's
						// GetItemId for that position.
						list.PerformItemClick(rows[index], index, index);
					}
					else
						((ViewPager)view).CurrentItem = index;
					return;
				}
				// The touch goes to the view under the finger that takes clicks.
				var target = view;
				while (target != null && !target.HasOnClickListeners && !(target is CompoundButton))
					target = target.Parent as View;
				if (target == null)
					throw new ArgumentException(words[0] + " does nothing when tapped");
				if (!target.Enabled)
					throw new ArgumentException(words[0] + " is disabled");
				if (target.Focusable || target is EditText)
					target.RequestFocus();
				target.PerformClick();
			});
		}

		void Type(string idName, string text)
		{
			UiThread.Invoke(() =>
			{
				var view = Find(idName);
				switch (view)
				{
				case SearchView search:
					search.SetQuery(text, false);
					break;
				case DatePicker date:
					date.DateTime = DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
					break;
				case TimePicker time:
					var clock = TimeSpan.ParseExact(text, "hh\\:mm", CultureInfo.InvariantCulture);
					time.CurrentHour = new Java.Lang.Integer(clock.Hours);
					time.CurrentMinute = new Java.Lang.Integer(clock.Minutes);
					break;
				case EditText edit:
					if (!edit.Enabled)
						throw new ArgumentException(idName + " is disabled");
					edit.RequestFocus();
					edit.Text = text;
					break;
				default:
					throw new ArgumentException(idName + " is not a text field or a picker");
				}
			});
		}

		static void Back()
		{
			var dialog = TopDialog();
			if (dialog != null)
			{
				if (dialog.Cancelable)
					dialog.Cancel();
				return;
			}
			var activity = ActivityManager.Top;
			if (activity == null)
				throw new ArgumentException("the app is closed");
			activity.OnBackPressed();
		}

		void Menu(string idName)
		{
			UiThread.Invoke(() =>
			{
				var activity = ActivityManager.Top ?? throw new ArgumentException("the app is closed");
				int id = idName == "home" ? Android.Resource.Id.Home : AppResources.GetId("Id", idName);
				var menu = activity.GetOptionsMenu();
				IMenuItem item = id == Android.Resource.Id.Home ? new MenuItemHome() : menu.FindItem(id);
				if (item == null || !item.IsVisible)
					throw new ArgumentException("no menu item " + idName);
				activity.PerformOptionsItemSelected(item);
			});
		}

		class MenuItemHome : Java.Lang.Object, IMenuItem
		{
			public int ItemId { get { return Android.Resource.Id.Home; } }
			public string TitleFormatted { get { return "home"; } }
			public bool IsVisible { get { return true; } }
			/// <summary>
			/// The setters here are ignored and return the item unchanged, unlike an Android menu
			/// item, whose visibility, enabled state and title change.
			/// </summary>
			public IMenuItem SetVisible(bool visible) { return this; }
			public IMenuItem SetEnabled(bool enabled) { return this; }
			public IMenuItem SetTitle(string title) { return this; }
		}

		void Dialog(string button)
		{
			UiThread.Invoke(() =>
			{
				var dialog = TopDialog() as AlertDialog ?? throw new ArgumentException("no dialog is shown");
				if (int.TryParse(button, out int which))
				{
					dialog.ClickItem(which);
					return;
				}
				var type = button == "positive" ? DialogButtonType.Positive : button == "negative" ? DialogButtonType.Negative : button == "neutral" ? DialogButtonType.Neutral
					: throw new ArgumentException("dialog positive|negative|neutral|N");
				var view = dialog.GetButton((int)type) ?? throw new ArgumentException("the dialog has no " + button + " button");
				view.PerformClick();
			});
		}

		static void Push(string json)
		{
			var intent = new Intent(Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE);
			using (var document = JsonDocument.Parse(json))
			{
				foreach (var property in document.RootElement.EnumerateObject())
					intent.PutExtra(property.Name, property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText());
			}
			Gcm.Client.GcmClient.Deliver(intent);
		}
		#endregion

		#region Describing the screen
		string Describe()
		{
			var text = new StringBuilder();
			var activity = ActivityManager.Top;
			text.AppendLine("=== " + (activity == null ? "home screen (the app is closed)" : activity.GetType().Name) + " ===");
			if (activity != null)
			{
				var fragments = activity.FragmentManager.AllActive().Where(f => f.IsVisible).Select(f => f.GetType().Name).ToList();
				if (fragments.Count > 0)
					text.AppendLine("fragments: " + string.Join(", ", fragments));
				var menu = activity.GetOptionsMenu();
				var items = Enumerable.Range(0, menu.Size()).Select(menu.GetItem).Where(i => i.IsVisible).Select(i => AppResources.GetName(i.ItemId) + " \"" + i.TitleFormatted + "\"").ToList();
				if (items.Count > 0)
					text.AppendLine("menu: " + string.Join(", ", items));
				DescribeView(activity.Window.DecorView, text, 0);
			}
			var dialog = TopDialog();
			if (dialog != null)
			{
				text.AppendLine("--- dialog " + dialog.GetType().Name + (dialog.Title != null ? " \"" + dialog.Title + "\"" : "") + " ---");
				if (dialog is AlertDialog alert)
				{
					if (alert.Message != null)
						text.AppendLine("  " + alert.Message);
					var items = alert.Items ?? new string[0];
					for (int i = 0; i < items.Length; i++)
						text.AppendLine("  [" + i + "] " + items[i]);
				}
				DescribeView(dialog.ContentView, text, 1);
				if (dialog is AlertDialog withButtons)
					foreach (var pair in withButtons.Buttons.OrderBy(p => -(int)p.Key))
						text.AppendLine("  (" + pair.Key.ToString().ToLowerInvariant() + ") \"" + pair.Value.Text + "\"");
			}
			text.AppendLine("===");
			return text.ToString();
		}

		static void DescribeView(View view, StringBuilder text, int depth)
		{
			if (view == null || view.Visibility != ViewStates.Visible)
				return;
			string line = DescribeLine(view);
			if (line != null)
			{
				text.Append(new string(' ', depth * 2)).AppendLine(line);
				depth++;
			}
			switch (view)
			{
			case ListView list:
				var rows = list.GetRows();
				for (int i = 0; i < rows.Count; i++)
				{
					text.Append(new string(' ', depth * 2)).AppendLine("[" + i + "]");
					DescribeView(rows[i], text, depth + 1);
				}
				return;
			case MapView map:
				foreach (var marker in map.Map.Markers)
					text.Append(new string(' ', depth * 2)).AppendLine("marker \"" + marker.Title + "\" " + marker.Position);
				foreach (var polyline in map.Map.Polylines)
					text.Append(new string(' ', depth * 2)).AppendLine("route " + polyline.Points.Count + " points");
				text.Append(new string(' ', depth * 2)).AppendLine("camera " + map.Map.CameraPosition.Target + " zoom " + map.Map.CameraPosition.Zoom.ToString("0.#", CultureInfo.InvariantCulture));
				break;
			}
			if (view is ViewGroup group)
				for (int i = 0; i < group.ChildCount; i++)
					if (group.ShowsChild(group.GetChildAt(i)))
						DescribeView(group.GetChildAt(i), text, depth);
		}

		static string DescribeLine(View view)
		{
			if (view is Window.DecorViewGroup)
				return null;
			string id = view.Id != 0 ? AppResources.GetName(view.Id) : null;
			string type = view.GetType().Name;
			var details = new StringBuilder();
			switch (view)
			{
			case CompoundButton check:
				details.Append(check.Checked ? " [x]" : " [ ]");
				details.Append(" \"" + check.Text + "\"");
				break;
			case EditText edit:
				details.Append(" \"" + edit.Text + "\"");
				if (edit.Text.Length == 0 && !string.IsNullOrEmpty(edit.Hint))
					details.Append(" hint:\"" + edit.Hint + "\"");
				break;
			case TextView label:
				if (id == null && label.Text.Length == 0)
					return null;
				details.Append(" \"" + label.Text + "\"");
				break;
			case ImageView image:
				if (image.ImageBitmap != null)
					details.Append(" picture " + image.ImageBitmap.Width + "x" + image.ImageBitmap.Height);
				else if (AppResources.GetName(image.ImageResource) != null)
					details.Append(" image:" + AppResources.GetName(image.ImageResource));
				break;
			case DatePicker date:
				details.Append(" " + date.DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
				break;
			case TimePicker time:
				details.Append(" " + ((int)time.CurrentHour).ToString("00") + ":" + ((int)time.CurrentMinute).ToString("00"));
				break;
			case SearchView search:
				details.Append(" \"" + search.Query + "\"");
				break;
			case ViewPager pager:
				details.Append(" page " + (pager.ChildCount == 0 ? 0 : pager.CurrentItem + 1) + "/" + pager.ChildCount);
				break;
			case ListView list:
				details.Append(" " + ((list.Adapter?.Count ?? 0) + list.HeaderViewsCount) + " rows");
				break;
			case MapView _:
				break;
			default:
				if (id == null)
					return null;
				break;
			}
			if (!view.Enabled)
				details.Append(" (disabled)");
			return (id ?? "-") + " " + type + details;
		}
		#endregion

		/// <summary>
		/// Counts the app's HTTP requests in flight, so that a command's screen is printed once
		/// the replies it waits for have come back.
		/// </summary>
		class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
		{
			static HttpWatch instance;

			public static void Start()
			{
				if (instance != null)
					return;
				instance = new HttpWatch();
				DiagnosticListener.AllListeners.Subscribe(instance);
			}

			public void OnNext(DiagnosticListener listener)
			{
				if (listener.Name == "HttpHandlerDiagnosticListener")
					listener.Subscribe(this, (name, request, context) => true);
			}

			public void OnNext(KeyValuePair<string, object> value)
			{
				if (value.Key == "System.Net.Http.HttpRequestOut.Start")
					UiThread.BeginWork();
				else if (value.Key == "System.Net.Http.HttpRequestOut.Stop")
					UiThread.EndWork();
			}

			public void OnCompleted()
			{
			}

			public void OnError(Exception error)
			{
			}
		}
	}
}
