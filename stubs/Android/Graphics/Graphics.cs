// Stand-in for the android.graphics members that 005 calls: Color, Rect, Paint measuring text with a
// fixed font metric, a Canvas that records the texts drawn on it, drawables' colour filters, and
// PdfDocument writing its pages' texts as a real PDF file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Android.Graphics
{
	public partial struct Color
	{
		public Color(int r, int g, int b) : this(r, g, b, 255) { }

		public Color(int r, int g, int b, int a)
		{
			R = (byte)r;
			G = (byte)g;
			B = (byte)b;
			A = (byte)a;
		}

		public byte R { get; }
		public byte G { get; }
		public byte B { get; }
		public byte A { get; }

		public static Color White => new Color(255, 255, 255);
		public static Color Black => new Color(0, 0, 0);

		public int ToArgb() => A << 24 | R << 16 | G << 8 | B;
	}

	public partial class Rect : Java.Lang.Object
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public int Width() => Right - Left;
		public int Height() => Bottom - Top;
	}

	/// <summary>Draws text in a sans-serif face with a fixed metric: every character advances 0.55 em; capitals rise 0.72 em above the baseline; descenders reach 0.21 em below it.</summary>
	public partial class Paint : Java.Lang.Object
	{
		const string Descenders = "gjpqyQ,;()[]{}|_@$";

		/// <summary>The text size in pixels.</summary>
		public float TextSize { get; set; } = 12;

		public void GetTextBounds(string text, int start, int end, Rect bounds)
		{
			var part = text.Substring(start, end - start);
			bounds.Left = 0;
			bounds.Right = part.Length == 0 ? 0 : (int)Math.Ceiling(0.55 * TextSize * part.Length);
			bounds.Top = part.Length == 0 ? 0 : -(int)Math.Ceiling(0.72 * TextSize);
			bounds.Bottom = part.IndexOfAny(Descenders.ToCharArray()) >= 0 ? (int)Math.Ceiling(0.21 * TextSize) : 0;
		}
	}

	/// <summary>Keeps what is drawn on it: texts at their baseline positions.</summary>
	public partial class Canvas : Java.Lang.Object
	{
		internal readonly List<(string Text, float X, float Y, float Size)> Texts = new List<(string, float, float, float)>();

		public void DrawText(string text, float x, float y, Paint paint) => Texts.Add((text, x, y, paint.TextSize));
	}

	public partial class PorterDuff : Java.Lang.Object
	{
		public enum Mode
		{
			Multiply,
		}
	}
}

namespace Android.Graphics.Drawables
{
	public partial class Drawable : Java.Lang.Object
	{
		/// <summary>The colour filter last set, for the host to read.</summary>
		public Color? ColorFilter { get; private set; }

		public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;
	}
}

namespace Android.Graphics.Pdf
{
	/// <summary>A PDF document whose pages hold the texts drawn on their canvases (Helvetica, top-left origin as on Android).</summary>
	public partial class PdfDocument : Java.Lang.Object
	{
		readonly List<Page> _pages = new List<Page>();

		public Page StartPage(PageInfo pageInfo) => new Page(pageInfo);

		public void FinishPage(Page page) => _pages.Add(page);

		public void WriteTo(Stream output)
		{
			var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
			var kids = new List<string>();
			foreach (var page in _pages)
			{
				var content = new StringBuilder();
				foreach (var t in page.Canvas.Texts)
					content.Append(string.Format(CultureInfo.InvariantCulture, "BT /F1 {0:0.##} Tf {1:0.##} {2:0.##} Td ({3}) Tj ET\n",
						t.Size, t.X, page.Info.PageHeight - t.Y, t.Text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")));
				objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
					page.Info.PageWidth, page.Info.PageHeight, objects.Count + 2));
				kids.Add(objects.Count + " 0 R");
				objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
			}
			objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";

			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (var i = 0; i < objects.Count; i++)
			{
				offsets.Add(pdf.Length);
				pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
			}
			var xref = pdf.Length;
			pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
			foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
			pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
			var bytes = pdf.ToString().Select(c => c < 256 ? (byte)c : (byte)'?').ToArray();
			output.Write(bytes, 0, bytes.Length);
		}

		public void Close() => _pages.Clear();

		public partial class PageInfo : Java.Lang.Object
		{
			PageInfo(int width, int height, int number)
			{
				PageWidth = width;
				PageHeight = height;
				PageNumber = number;
			}

			public int PageWidth { get; }
			public int PageHeight { get; }
			public int PageNumber { get; }

			public partial class Builder : Java.Lang.Object
			{
				readonly int _width, _height, _number;

				public Builder(int pageWidth, int pageHeight, int pageNumber)
				{
					_width = pageWidth;
					_height = pageHeight;
					_number = pageNumber;
				}

				public PageInfo Create() => new PageInfo(_width, _height, _number);
			}
		}

		public partial class Page : Java.Lang.Object
		{
			internal Page(PageInfo info) { Info = info; }

			public PageInfo Info { get; }
			public Canvas Canvas { get; } = new Canvas();
		}
	}
}
