// The host stand-in (not the project's code): the phone's screen as text and its touch input. It
// reads the Forms page on screen (title, visible labels, buttons, entries, switches, list rows,
// overlays) with the name (StyleId, or the field that holds the element) or text each can be
// tapped by, and delivers taps as Android would: through the element's renderer where one is
// registered (NativeTap), else Forms' own send methods. Call it on the main thread only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using StandIn;
using Xamarin.Forms;

namespace StandIn.Host
{
	public class Screen
	{
		/// <summary>Taps the element through its registered renderer (Android's click listener); false when it has none that takes clicks.</summary>
		public static Func<VisualElement, bool> NativeTap { get; set; }

		/// <summary>One element shown on the screen, with what it can be found by.</summary>
		class Item
		{
			public Element Element;
			public Span Span;
			public string Name;
			public string Text;
			public int Row;
			public ListView List;
			public VisualElement CoveredBy;
			public bool Transparent;
		}

		readonly List<Item> _items = new List<Item>();
		readonly Dictionary<Element, string> _names = new Dictionary<Element, string>();
		readonly StringBuilder _text = new StringBuilder();
		static Dictionary<string, string> _icons;

		public Page Page { get; }

		Screen(Page page)
		{
			Page = page;
		}

		/// <summary>The page on screen now: the top modal page, else the main page, through navigation and tabbed pages.</summary>
		public static Page CurrentPage()
		{
			var main = Application.Current?.MainPage;
			if (main == null) return null;
			var page = main.Navigation.ModalStack.LastOrDefault() ?? main;
			while (true)
			{
				if (page is NavigationPage navigation && navigation.CurrentPage != null) page = navigation.CurrentPage;
				else if (page is TabbedPage tabs && tabs.CurrentPage != null) page = tabs.CurrentPage;
				else if (page is FlyoutPage flyout && flyout.Detail != null) page = flyout.IsPresented ? flyout.Flyout : flyout.Detail;
				else return page;
			}
		}

		/// <summary>Reads the current page and the system's prompts.</summary>
		public static Screen Read()
		{
			var screen = new Screen(CurrentPage());
			screen.Build();
			return screen;
		}

		public override string ToString() => _text.ToString();

		void Build()
		{
			if (Page == null)
			{
				_text.AppendLine("== (no page) ==");
			}
			else
			{
				var title = Page.Title;
				_text.AppendLine("== " + (string.IsNullOrEmpty(title) ? "" : title + " ") + "(" + Page.GetType().Name + ") ==");
				AddNames(Page);
				foreach (var toolbarItem in Page.ToolbarItems)
					Line("", Add(toolbarItem, NameOf(toolbarItem), "[" + toolbarItem.Text + "]" + Tag(toolbarItem), 0, null, null, false, toolbarItem.Text));
				foreach (var child in Page.LogicalChildren) Walk(child, "", 0, null, null, false);
			}
			foreach (var prompt in HostUi.Prompts)
			{
				_text.Append("! " + prompt.Kind + ": " + prompt.Title);
				if (!string.IsNullOrEmpty(prompt.Message)) _text.Append(" - " + prompt.Message);
				if (prompt.HasText) _text.Append(" text: \"" + (prompt.IsSecure ? new string('*', (prompt.Text ?? "").Length) : prompt.Text) + "\"");
				_text.AppendLine(" " + string.Join(" ", prompt.Buttons.Select(b => "[" + b + "]")));
			}
		}

		readonly Dictionary<string, int> _nameCounts = new Dictionary<string, int>();

		/// <summary>The second and later elements with one name are NAME#2, NAME#3, ... (in list row N: NAME#N.2, ...).</summary>
		string Numbered(string name, string separator)
		{
			_nameCounts[name] = _nameCounts.TryGetValue(name, out var count) ? count + 1 : 1;
			return count == 0 ? name : name + separator + (count + 1);
		}

		string NameOf(Element element) => _names.TryGetValue(element, out var name) ? name : null;

