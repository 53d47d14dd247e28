/*
 * Builds a themed WPF look for a small always-on-top brightness overlay. Theme reads the Windows
 * light/dark setting and accent palette from the current user's registry, derives a colour set
 * with contrast checks, and hands out cached frozen brushes, XAML-parsed templates and ready-made
 * text, buttons and icons. FluentWindow turns a borderless window into a non-taskbar tool window,
 * applies DWM dark mode, rounded corners and, when the call succeeds, a system backdrop, and
 * positions itself in physical pixels on a chosen screen. OsdWindow lays out an icon, bar and
 * label from Theme.Current, maps a nits value onto the bar, and fades itself out after a quiet
 * period.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace Lumina
{
    // ---------------------------------------------------------------- Theme
    // Light/dark from HKCU\...\Themes\Personalize\SystemUsesLightTheme, accent from AccentPalette.
    sealed class Theme
    {
        /// <summary>
        /// UseBackdrop is not set by Load; FluentWindow.ApplyChrome writes it, and SurfaceBrush and
        /// FooterBrush read it each time they are called.
        /// </summary>
        public bool IsDark, UseBackdrop;
        public Color Surface, Footer, TextPrimary, TextSecondary, ControlFill, ControlHover,
                     ControlPressed, ControlStroke, Divider, Rail, ThumbFill, ThumbStroke,
                     Accent, AccentText, OnAccent, AccentHover, Error, Success, Warning;
        /// <summary>
        /// WPF treats the comma-separated list as a fallback chain, so the second family is used
        /// where the first is not installed.
        /// </summary>
        public static readonly FontFamily Font = new FontFamily("Segoe UI Variable Text, Segoe UI");
        /// <summary>
        /// Loaded once when the type is first touched; nothing here reloads it, so later system
        /// theme changes are not picked up by this instance.
        /// </summary>
        public static Theme Current = Load();
        /// <summary>
        /// Caption also serves as the left and right padding of every button made by Button.
        /// </summary>
        public const double Caption = 12, Body = 14;

        public static Theme Load()
        {
            Theme t = new Theme();
            // A missing key, a missing value or a non-DWORD value all fall back to 0, so the theme
            // counts as dark unless the value is exactly 1.
            t.IsDark = !ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", 0).Equals(1);
            // Defaults used when the accent palette cannot be read or is shorter than 28 bytes.
            Color accent = C("#60CDFF"), accentHover = C("#4CC2FF"), accentText = C("#005FB8"), accentText2 = C("#003E92");
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent"))
                {
                    // Only RGB triples at fixed offsets are taken; the length check guarantees
                    // index 22 exists before any of them are read.
                    byte[] p = k == null ? null : k.GetValue("AccentPalette") as byte[];
                    if (p != null && p.Length >= 28)
                    {
                        accent = Color.FromRgb(p[4], p[5], p[6]);
                        accentHover = Color.FromRgb(p[8], p[9], p[10]);
                        accentText = Color.FromRgb(p[16], p[17], p[18]);
                        accentText2 = Color.FromRgb(p[20], p[21], p[22]);
                    }
                }
            }
            catch { }
            if (t.IsDark)
            {
                t.Surface = C("#202020"); t.Footer = C("#1A1A1A");
                t.TextPrimary = C("#FFFFFF"); t.TextSecondary = C("#C8C8C8");
                t.ControlFill = C("#2D2D2D"); t.ControlHover = C("#323232"); t.ControlPressed = C("#272727");
                t.ControlStroke = C("#6E6E6E"); t.Divider = C("#3A3A3A");
                t.Rail = C("#8A8A8A"); t.ThumbFill = C("#454545"); t.ThumbStroke = C("#5A5A5A");
                // Dark mode uses the palette's main and hover entries, while light mode uses the
                // two text entries as fill and hover.
                t.Accent = accent; t.AccentHover = accentHover; t.AccentText = accent;
                t.Error = C("#FF99A4"); t.Success = C("#6CCB5F"); t.Warning = C("#FCE100");
            }
            else
            {
                t.Surface = C("#F3F3F3"); t.Footer = C("#EAEAEA");
                t.TextPrimary = C("#1B1B1B"); t.TextSecondary = C("#5C5C5C");
                t.ControlFill = C("#FBFBFB"); t.ControlHover = C("#F6F6F6"); t.ControlPressed = C("#F0F0F0");
                t.ControlStroke = C("#8A8A8A"); t.Divider = C("#D6D6D6");
                t.Rail = C("#858585"); t.ThumbFill = C("#FFFFFF"); t.ThumbStroke = C("#C8C8C8");
                t.Accent = accentText; t.AccentHover = accentText2; t.AccentText = accentText;
                t.Error = C("#C42B1C"); t.Success = C("#0F7B0F"); t.Warning = C("#9D5D00");
            }
            // 4.5 is the WCAG minimum ratio for body text; if the accent fails it against the
            // surface, accent-coloured text falls back to the primary text colour.
            if (Contrast(t.AccentText, t.Surface) < 4.5) t.AccentText = t.TextPrimary;
            // Picks whichever of black or white contrasts more with the accent fill; a tie gives
            // black.
            t.OnAccent = Contrast(Colors.Black, t.Accent) >= Contrast(Colors.White, t.Accent) ? Colors.Black : Colors.White;
            return t;
        }

        /// <summary>
        /// Reads the same registry value as Load but fresh on every call, so it reflects the
        /// current setting rather than the cached theme.
        /// </summary>
        public static bool TaskbarIsLight()
        {
            return ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", 0).Equals(1);
        }

        /// <summary>
        /// Returns the boxed int when the stored value is an int, else the boxed fallback; callers
        /// compare with Equals(1), which only matches a boxed int of 1.
        /// </summary>
        static object ReadDword(string path, string name, int fallback)
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path))
                  { object v = k == null ? null : k.GetValue(name); return v is int ? v : (object)fallback; } }
            catch { return fallback; }
        }
        public static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
        /// <summary>
        /// WCAG relative luminance: each channel is linearised (divide by 12.92 below the
        /// threshold, otherwise a 2.4 power curve) and weighted, giving 0 for black and 1 for
        /// white.
        /// </summary>
        static double Lum(Color c)
        {
            Func<byte, double> f = b => { double v = b / 255.0; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); };
            return 0.2126 * f(c.R) + 0.7152 * f(c.G) + 0.0722 * f(c.B);
        }
        /// <summary>
        /// Order of arguments does not matter. Example: white on black gives (1 + 0.05) / (0 +
        /// 0.05) = 21, the largest possible ratio; equal colours give 1.
        /// </summary>
        public static double Contrast(Color a, Color b)
        {
            double la = Lum(a), lb = Lum(b);
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        /// <summary>
        /// One frozen brush per distinct colour, per Theme instance; freezing makes it shareable
        /// and free of change tracking.
        /// </summary>
        readonly Dictionary<Color, SolidColorBrush> brushes = new Dictionary<Color, SolidColorBrush>();
        public SolidColorBrush B(Color c) { SolidColorBrush b; if (!brushes.TryGetValue(c, out b)) { b = new SolidColorBrush(c); b.Freeze(); brushes[c] = b; } return b; }
        public Brush SurfaceBrush { get { return UseBackdrop ? (Brush)Brushes.Transparent : B(Surface); } }
        /// <summary>
        /// With a backdrop the footer is a translucent black tint over it, stronger in dark mode
        /// (alpha 0x4D) than in light (0x0F).
        /// </summary>
        public Brush FooterBrush { get { return UseBackdrop ? B(IsDark ? Color.FromArgb(0x4D, 0, 0, 0) : Color.FromArgb(0x0F, 0, 0, 0)) : B(Footer); } }

        // ----------------------------------------------- XAML resources (templates)
        const string NS = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";
        /// <summary>
        /// Produces #AARRGGBB, the form XAML colour strings expect, so alpha survives into the
        /// parsed templates.
        /// </summary>
        static string Hex(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B); }

        /// <summary>
        /// Parsed XAML objects keyed by name; the colours are fixed when a Theme is built, so each
        /// key is parsed once per instance and then reused.
        /// </summary>
        readonly Dictionary<string, object> parsed = new Dictionary<string, object>();
        T Parse<T>(string key, string xaml) where T : class
        {
            object o;
            if (!parsed.TryGetValue(key, out o)) { o = XamlReader.Parse(xaml); parsed[key] = o; }
            return (T)o;
        }

        /// <summary>
        /// Draws a 2px outline 3px outside the focused control in the primary text colour.
        /// </summary>
        public Style FocusVisual { get { return Parse<Style>("focus", string.Format(@"
<Style {0} TargetType=""Control"">
  <Setter Property=""Template""><Setter.Value><ControlTemplate>
    <Border Margin=""-3"" CornerRadius=""6"" BorderThickness=""2"" BorderBrush=""{1}""/>
  </ControlTemplate></Setter.Value></Setter>
</Style>", NS, Hex(TextPrimary))); } }

        /// Button states per Fluent: Subtle = no fill at rest; Standard = control fill.
        public ControlTemplate ButtonTemplate(string kind)
        {
            // "accent" and "selected" get the same colours but separate cache keys; any
            // unrecognised kind falls through to the standard control look.
            Color fill, hover, pressed, stroke;
            if (kind == "accent") { fill = Accent; hover = AccentHover; pressed = AccentHover; stroke = Accent; }
            else if (kind == "selected") { fill = Accent; hover = AccentHover; pressed = AccentHover; stroke = Accent; }
            else if (kind == "subtle") { fill = Colors.Transparent; hover = ControlHover; pressed = ControlPressed; stroke = Colors.Transparent; }
            else { fill = ControlFill; hover = ControlHover; pressed = ControlPressed; stroke = ControlStroke; }
            // Doubled braces in the format string become single braces, so TemplateBinding reaches
            // the parser as a markup extension rather than a format slot.
            return Parse<ControlTemplate>("btn-" + kind, string.Format(@"
<ControlTemplate {0} TargetType=""Button"">
  <Border x:Name=""b"" CornerRadius=""4"" Background=""{1}"" BorderBrush=""{4}"" BorderThickness=""1"" Padding=""{{TemplateBinding Padding}}"" SnapsToDevicePixels=""True"">
    <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""b"" Property=""Background"" Value=""{2}""/></Trigger>
    <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""b"" Property=""Background"" Value=""{3}""/><Setter TargetName=""b"" Property=""Opacity"" Value=""0.85""/></Trigger>
    <Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""b"" Property=""Opacity"" Value=""0.45""/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>", NS, Hex(fill), Hex(hover), Hex(pressed), Hex(stroke))); }

        /// Slider: 4px rail with accent fill, 20px thumb holding a 12px accent dot
        /// (14px on hover, 10px while dragging).
        public ControlTemplate SliderTemplate { get { return Parse<ControlTemplate>("slider", string.Format(@"
<ControlTemplate {0} TargetType=""Slider"">
  <Grid Height=""32"" Background=""Transparent"">
    <Border Height=""4"" CornerRadius=""2"" Background=""{1}"" VerticalAlignment=""Center"" Margin=""2,0""/>
    <Track x:Name=""PART_Track"">
      <Track.DecreaseRepeatButton>
        <RepeatButton Command=""Slider.DecreaseLarge"" Focusable=""False"">
          <RepeatButton.Template><ControlTemplate TargetType=""RepeatButton"">
            <Border Height=""4"" CornerRadius=""2"" Background=""{2}"" VerticalAlignment=""Center"" Margin=""2,0,-10,0""/>
          </ControlTemplate></RepeatButton.Template>
        </RepeatButton>
      </Track.DecreaseRepeatButton>
      <Track.IncreaseRepeatButton>
        <RepeatButton Command=""Slider.IncreaseLarge"" Focusable=""False"">
          <RepeatButton.Template><ControlTemplate TargetType=""RepeatButton""><Border Background=""Transparent""/></ControlTemplate></RepeatButton.Template>
        </RepeatButton>
      </Track.IncreaseRepeatButton>
      <Track.Thumb>
        <Thumb>
          <Thumb.Template><ControlTemplate TargetType=""Thumb"">
            <Grid Width=""20"" Height=""20"" Background=""Transparent"">
              <Ellipse Fill=""{3}"" Stroke=""{4}"" StrokeThickness=""1""/>
              <Ellipse x:Name=""dot"" Width=""12"" Height=""12"" Fill=""{2}""/>
            </Grid>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""dot"" Property=""Width"" Value=""14""/><Setter TargetName=""dot"" Property=""Height"" Value=""14""/></Trigger>
              <Trigger Property=""IsDragging"" Value=""True""><Setter TargetName=""dot"" Property=""Width"" Value=""10""/><Setter TargetName=""dot"" Property=""Height"" Value=""10""/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate></Thumb.Template>
        </Thumb>
      </Track.Thumb>
    </Track>
  </Grid>
</ControlTemplate>", NS, Hex(Rail), Hex(Accent), Hex(ThumbFill), Hex(ThumbStroke))); } }

        /// <summary>
        /// The placeholder shows the control's Tag while Text is empty, and a 2px accent underline
        /// appears only while the box has keyboard focus.
        /// </summary>
        public ControlTemplate TextBoxTemplate { get { return Parse<ControlTemplate>("textbox", string.Format(@"
<ControlTemplate {0} TargetType=""TextBox"">
  <Grid>
    <Border x:Name=""b"" CornerRadius=""4"" Background=""{1}"" BorderBrush=""{2}"" BorderThickness=""1""/>
    <Border x:Name=""u"" Height=""2"" VerticalAlignment=""Bottom"" CornerRadius=""0,0,4,4"" Background=""Transparent"" Margin=""1,0""/>
    <ScrollViewer x:Name=""PART_ContentHost"" Margin=""8,0"" VerticalAlignment=""Center""/>
    <TextBlock x:Name=""ph"" Text=""{{Binding Tag, RelativeSource={{RelativeSource TemplatedParent}}}}"" Margin=""10,0"" VerticalAlignment=""Center"" Foreground=""{3}"" IsHitTestVisible=""False"" Visibility=""Collapsed""/>
  </Grid>
  <ControlTemplate.Triggers>
    <Trigger Property=""Text"" Value=""""><Setter TargetName=""ph"" Property=""Visibility"" Value=""Visible""/></Trigger>
    <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""u"" Property=""Background"" Value=""{4}""/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>", NS, Hex(ControlFill), Hex(ControlStroke), Hex(TextSecondary), Hex(Accent))); } }

        /// <summary>
        /// Centred vertically so it lines up beside icons in grid rows.
        /// </summary>
        public TextBlock Text(string text, double size, Color color, bool strong = false)
        {
            return new TextBlock { Text = text, FontFamily = Font, FontSize = size, FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
                                   Foreground = B(color), VerticalAlignment = VerticalAlignment.Center };
        }
        /// <summary>
        /// Accent and selected buttons take OnAccent text so it stays readable on the accent fill;
        /// other kinds use the primary text colour.
        /// </summary>
        public Button Button(object content, string kind, string automationName = null)
        {
            Button b = new Button { Content = content, FontFamily = Font, FontSize = Body,
                                    Foreground = B(kind == "accent" || kind == "selected" ? OnAccent : TextPrimary),
                                    MinHeight = 32, Padding = new Thickness(Caption, 0, Caption, 0),
                                    Cursor = Cursors.Hand,
                                    Template = ButtonTemplate(kind), FocusVisualStyle = FocusVisual };
            // An automation name is only set when given, letting icon-only buttons be announced by
            // screen readers.
            if (!string.IsNullOrEmpty(automationName)) AutomationProperties.SetName(b, automationName);
            return b;
        }
        /// <summary>
        /// Stroke mode draws the geometry as 1.6-wide round-capped lines; otherwise it is filled.
        /// Uniform stretch scales the path's own coordinates into a size by size box.
        /// </summary>
        public Path Icon(string geometry, double size, Color color, bool stroke = false)
        {
            Path p = new Path { Data = Geometry.Parse(geometry), Width = size, Height = size, Stretch = Stretch.Uniform,
                                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                                SnapsToDevicePixels = true };
            if (stroke) { p.Stroke = B(color); p.StrokeThickness = 1.6; p.StrokeStartLineCap = PenLineCap.Round; p.StrokeEndLineCap = PenLineCap.Round; }
            else p.Fill = B(color);
            return p;
        }
    }

    // ------------------------------------------------------------- Fluent window base
    // Borderless topmost tool window with DWM dark mode, rounded corners and a
    // system backdrop where the OS supports it.
    class FluentWindow : Window
    {
        /// <summary>
        /// When true the window is shown without activation and gets WS_EX_NOACTIVATE, so it does
        /// not take focus from the app in use.
        /// </summary>
        readonly bool noActivate;
        /// <summary>
        /// Build 22000 is the first Windows 11 build; 22621 gates the system backdrop attribute.
        /// </summary>
        public static bool IsWindows11 { get { return NativeMethods.WindowsBuild >= 22000; } }
        static bool SupportsBackdrop { get { return NativeMethods.WindowsBuild >= 22621; } }
        /// <summary>
        /// Zero until OnSourceInitialized runs; ApplyChrome, Cloak, PlaceOn and SaveSnapshot all do
        /// nothing while it is zero.
        /// </summary>
        protected IntPtr Hwnd = IntPtr.Zero;

        public FluentWindow(bool noActivate)
        {
            this.noActivate = noActivate;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            ShowInTaskbar = false;
            Topmost = true;
            ShowActivated = !noActivate;
            SizeToContent = SizeToContent.Manual;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        }

        /// <summary>
        /// Captures screen pixels, so anything overlapping the window is included. The rectangle is
        /// padded by 24 physical pixels on each side; any failure is only logged.
        /// </summary>
        public void SaveSnapshot(string path)
        {
            try
            {
                NativeMethods.RECT r;
                if (Hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(Hwnd, out r)) return;
                int pad = 24;
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(r.Right - r.Left + pad * 2, r.Bottom - r.Top + pad * 2))
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(r.Left - pad, r.Top - pad, 0, 0, bmp.Size);
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                Log.Write("Snapshot saved: " + path);
            }
            catch (Exception ex) { Log.Write("Snapshot failed: " + ex.Message); }
        }

        /// <summary>
        /// Creates the native window without showing it, so the handle and its styles exist before
        /// sizing and placement.
        /// </summary>
        public IntPtr EnsureHwnd() { return new WindowInteropHelper(this).EnsureHandle(); }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            Hwnd = new WindowInteropHelper(this).Handle;
            // The extended style is read, ORed and written back so existing bits are kept; the
            // tool-window bit keeps it out of Alt+Tab.
            int ex = NativeMethods.GetWindowLong(Hwnd, -20);   // GWL_EXSTYLE
            ex |= 0x80;                                        // WS_EX_TOOLWINDOW
            if (noActivate) ex |= 0x08000000;                  // WS_EX_NOACTIVATE
            NativeMethods.SetWindowLong(Hwnd, -20, ex);
            // Chrome is applied with the global theme as soon as the handle exists.
            ApplyChrome(Theme.Current);
        }

        public void ApplyChrome(Theme t)
        {
            if (Hwnd == IntPtr.Zero) return;
            HwndSource src = HwndSource.FromHwnd(Hwnd);
            int dark = t.IsDark ? 1 : 0;
            // The last argument is the byte size of the int passed by reference.
            NativeMethods.DwmSetWindowAttribute(Hwnd, 20, ref dark, 4);     // immersive dark mode
            int corners = 2;
            NativeMethods.DwmSetWindowAttribute(Hwnd, 33, ref corners, 4);  // rounded corners
            bool backdrop = false;
            if (SupportsBackdrop)
            {
                NativeMethods.MARGINS m = new NativeMethods.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                // Margins of -1 extend the DWM frame over the whole client area, which the
                // backdrop needs to show behind the content.
                NativeMethods.DwmExtendFrameIntoClientArea(Hwnd, ref m);
                int type = 3;
                // The backdrop counts as on only if DWM returns 0 (success); on failure or older
                // builds the solid surface colour is used.
                backdrop = NativeMethods.DwmSetWindowAttribute(Hwnd, 38, ref type, 4) == 0;  // system backdrop type
            }
            // Stored in the shared theme, so SurfaceBrush and FooterBrush go transparent or
            // translucent only after a window has applied a backdrop.
            t.UseBackdrop = backdrop;
            if (backdrop)
            {
                Background = Brushes.Transparent;
                // Both the WPF background and the HWND composition target must be transparent, or
                // the backdrop is painted over.
                if (src != null && src.CompositionTarget != null) src.CompositionTarget.BackgroundColor = Colors.Transparent;
            }
            else
            {
                Background = t.B(t.Surface);
                if (src != null && src.CompositionTarget != null) src.CompositionTarget.BackgroundColor = t.Surface;
            }
        }

        /// <summary>
        /// Returns 1 on builds below 22000, giving a drawn edge where these DWM attributes do not
        /// supply one.
        /// </summary>
        protected Thickness FallbackBorder { get { return IsWindows11 ? new Thickness(0) : new Thickness(1); } }

        /// <summary>
        /// Cloaked windows stay hidden by DWM while still existing and able to be moved, letting
        /// ShowLevel position the window before it becomes visible.
        /// </summary>
        protected void Cloak(bool on)
        {
            if (Hwnd == IntPtr.Zero) return;
            int v = on ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(Hwnd, 13, ref v, 4);
        }

        /// <summary>
        /// Measures with the current Width and unbounded height, then rounds up, e.g. a desired
        /// 48.3 becomes 49, so content is never clipped.
        /// </summary>
        protected void FitHeightToContent()
        {
            FrameworkElement root = Content as FrameworkElement;
            if (root == null) return;
            // Every element is invalidated first so measurement recomputes instead of returning a
            // cached size from an earlier layout.
            InvalidateTree(root);
            root.Measure(new Size(Width, double.PositiveInfinity));
            Height = Math.Ceiling(root.DesiredSize.Height);
        }

        /// <summary>
        /// Depth-first over the visual tree; non-UIElement nodes are skipped but their children are
        /// still visited.
        /// </summary>
        static void InvalidateTree(DependencyObject d)
        {
            UIElement el = d as UIElement;
            if (el != null) el.InvalidateMeasure();
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++) InvalidateTree(VisualTreeHelper.GetChild(d, i));
        }

        /// <summary>
        /// Uses the DPI of the monitor at the screen's centre divided by 96, e.g. 144 DPI gives
        /// 1.5. Any failure or a zero DPI yields 1.
        /// </summary>
        public static double ScaleFor(Forms.Screen screen)
        {
            try
            {
                System.Drawing.Rectangle b = screen.Bounds;
                NativeMethods.POINT pt = new NativeMethods.POINT(b.Left + b.Width / 2, b.Top + b.Height / 2);
                IntPtr mon = NativeMethods.MonitorFromPoint(pt, 2);
                uint dpiX, dpiY;
                if (NativeMethods.GetDpiForMonitor(mon, 0, out dpiX, out dpiY) == 0 && dpiX > 0) return dpiX / 96.0;
            }
            catch { }
            return 1;
        }

        protected void PlaceOn(Forms.Screen screen, bool centre, double marginDip = 12)
        {
            if (Hwnd == IntPtr.Zero || screen == null) return;
            System.Drawing.Rectangle wa = screen.WorkingArea, bounds = screen.Bounds;
            // A working area that starts below or right of the screen bounds means the taskbar
            // sits on the top or left edge.
            bool taskbarTop = wa.Top > bounds.Top, taskbarLeft = wa.Left > bounds.Left;
            // The same placement is computed and applied twice, each pass logged.
            for (int pass = 0; pass < 2; pass++)
            {
                double scale = ScaleFor(screen);
                // Width, Height and margin are in device-independent units and are converted to
                // physical pixels for SetWindowPos.
                int w = (int)Math.Round(Width * scale), h = (int)Math.Round(Height * scale), margin = (int)Math.Round(marginDip * scale);
                // Example: work area 1920x1040 at origin, scale 1.5, Width 248 gives w = 372, so
                // centred x = (1920 - 372) / 2 = 774 (integer division).
                int x = centre ? wa.Left + (wa.Width - w) / 2 : (taskbarLeft ? wa.Left + margin : wa.Right - w - margin);
                // Centring applies only horizontally; vertically the window sits a margin away
                // from the taskbar edge. Continuing the example with Height 48 and margin 48: h =
                // 72, margin = 72, y = 1040 - 72 - 72 = 896.
                int y = taskbarTop ? wa.Top + margin : wa.Bottom - h - margin;
                NativeMethods.SetWindowPos(Hwnd, IntPtr.Zero, x, y, 0, 0, 0x15);  // NOSIZE | NOZORDER | NOACTIVATE
                Log.Write(string.Format("{0} PlaceOn pass {1}: screen={2} wa={3} scale={4} size={5}x{6} -> {7},{8}",
                    GetType().Name, pass, screen.DeviceName, wa, scale, w, h, x, y));
            }
        }

        /// <summary>
        /// Eases out when the value rises and in when it falls. BeginAnimation replaces any running
        /// animation on the same property.
        /// </summary>
        protected static void Animate(UIElement el, DependencyProperty p, double from, double to, int ms, EventHandler done = null)
        {
            DoubleAnimation a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
            { EasingFunction = new CubicEase { EasingMode = to > from ? EasingMode.EaseOut : EasingMode.EaseIn } };
            if (done != null) a.Completed += done;
            el.BeginAnimation(p, a);
        }

        protected static void AnimateTransform(TranslateTransform tt, double from, double to, int ms)
        {
            tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    // ------------------------------------------------------------- Brightness OSD
    sealed class OsdWindow : FluentWindow
    {
        /// <summary>
        /// Bar length in device-independent units; ShowLevel scales the fill against it.
        /// </summary>
        const double BarWidth = 140;
        Border bar, fill;
        TextBlock value;
        FrameworkElement content;
        /// <summary>
        /// Restarted on every level change, so the window fades only after 1.3 seconds with no
        /// updates.
        /// </summary>
        readonly DispatcherTimer hideTimer;

        public OsdWindow() : base(true)
        {
            Width = 248;
            hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
            hideTimer.Tick += (s, e) =>
            {
                hideTimer.Stop();
                // Fades over 150ms, then hides once the fade completes.
                Animate(content, UIElement.OpacityProperty, 1, 0, 150, (s2, e2) => Hide());
            };
            Build();
        }

        /// <summary>
        /// Rebuilds the whole content from Theme.Current, replacing any earlier layout and its bar,
        /// fill and label references.
        /// </summary>
        public void Build()
        {
            Theme t = Theme.Current;
            Grid grid = new Grid { Margin = new Thickness(16, 0, 16, 0), Height = 48 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Path sun = t.Icon("M12,7 A5,5 0 1,0 12,17 A5,5 0 1,0 12,7 M12,1 L12,4 M12,20 L12,23 M1,12 L4,12 M20,12 L23,12 M4.22,4.22 L6.34,6.34 M17.66,17.66 L19.78,19.78 M4.22,19.78 L6.34,17.66 M17.66,6.34 L19.78,4.22", 18, t.TextPrimary, true);
            grid.Children.Add(sun);
            bar = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = t.B(t.Rail), Width = BarWidth,
                               Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            // Left-aligned inside the rail so its Width, set in ShowLevel, reads as the filled
            // part.
            fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = t.B(t.Accent), HorizontalAlignment = HorizontalAlignment.Left };
            bar.Child = fill;
            Grid.SetColumn(bar, 1);
            grid.Children.Add(bar);
            value = t.Text("", 14, t.TextPrimary, true);
            // A minimum width and tabular digits keep the label and the bar from shifting as the
            // number changes.
            value.MinWidth = 64;
            value.TextAlignment = TextAlignment.Right;
            Typography.SetNumeralAlignment(value, FontNumeralAlignment.Tabular);
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);
            // Uses SurfaceBrush as it stands at build time, which depends on whether a backdrop
            // had been applied yet.
            content = new Border { Child = grid, Background = t.SurfaceBrush, BorderBrush = t.B(t.Divider), BorderThickness = FallbackBorder };
            Content = content;
            AutomationProperties.SetName(this, "Brightness");
        }

        public void ShowLevel(double nits, Forms.Screen screen)
        {
            // Maps 80 to 480 nits onto 0 to 1. Example: 280 nits gives 0.5, a 70-unit fill; 50
            // clamps to 0 and 600 clamps to the full 140.
            double frac = (nits - 80) / 400;
            fill.Width = Math.Max(0, Math.Min(1, frac)) * BarWidth;
            // Rounded to a whole number, e.g. 279.6 shows as "280 nits".
            value.Text = string.Format("{0:0} nits", nits);
            if (!IsVisible)
            {
                // The handle must exist before sizing, cloaking and placement, since all of them
                // return early while it is zero.
                EnsureHwnd();
                FitHeightToContent();
                // Kept cloaked across Show so it never appears at a stale position; placement runs
                // once before and once after Show.
                Cloak(true);
                PlaceOn(screen, true, 48);
                Show();
                PlaceOn(screen, true, 48);
                Cloak(false);
                Animate(content, UIElement.OpacityProperty, 0, 1, 120, null);
            }
            else
            {
                // Clearing the animation stops a fade-out already in progress, so the local
                // Opacity of 1 takes effect.
                content.BeginAnimation(UIElement.OpacityProperty, null);
                content.Opacity = 1;
            }
            // Stop then Start restarts the full interval rather than keeping the earlier deadline.
            hideTimer.Stop();
            hideTimer.Start();
        }

        public void HideNow()
        {
            // Stopping first keeps a pending tick from starting a fade on a window that is already
            // hidden.
            hideTimer.Stop();
            if (IsVisible) Hide();
        }
    }
}
