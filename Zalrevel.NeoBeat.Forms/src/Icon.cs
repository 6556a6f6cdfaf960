/*
 * Names the glyphs of one icon font as a fixed set of static instances. The constructor is
 * private, so no other icons can be made, and every instance uses the same font name.
 * EpisodeStatus is one user, through DownloadTwo.
 */
namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// A glyph of the icon font: a label shows it with FontFamily = FontName and
    /// Text = Symbol.ToString(). The symbols are plain Unicode code points, so a platform without
    /// the font still shows a readable sign.
    /// </summary>
    public class Icon
    {
        /// <summary>
        /// The family name every icon is built with; views pass it on as FontFamily, so it has to
        /// match the font's name on each platform for the glyphs to come from that font.
        /// </summary>
        const string IconFont = "NeoBeatIcons";

        public string FontName { get; }
        public char Symbol { get; }

        Icon(string fontName, char symbol)
        {
            FontName = fontName;
            Symbol = symbol;
        }

        public static readonly Icon ArrowLeftRegular = new Icon(IconFont, '\u2190');
        public static readonly Icon ArrowRightRegular = new Icon(IconFont, '\u2192');
        public static readonly Icon Back = new Icon(IconFont, '\u276E');
        public static readonly Icon ChevronLeft = new Icon(IconFont, '\u2039');
        public static readonly Icon ChevronRight = new Icon(IconFont, '\u203A');
        public static readonly Icon ChevronUp = new Icon(IconFont, '\u2303');
        public static readonly Icon ChevronDown = new Icon(IconFont, '\u2304');
        public static readonly Icon Calendar = new Icon(IconFont, '\u25A6');
        public static readonly Icon CheckBold = new Icon(IconFont, '\u2714');
        public static readonly Icon CheckCircle = new Icon(IconFont, '\u2705');
        public static readonly Icon Circle = new Icon(IconFont, '\u25CB');
        /// <summary>
        /// Cloud and CloudRegular share a code point, as do Settings and SettingsCogSolid, so each
        /// pair draws identically.
        /// </summary>
        public static readonly Icon Cloud = new Icon(IconFont, '\u2601');
        public static readonly Icon CloudRegular = new Icon(IconFont, '\u2601');
        public static readonly Icon Wifi = new Icon(IconFont, '\u224B');
        public static readonly Icon DeleteTrash = new Icon(IconFont, '\u232B');
        public static readonly Icon DownloadTwo = new Icon(IconFont, '\u2B07');
        public static readonly Icon Share = new Icon(IconFont, '\u2197');
        public static readonly Icon EditPen = new Icon(IconFont, '\u270E');
        public static readonly Icon ExclamationMark = new Icon(IconFont, '\u2757');
        public static readonly Icon ExlamationTriangle = new Icon(IconFont, '\u26A0');
        public static readonly Icon List = new Icon(IconFont, '\u2630');
        public static readonly Icon NeoBeatIconNoHeart = new Icon(IconFont, '\u25AF');
        public static readonly Icon NeoBeatIconWithHeart = new Icon(IconFont, '\u2665');
        public static readonly Icon NeoBeatOnCharger = new Icon(IconFont, '\u26A1');
        public static readonly Icon Phone = new Icon(IconFont, '\u260E');
        public static readonly Icon Settings = new Icon(IconFont, '\u2699');
        public static readonly Icon SettingsCogSolid = new Icon(IconFont, '\u2699');
        /// <summary>
        /// The two bold sort arrows and SortVerticalLight are separate code points, so a sort
        /// header can switch between them.
        /// </summary>
        public static readonly Icon SortVerticalDownBold = new Icon(IconFont, '\u25BC');
        public static readonly Icon SortVerticalUpBold = new Icon(IconFont, '\u25B2');
        public static readonly Icon SortVerticalLight = new Icon(IconFont, '\u21C5');
        public static readonly Icon StopWatch = new Icon(IconFont, '\u23F1');
        public static readonly Icon User = new Icon(IconFont, '\u263A');
    }
}