		/// <summary>Names elements by StyleId, else by the instance field (x:Name fields included) of the page or an app-defined view or cell that holds them; the outermost holder wins.</summary>
		void AddNames(object owner)
		{
			for (var type = owner.GetType(); type != null && type.Assembly != typeof(Element).Assembly; type = type.BaseType)
			{
				foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!typeof(Element).IsAssignableFrom(field.FieldType)) continue;
					if (field.GetValue(owner) is Element element && element != owner && !_names.ContainsKey(element))
					{
						var name = field.Name;
						if (name.StartsWith("<")) name = name.Substring(1, name.IndexOf('>') - 1);
						_names[element] = name.TrimStart('_');
					}
				}
			}
		}

		void Walk(Element element, string indent, int row, ListView list, VisualElement coveredBy, bool transparent)
		{
			if (element is VisualElement visual)
			{
				if (!visual.IsVisible) return;
				transparent |= visual.InputTransparent && (!(visual is Layout layout) || layout.CascadeInputTransparent);
			}
			// Where the layout has placed the element, what is drawn over its middle; else the cover found without sizes.
			var cover = CoverOf(element, out var laidOut);
			if (laidOut) coveredBy = cover;
			if (!string.IsNullOrEmpty(element.StyleId) && !_names.ContainsKey(element)) _names[element] = element.StyleId;
			if (element.GetType().Assembly != typeof(Element).Assembly) AddNames(element);
			var name = NameOf(element);
			var key = name == null ? null : row > 0 ? Numbered(name + "#" + row, ".") : Numbered(name, "#");
			var tag = key == null ? "" : " #" + key;
			var covered = coveredBy == null ? "" : " (covered)";

			switch (element)
			{
				case Label label:
					var text = LabelText(label);
					var icon = IconName(label);
					if (string.IsNullOrEmpty(text)) return;
					Line(indent, Add(label, key, (icon ?? "\"" + text + "\"") + tag + Star(label, row, transparent) + covered, row, list, coveredBy, transparent, icon == null ? text : icon));
					if (label.FormattedText != null)
						foreach (var span in label.FormattedText.Spans.Where(s => s.GestureRecognizers.OfType<TapGestureRecognizer>().Any()))
							_items.Add(new Item { Element = label, Span = span, Text = span.Text, Row = row, List = list, CoveredBy = coveredBy, Transparent = transparent });
					return;
				case Button button:
					Line(indent, Add(button, key, "[" + button.Text + "]" + tag + (button.IsEnabled ? "" : " (disabled)") + covered, row, list, coveredBy, transparent, button.Text));
					return;
				case ImageButton imageButton:
					Line(indent, Add(imageButton, key, "[image]" + tag + covered, row, list, coveredBy, transparent, null));
					return;
				case Entry entry:
					Line(indent, Add(entry, key, "Entry" + tag + ": " + Shown(entry.Text, entry.IsPassword, entry.Placeholder) + (entry.IsEnabled ? "" : " (disabled)") + covered, row, list, coveredBy, transparent, entry.Placeholder));
					return;
				case Editor editor:
					Line(indent, Add(editor, key, "Editor" + tag + ": " + Shown(editor.Text, false, editor.Placeholder) + covered, row, list, coveredBy, transparent, editor.Placeholder));
					return;
				case Switch toggle:
					Line(indent, Add(toggle, key, "Switch" + tag + ": " + (toggle.IsToggled ? "on" : "off") + (toggle.IsEnabled ? "" : " (disabled)") + covered, row, list, coveredBy, transparent, null));
					return;
				case CheckBox checkBox:
					Line(indent, Add(checkBox, key, "CheckBox" + tag + ": " + (checkBox.IsChecked ? "on" : "off") + (checkBox.IsEnabled ? "" : " (disabled)") + covered, row, list, coveredBy, transparent, null));
					return;
				case ActivityIndicator busy:
					if (busy.IsRunning) Line(indent, "(busy)" + tag);
					return;
				case ProgressBar progress:
					Line(indent, "Progress" + tag + ": " + Math.Round(progress.Progress * 100) + "%");
					return;
				case Picker picker:
					Line(indent, Add(picker, key, "Picker" + tag + ": \"" + picker.SelectedItem + "\"", row, list, coveredBy, transparent, null));
					return;
				case WebView _:
					Line(indent, "(web page)" + tag);
					return;
				case ListView listView:
					WalkList(listView, key, indent, coveredBy, transparent);
					return;
			}

			// Views defined outside Forms that are drawn rather than composed (charts).
			var model = element.GetType().GetProperty("Model")?.GetValue(element);
			if (model != null && element.GetType().Name == "PlotView")
			{
				var series = model.GetType().GetProperty("Series")?.GetValue(model) as System.Collections.IEnumerable;
				var points = series?.Cast<object>().Select(x => x.GetType().GetProperty("Points")?.GetValue(x) as System.Collections.ICollection).Sum(x => x?.Count ?? 0) ?? 0;
				Line(indent, "Chart" + tag + ": " + (series?.Cast<object>().Count() ?? 0) + " series, " + points + " points");
				return;
			}
			// App-drawn gauges: a signal strength indicator (its Rssi in dBm) and a fill bar (the width its ProgressForeground layer is drawn at).
			var rssi = element.GetType().Assembly == typeof(Element).Assembly ? null : element.GetType().GetProperty("Rssi");
			if (rssi?.PropertyType == typeof(int))
			{
				Line(indent, "Signal" + tag + ": " + rssi.GetValue(element) + " dBm");
				return;
			}
			if (element.GetType().GetField("ProgressForeground")?.GetValue(element) is VisualElement fill && element is VisualElement bar && bar.Width > 0)
			{
				Line(indent, "Progress" + tag + ": " + Math.Round(100 * fill.Width / bar.Width) + "%");
				return;
			}

			// App-defined check boxes and radio buttons (a layout with a bool IsChecked or Checked).
			var check = element.GetType().Assembly == typeof(Element).Assembly ? null : element.GetType().GetProperty("IsChecked") ?? element.GetType().GetProperty("Checked");
			if (check?.PropertyType == typeof(bool)) Line(indent, Add(element, key, "Check" + tag + ": " + ((bool)check.GetValue(element) ? "on" : "off") + covered, row, list, coveredBy, transparent, null));
			else if (key != null && HasOwnTap(element)) Line(indent, Add(element, key, tag.Trim() + "*" + covered, row, list, coveredBy, transparent, null));

			var children = element.LogicalChildren.ToList();
			for (var i = 0; i < children.Count; i++)
			{
				var child = children[i];
				var childCover = laidOut ? null : Cover(element, children, i, row);
				if (element is AbsoluteLayout && i > 0 && child is VisualElement v && v.IsVisible && FullyCovers(element, child))
				{
					var header = _text.Length;
					Line(indent, "overlay" + (NameOf(child) == null ? "" : " #" + NameOf(child)) + ":");
					var shown = _text.Length;
					Walk(child, indent + "  ", row, list, coveredBy, transparent);
					if (_text.Length == shown) _text.Length = header;
				}
				else
				{
					Walk(child, indent, row, list, coveredBy ?? childCover, transparent);
				}
			}
		}

		void WalkList(ListView listView, string key, string indent, VisualElement coveredBy, bool transparent)
		{
			var items = listView.TemplatedItems;
			Line(indent, Add(listView, key, "List" + (key == null ? "" : " #" + key) + ": " + items.Count + " rows" + (listView.IsPullToRefreshEnabled ? ", pull to refresh" : "") + (listView.IsRefreshing ? ", refreshing" : "") + (coveredBy == null ? "" : " (covered)"), 0, null, coveredBy, transparent, null));
			if (listView.HeaderElement is View header) Walk(header, indent + "  ", 0, null, coveredBy, transparent);
			for (var i = 0; i < items.Count; i++)
			{
				var cell = items[i];
				var row = i + 1;
				var start = _items.Count;
				var rowText = new StringBuilder();
				AddNames(cell);
				var saved = _text.Length;
				if (cell is TextCell textCell)
				{
					Add(cell, null, textCell.Text, row, listView, coveredBy, transparent, textCell.Text);
					rowText.Append(textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " | " + textCell.Detail));
				}
				else if (cell is ViewCell viewCell && viewCell.View != null)
				{
					Walk(viewCell.View, "", row, listView, coveredBy, transparent);
					// A row is printed on one line: its elements' texts joined.
					var lines = _text.ToString(saved, _text.Length - saved).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
					_text.Length = saved;
					rowText.Append(string.Join(" | ", lines.Select(l => l.Trim())));
				}
				_items.Insert(start, new Item { Element = cell, Text = "row " + row, Row = row, List = listView, CoveredBy = coveredBy, Transparent = transparent });
				Line(indent + "  ", "row " + row + ": " + rowText + (cell.IsEnabled ? "" : " (disabled)"));
			}
			if (listView.FooterElement is View footer) Walk(footer, indent + "  ", 0, null, coveredBy, transparent);
		}

		/// <summary>
		/// Hit test as Android does it: the element's middle (a list row's: the list's) is covered by a
		/// later sibling of it or of an element around it, drawn over that point, that takes touches (a
		/// visible layout or box that is not input transparent, as Android's Forms does outside list cells).
		/// </summary>
		static VisualElement CoverOf(Element element, out bool laidOut)
		{
			for (var e = element; e != null; e = e.Parent)
				if (e is Cell) { element = e.Parent; break; }
			laidOut = false;
			if (!(element is VisualElement target)) return null;
			var (x, y, w, h) = Absolute(target);
			if (w <= 0 || h <= 0) return null;
			laidOut = true;
			double cx = x + w / 2, cy = y + h / 2;
			for (Element e = target; e.Parent is VisualElement parent; e = parent)
			{
				var siblings = parent.LogicalChildren;
				for (var j = siblings.IndexOf(e) + 1; j > 0 && j < siblings.Count; j++)
				{
					if (!(siblings[j] is VisualElement over) || !over.IsVisible || over.InputTransparent || !(over is Layout || over is BoxView)) continue;
					var (ox, oy, ow, oh) = Absolute(over);
					if (cx >= ox && cx <= ox + ow && cy >= oy && cy <= oy + oh) return over;
				}
			}
			return null;
		}

		static (double X, double Y, double W, double H) Absolute(VisualElement element)
		{
			double x = element.X + element.TranslationX, y = element.Y + element.TranslationY;
			for (var parent = element.Parent as VisualElement; parent != null; parent = parent.Parent as VisualElement)
			{
				x += parent.X + parent.TranslationX;
				y += parent.Y + parent.TranslationY;
				if (parent is ScrollView scroll) { x -= scroll.ScrollX; y -= scroll.ScrollY; }
			}
			return (x, y, element.Width, element.Height);
		}

		/// <summary>Without sizes: a later sibling drawn over this child's whole area that takes touches (a layout, as Android's Forms does outside list cells) covers it.</summary>
		VisualElement Cover(Element parent, List<Element> children, int index, int row)
		{
			if (row > 0) return null;
			for (var j = children.Count - 1; j > index; j--)
			{
				if (!(children[j] is VisualElement over) || !over.IsVisible || over.InputTransparent || !(over is Layout || over is BoxView)) continue;
				if (parent is AbsoluteLayout && FullyCovers(parent, over)) return over;
				if (parent is Grid && children[index] is BindableObject child && Grid.GetRow(over) <= Grid.GetRow(child) && Grid.GetColumn(over) <= Grid.GetColumn(child)
					&& Grid.GetRow(over) + Grid.GetRowSpan(over) >= Grid.GetRow(child) + Grid.GetRowSpan(child)
					&& Grid.GetColumn(over) + Grid.GetColumnSpan(over) >= Grid.GetColumn(child) + Grid.GetColumnSpan(child))
					return over;
			}
			return null;
		}

		static bool FullyCovers(Element parent, Element child) =>
			parent is AbsoluteLayout && child is BindableObject b && AbsoluteLayout.GetLayoutFlags(b) == AbsoluteLayoutFlags.All && AbsoluteLayout.GetLayoutBounds(b) == new Rectangle(0, 0, 1, 1);

		void Line(string indent, string text) => _text.AppendLine(indent + text);

		string Add(Element element, string key, string shown, int row, ListView list, VisualElement coveredBy, bool transparent, string text)
		{
			_items.Add(new Item { Element = element, Name = key, Text = text, Row = row, List = list, CoveredBy = coveredBy, Transparent = transparent });
			return shown;
		}

		string Tag(Element element) => NameOf(element) == null ? "" : " #" + NameOf(element);

		static string Shown(string text, bool secret, string placeholder) =>
			!string.IsNullOrEmpty(text) ? "\"" + (secret ? new string('*', text.Length) : text) + "\"" : "(" + (placeholder ?? "") + ")";

		/// <summary>A star marks an element that reacts to a tap itself or through an element around it (outside list rows, which are all tappable).</summary>
		static string Star(Element element, int row, bool transparent)
		{
			if (transparent) return "";
			if (element is Label label && label.FormattedText != null && label.FormattedText.Spans.Any(s => s.GestureRecognizers.Count > 0)) return "*";
			for (var e = element; e != null && !(e is Page) && !(e is Cell); e = e.Parent)
				if (HasOwnTap(e)) return "*";
			return "";
		}

		static bool HasOwnTap(Element element) =>
			element is Button || element is ImageButton || element is Switch || element is CheckBox
			|| element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()
			|| element.GetType().GetProperty("OnClick")?.PropertyType == typeof(EventHandler);

		static string LabelText(Label label)
		{
			if (label.FormattedText != null) return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
			return label.Text ?? "";
		}

		/// <summary>An icon-font glyph is shown with the name of its Icon field (e.g. {SettingsCogSolid}), by which it can also be tapped.</summary>
		static string IconName(Label label)
		{
			if (_icons == null)
			{
				_icons = new Dictionary<string, string>();
				foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(SafeTypes).Where(t => t.Name == "Icon" && t.GetProperty("Symbol") != null && t.GetProperty("FontName") != null))
					foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == type))
					{
						var icon = field.GetValue(null);
						var glyph = type.GetProperty("FontName").GetValue(icon) + "/" + type.GetProperty("Symbol").GetValue(icon);
						if (!_icons.ContainsKey(glyph)) _icons[glyph] = "{" + field.Name + "}";
					}
			}
			return label.Text != null && _icons.TryGetValue(label.FontFamily + "/" + label.Text, out var name) ? name : null;
		}

		static IEnumerable<Type> SafeTypes(Assembly assembly)
		{
			try { return assembly.GetTypes(); }
			catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
		}

		// ---- finding and touching --------------------------------------------------------------

		/// <summary>The element shown with this name (NAME or NAME#ROW), else this text (exact, then contained), else "row N".</summary>
		Item Find(string target, Func<Item, bool> filter = null)
		{
			target = target.Trim();
			var candidates = _items.Where(i => filter == null || filter(i)).ToList();
			var unquoted = target.Trim('"');
			return candidates.FirstOrDefault(i => i.Name != null && i.Name == target.TrimStart('#'))
				?? candidates.FirstOrDefault(i => i.Name != null && string.Equals(i.Name, target.TrimStart('#'), StringComparison.OrdinalIgnoreCase))
				?? candidates.FirstOrDefault(i => i.Name != null && i.Name.LastIndexOf('#') > 0 && string.Equals(i.Name.Substring(0, i.Name.LastIndexOf('#')), target.TrimStart('#'), StringComparison.OrdinalIgnoreCase))
				?? candidates.FirstOrDefault(i => i.Span == null && string.Equals(i.Text, unquoted, StringComparison.OrdinalIgnoreCase))
				?? candidates.FirstOrDefault(i => i.Span != null && string.Equals(i.Text, unquoted, StringComparison.OrdinalIgnoreCase))
				?? candidates.FirstOrDefault(i => !string.IsNullOrEmpty(i.Text) && i.Text.IndexOf(unquoted, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		/// <summary>Taps the element with this name or text; null when done, else what stopped it.</summary>
		public string Tap(string target)
		{
			var item = Find(target);
			if (item == null) return "nothing named or showing \"" + target + "\"";
			if (item.CoveredBy != null) return TouchCover(item, target);
			if (item.Transparent) return "\"" + target + "\" does not take touches";
			if (item.Span != null)
			{
				foreach (var recognizer in item.Span.GestureRecognizers.OfType<TapGestureRecognizer>()) recognizer.SendTapped((View)item.Element);
				return null;
			}
			return Touch(item.Element);
		}

		/// <summary>Android gives the tap to the innermost element that takes it: the element itself, else the nearest one around it, else the list row it is in.</summary>
		static string Touch(Element element)
		{
			if (element is MenuItem menuItem)
			{
				if (!menuItem.IsEnabled) return "\"" + menuItem.Text + "\" is disabled";
				((IMenuItemController)menuItem).Activate();
				return null;
			}
			for (var e = element; e != null && !(e is Page); e = e.Parent)
			{
				if (e is VisualElement visual && !visual.IsEnabled) return Describe(visual) + " is disabled";
				if (TryTouch(e)) return null;
				if (e is Cell cell && cell.Parent is ListView list)
				{
					if (!cell.IsEnabled) return "the row is disabled";
					var index = list.TemplatedItems.IndexOf(cell);
					if (index < 0) return "the row is gone";
					list.NotifyRowTapped(index, cell);
					return null;
				}
			}
			return Describe(element) + " does not take taps";
		}

		/// <summary>A covered element's tap lands on the element over it, which takes it or swallows it.</summary>
		string TouchCover(Item item, string target) =>
			item.CoveredBy.IsEnabled && TryTouch(item.CoveredBy) ? null : "\"" + target + "\" is covered by " + (NameOf(item.CoveredBy) ?? item.CoveredBy.GetType().Name);

		/// <summary>The element's own reaction to a tap: its renderer's, else Forms' send method for it; false when it has none.</summary>
		static bool TryTouch(Element element)
		{
			if (!(element is VisualElement visual) || visual.InputTransparent) return false;
			if (NativeTap != null && NativeTap(visual)) return true;
			switch (visual)
			{
				case Button button: button.SendClicked(); return true;
				case ImageButton imageButton: imageButton.SendClicked(); return true;
				case Switch toggle: toggle.IsToggled = !toggle.IsToggled; return true;
				case CheckBox checkBox: checkBox.IsChecked = !checkBox.IsChecked; return true;
			}
			var taps = visual is View view ? view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired <= 1).ToList() : null;
			if (taps == null || taps.Count == 0) return false;
			foreach (var tap in taps) tap.SendTapped((View)visual);
			return true;
		}

		static string Describe(Element element) => element.GetType().Name;

		/// <summary>The element with this name that the filter takes; else the first it takes after the element with this name or text (the entry or switch of a labelled row).</summary>
		Item FindFor(string target, Func<Item, bool> filter)
		{
			var item = Find(target, i => filter(i) && i.Name != null);
			if (item != null) return item;
			var label = Find(target);
			return label == null ? null : filter(label) ? label : _items.Skip(_items.IndexOf(label) + 1).FirstOrDefault(filter);
		}

		/// <summary>Types into the entry with this name, placeholder or label before it.</summary>
		public string Type(string target, string text)
		{
			var item = FindFor(target, i => i.Element is InputView);
			if (item == null) return "no entry named \"" + target + "\"";
			var input = (InputView)item.Element;
			if (!input.IsEnabled || input.IsReadOnly) return "the entry is not editable";
			if (item.CoveredBy != null) return "\"" + target + "\" is covered by " + (NameOf(item.CoveredBy) ?? item.CoveredBy.GetType().Name);
			input.Text = text;
			return null;
		}

		/// <summary>Flips the switch or check box with this name or label before it, as a tap on it does.</summary>
		public string Toggle(string target)
		{
			var item = FindFor(target, i => i.Span == null && (i.Element is Switch || i.Element is CheckBox || i.Text == null && i.Element.GetType().Assembly != typeof(Element).Assembly
				&& (i.Element.GetType().GetProperty("IsChecked") ?? i.Element.GetType().GetProperty("Checked"))?.PropertyType == typeof(bool)));
			if (item == null) return "no switch named \"" + target + "\"";
			if (item.CoveredBy != null) return TouchCover(item, target);
			return Touch(item.Element);
		}

		/// <summary>Swipes a finger 200 units across the element with this name or text (its nearest pan or swipe recognizer).</summary>
		public string Swipe(string target, string direction)
		{
			var item = Find(target);
			if (item == null) return "nothing named or showing \"" + target + "\"";
			if (item.CoveredBy != null) return "\"" + target + "\" is covered by " + (NameOf(item.CoveredBy) ?? item.CoveredBy.GetType().Name);
			var (dx, dy, swipe) = direction == "left" ? (-200, 0, SwipeDirection.Left) : direction == "right" ? (200, 0, SwipeDirection.Right)
				: direction == "up" ? (0, -200, SwipeDirection.Up) : direction == "down" ? (0, 200, SwipeDirection.Down) : (0, 0, (SwipeDirection)(-1));
			if (dx == 0 && dy == 0) return "swipe NAME left|right|up|down";
			for (var e = item.Element; e != null && !(e is Page); e = e.Parent)
			{
				if (!(e is View view) || view.InputTransparent) continue;
				var pans = view.GestureRecognizers.OfType<PanGestureRecognizer>().ToList();
				var swipes = view.GestureRecognizers.OfType<SwipeGestureRecognizer>().ToList();
				if (pans.Count == 0 && swipes.Count == 0) continue;
				foreach (var pan in pans)
				{
					pan.SendPanStarted(view, 1);
					pan.SendPan(view, dx / 2, dy / 2, 1);
					pan.SendPan(view, dx, dy, 1);
					pan.SendPanCompleted(view, 1);
				}
				foreach (var s in swipes) s.SendSwiped(view, swipe);
				return null;
			}
			return "\"" + target + "\" does not take swipes";
		}

		/// <summary>Pulls the list with this name (or the first that can be pulled) down to refresh it.</summary>
		public string Pull(string target)
		{
			var item = string.IsNullOrEmpty(target) ? _items.FirstOrDefault(i => i.Element is ListView l && l.IsPullToRefreshEnabled) : Find(target, i => i.Element is ListView);
			if (!(item?.Element is ListView list)) return "no list to pull";
			if (!list.IsPullToRefreshEnabled || !list.IsEnabled || item.Transparent) return "the list cannot be pulled";
			list.BeginRefresh();
			return null;
		}

		/// <summary>The hardware back button: the top modal page or the navigation page handles it, else pops; false when the app would close.</summary>
		public static bool Back()
		{
			var main = Application.Current?.MainPage;
			if (main == null) return false;
			var modal = main.Navigation.ModalStack.LastOrDefault();
			if (modal != null)
			{
				if (!modal.SendBackButtonPressed()) main.Navigation.PopModalAsync();
				return true;
			}
			return main.SendBackButtonPressed();
		}
	}
}
