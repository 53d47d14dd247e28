/*
 * Runs the tray flyout that sets the SDR content brightness of each active HDR display, between 80
 * and 480 nits. Sync reads the displays from HdrDisplayService and rebuilds or refreshes one Card
 * per display. Slider changes go through each card's HardwareWriter, which limits how often values
 * are written back to the hardware. Global hotkeys are registered on the window handle only while
 * a Pro license is active; WM_HOTKEY messages arrive in WndProc, which nudges either every card or
 * only the cards on the foreground window's screen. The main, hotkeys and license pages share one
 * grid and are switched by ShowPage, which also cancels any hotkey recording in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Lumina
{
    /// <summary>The attached flyout: one brightness card per HDR display with
    /// preset chips, window-wide scroll adjustment, global hotkeys, and the
    /// settings/license pages.</summary>
    internal sealed class FlyoutWindow : FluentWindow
    {
        /// <summary>
        /// Selects which of the three stacked pages ShowPage makes visible; the footer is shown
        /// only with Main.
        /// </summary>
        public enum Page { Main, Hotkeys, License }

        /// <summary>
        /// Preset nits, index-aligned with PresetLabels and PresetMenuLabels; the last entry equals
        /// the slider maximum, so "Max" sets exactly 480.
        /// </summary>
        public static readonly double[] Presets = { 100, 200, 300, 480 };
        static readonly string[] PresetLabels = { "100 nits", "200 nits", "300 nits", "Max" };
        public static readonly string[] PresetMenuLabels = { "100 nits (Night)", "200 nits (Office)", "300 nits (Daylight)", "Max (480 nits)" };
        /// <summary>
        /// W is the fixed window width; Pad is the page margin and also the icon size used by
        /// IconButton.
        /// </summary>
        const double W = 360, Pad = 16;
        /// <summary>
        /// The range 80–480 is 400 nits wide, so 1% is 4 nits; a 5% step gives 5 × 4 = 20 nits for
        /// each wheel notch or hotkey press.
        /// </summary>
        const double NitsPerPercent = 4.0; // steps are expressed in % on the 80–480 nit scale

        /// <summary>
        /// Loaded once and edited in place by the hotkeys page; each edit calls Save.
        /// </summary>
        HotkeySettings hotkeys = HotkeySettings.Load();
        /// <summary>
        /// Read on every use, so a new step size applies at once to the wheel and hotkeys; slider
        /// LargeChange is updated separately when the step changes.
        /// </summary>
        double StepNits => hotkeys.StepPercent * NitsPerPercent;

        /// <summary>
        /// One Card per entry in displays, in the same order; Sync relies on cards[i] matching
        /// displays[i].
        /// </summary>
        readonly List<Card> cards = new List<Card>();
        /// <summary>
        /// The display list from the last Sync, used to tell whether a fresh list differs in count,
        /// key or name.
        /// </summary>
        List<HdrDisplayService.DisplayInfo> displays = new List<HdrDisplayService.DisplayInfo>();
        /// <summary>
        /// Null until AttachTray runs, and UpdateTray does nothing until then.
        /// </summary>
        TrayController tray;
        /// <summary>
        /// The on-screen indicator, shown by OnHotkey only while the flyout itself is hidden.
        /// </summary>
        OsdWindow osd;

        Border root;
        Grid pageHost;
        StackPanel mainPage, hotkeysPage, licensePage;
        // Footer is shown on the main page only
        Border footer;
        /// <summary>
        /// Animated from 8 to 0 when the flyout opens, giving the root a short slide alongside its
        /// fade-in.
        /// </summary>
        TranslateTransform slide;
        Page page = Page.Main;
        /// <summary>
        /// The screen under the cursor when the flyout last opened; Relayout places the window
        /// there, or on the primary screen if it has never opened.
        /// </summary>
        WinForms.Screen lastScreen;

        // hotkey recording
        enum Recording { None, Up, Down }
        /// <summary>
        /// Which chord OnPreviewKeyDown is capturing; None means key presses are handled normally.
        /// </summary>
        Recording recording = Recording.None;
        Button btnUp, btnDown;
        TextBlock hotkeyStatus;
        TextBox licenseBox;
        Button activateBtn;
        TextBlock licenseStatus;

        /// <summary>
        /// Time since the last handled WM_HOTKEY, used to drop repeats that arrive less than 45 ms
        /// apart.
        /// </summary>
        readonly Stopwatch hotkeyRate = Stopwatch.StartNew();
        /// <summary>
        /// Set when deactivation hides the flyout, so ToggleFromTray can ignore the tray click that
        /// caused it.
        /// </summary>
        DateTime lastDeactivateHide = DateTime.MinValue;
        /// <summary>
        /// Null when both chords registered, or when no Pro license is active.
        /// </summary>
        string registrationProblem;   // shown in the hotkeys page after a registration failure

        /// <summary>
        /// Creates the indicator and the pages, fills them from the current displays, and then
        /// wires focus loss, Esc, wheel and license events.
        /// </summary>
        public FlyoutWindow() : base(false)
        {
            // Only the width is fixed here; the height comes from FitHeightToContent in Relayout
            // and ShowFlyout.
            Width = W;
            AutomationProperties.SetName(this, "Lumina brightness");
            EnsureHwnd();
            osd = new OsdWindow();
            Build();
            Sync();
            // Losing focus cancels any recording and fades the flyout out; the time is noted so
            // that a tray click arriving right after does not reopen it.
            Deactivated += (s, e) => { CancelRecording(); if (IsVisible) { lastDeactivateHide = DateTime.UtcNow; Dismiss(); } };
            PreviewKeyDown += OnPreviewKeyDown;
            // The window-level wheel moves every card together; a card's own wheel handler marks
            // the event handled, so scrolling over a card moves only that card.
            MouseWheel += (s, e) => { if (page == Page.Main) Nudge(cards, e.Delta > 0 ? StepNits : -StepNits); };
            // LicenseManager raises this as a static event, so ExitApp removes the handler again.
            LicenseManager.LicenseChanged += OnLicenseChanged;
        }

        /// <summary>Attaches the tray and shows a balloon when Pro hotkeys failed to register.</summary>
        public void AttachTray(TrayController t)
        {
            // UpdateTray runs at once so the tooltip reflects the cards Sync already built in the
            // constructor.
            tray = t;
            UpdateTray();
            // A failure is reported by balloon only for Pro users, since without a license
            // RegisterHotkeys registers nothing and never sets a problem.
            if (registrationProblem != null && LicenseManager.IsProLicensed())
                tray.Balloon(registrationProblem);
        }

        /// <summary>
        /// Creates the whole visual tree from Theme.Current; OnThemeChanged calls it again for a
        /// new palette, which replaces the content and empties the cards.
        /// </summary>
        void Build()
        {
            var t = Theme.Current;
            // WPF's default keyboard-focus UI is a dotted rectangle; suppress it everywhere so
            // the flyout shows Fluent focus styling instead. Every keyboard-reachable control is
            // styled individually (ring on focus, accent tint on hover).
            Resources[SystemParameters.FocusVisualStyleKey] = t.FocusVisual;
            mainPage = new StackPanel();
            hotkeysPage = new StackPanel { Visibility = Visibility.Collapsed };
            licensePage = new StackPanel { Visibility = Visibility.Collapsed };

            // All three pages sit in the same single grid cell; visibility alone decides which one
            // shows.
            pageHost = new Grid { Margin = new Thickness(Pad, Pad, Pad, Pad) };
            pageHost.Children.Add(mainPage);
            pageHost.Children.Add(hotkeysPage);
            pageHost.Children.Add(licensePage);

            footer = BuildFooter();

            // LastChildFill makes pageHost, added last, take the space above the footer that is
            // docked at the bottom; RebuildFooter keeps this order.
            var chrome = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(footer, Dock.Bottom);
            chrome.Children.Add(footer);
            chrome.Children.Add(pageHost);

            slide = new TranslateTransform();
            root = new Border
            {
                Child = chrome,
                Background = t.SurfaceBrush,
                BorderBrush = t.B(t.Divider),
                BorderThickness = FallbackBorder,
                RenderTransform = slide
            };
            Content = root;

            BuildHotkeysPage();
            BuildLicensePage();

            // Emptying both lists forces the next Sync to see a structure change and build new
            // cards into the fresh mainPage.
            cards.Clear();
            displays = new List<HdrDisplayService.DisplayInfo>();
            // Applies the current page's visibility to the new pages and footer without animating.
            ShowPage(page, false);
        }

        /// <summary>
        /// Builds the bottom bar: a shortcut summary or product name on the left, and the Pro or
        /// hotkeys button plus the display-settings button on the right.
        /// </summary>
        Border BuildFooter()
        {
            var t = Theme.Current;
            var grid = new Grid { Height = 48, Margin = new Thickness(Pad, 0, 12, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            bool pro = LicenseManager.IsProLicensed();
            // When both chords share modifiers, only the down key's name is appended so they are
            // not repeated; different modifiers show both chords in full.
            string summary = hotkeys.UpModifiers == hotkeys.DownModifiers
                ? hotkeys.UpDisplay + " / " + KeyNames.Key(hotkeys.DownKey)
                : hotkeys.UpDisplay + " / " + hotkeys.DownDisplay;
            var hint = t.Text(pro ? summary : "Lumina", 12, t.TextSecondary);
            hint.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip always shows both chords in full, because the summary may be shortened
            // or cut off with an ellipsis.
            if (pro) hint.ToolTip = "Brightness hotkeys: " + hotkeys.UpDisplay + " / " + hotkeys.DownDisplay;
            grid.Children.Add(hint);

            var right = new StackPanel { Orientation = Orientation.Horizontal };
            Button gear;
            if (pro)
            {
                gear = IconButton("M2,5 C2,3.89 2.89,3 4,3 L20,3 C21.1,3 22,3.89 22,5 L22,17 C22,18.1 21.1,19 20,19 L4,19 C2.89,19 2,18.1 2,17 L2,5 Z M4,5 L20,5 L20,17 L4,17 L4,5 Z M5,7 L7,7 L7,9 L5,9 L5,7 Z M9,7 L11,7 L11,9 L9,9 L9,7 Z M13,7 L15,7 L15,9 L13,9 L13,7 Z M17,7 L19,7 L19,9 L17,9 L17,7 Z M5,11 L7,11 L7,13 L5,13 L5,11 Z M9,11 L15,11 L15,13 L9,13 L9,11 Z M17,11 L19,11 L19,13 L17,13 L17,11 Z", false, "Hotkeys");
            }
            else
            {
                // Unregistered: Pro pill with lock icon
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(t.Icon("M12,17 A2,2 0 0,0 14,15 C14,13.9 13.1,13 12,13 A2,2 0 0,0 10,15 A2,2 0 0,0 12,17 M18,8 L17,8 L17,6 C17,3.24 14.76,1 12,1 C9.24,1 7,3.24 7,6 L7,8 L6,8 C4.9,8 4,8.9 4,10 L4,20 C4,21.1 4.9,22 6,22 L18,22 C19.1,22 20,21.1 20,20 L20,10 C20,8.9 19.1,8 18,8 M8.9,6 C8.9,4.29 10.29,2.9 12,2.9 C13.71,2.9 15.1,4.29 15.1,6 L15.1,8 L8.9,8 L8.9,6 Z", 12, t.AccentText));
                var proText = t.Text("Pro", 14, t.AccentText, true);
                proText.Margin = new Thickness(6, 0, 0, 0);
                content.Children.Add(proText);
                // Without Pro the same slot holds an accent-text Pro button, so the click handler
                // below serves both cases.
                gear = t.Button(content, "standard", "Unlock Lumina Pro");
                gear.ToolTip = "Unlock global hotkeys and the on-screen indicator";
            }
            // The license is checked at click time rather than build time, so a license that
            // changed since the footer was built still leads to the right page.
            gear.Click += (s, e) => ShowPage(LicenseManager.IsProLicensed() ? Page.Hotkeys : Page.License, true);
            right.Children.Add(gear);

            // Windows display settings (gear icon)
            var display = IconButton("M12,8.5 A3.5,3.5 0 1,0 12,15.5 A3.5,3.5 0 1,0 12,8.5 M19.4,13 C19.5,12.3 19.5,11.7 19.4,11 L21.5,9.4 L19.5,5.9 L17,6.9 C16.5,6.5 15.9,6.1 15.3,5.9 L14.9,3.2 L9.1,3.2 L8.7,5.9 C8.1,6.1 7.5,6.5 7,6.9 L4.5,5.9 L2.5,9.4 L4.6,11 C4.5,11.7 4.5,12.3 4.6,13 L2.5,14.6 L4.5,18.1 L7,17.1 C7.5,17.5 8.1,17.9 8.7,18.1 L9.1,20.8 L14.9,20.8 L15.3,18.1 C15.9,17.9 16.5,17.5 17,17.1 L19.5,18.1 L21.5,14.6 Z", true, "Windows display settings");
            // Unlike the Pro button, this one is the same with or without a license.
            display.Margin = new Thickness(4, 0, 0, 0);
            display.ToolTip = "Windows display settings";
            display.Click += (s, e) => OpenDisplaySettings();
            right.Children.Add(display);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            return new Border
            {
                Child = grid,
                Background = t.FooterBrush,
                BorderBrush = t.B(t.Divider),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
        }

        Button IconButton(string geometry, bool stroke, string name)
        {
            var t = Theme.Current;
            // Subtle-styled icon button whose accessible name and tooltip share one string; Pad
            // (16) is the icon size.
            var b = t.Button(t.Icon(geometry, Pad, t.TextPrimary, stroke), "subtle", name);
            b.Width = 36; b.Height = 32; b.Padding = new Thickness(0);
            b.ToolTip = name;
            return b;
        }

        /// <summary>Back header for the Hotkeys / Get Pro sub-pages; Esc or the back arrow returns to the main page.</summary>
        FrameworkElement SubPageHeader(string title)
        {
            var t = Theme.Current;
            // The negative left and top margins pull the back arrow out toward the page edge.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, -6, 0, 12) };
            var back = IconButton("M20,12 L4,12 M10,6 L4,12 L10,18", true, "Back");
            back.Click += (s, e) => ShowPage(Page.Main, true);
            row.Children.Add(back);
            var h = t.Text(title, 14, t.TextPrimary, true);
            h.Margin = new Thickness(4, 0, 0, 0);
            row.Children.Add(h);
            return row;
        }

        // ---------- Main page: cards ----------
        void RebuildMainPage()
        {
            var t = Theme.Current;
            mainPage.Children.Clear();
            cards.Clear();

            // With no HDR displays the page shows a hint and a settings button, and cards stays
            // empty, which UpdateTray and OnHotkey treat as the no-display case.
            if (displays.Count == 0)
            {
                var empty = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
                var glyph = t.Icon("M3,4 C3,2.89 3.89,2 5,2 L19,2 C20.1,2 21,2.89 21,4 L21,14 C21,15.1 20.1,16 19,16 L14,16 L15,19 L17,19 C17.55,19 18,19.45 18,20 C18,20.55 17.55,21 17,21 L7,21 C6.45,21 6,20.55 6,20 C6,19.45 6.45,19 7,19 L9,19 L10,16 L5,16 C3.89,16 3,15.1 3,14 L3,4 Z M5,4 L5,14 L19,14 L19,4 L5,4 Z", 24, t.TextSecondary);
                empty.Children.Add(glyph);
                var h = t.Text("No HDR displays found", 14, t.TextPrimary, true);
                h.HorizontalAlignment = HorizontalAlignment.Center;
                h.Margin = new Thickness(0, 10, 0, 2);
                empty.Children.Add(h);
                var d = t.Text("Turn on HDR in Settings, or press Win + Alt + B.", 12, t.TextSecondary);
                d.HorizontalAlignment = HorizontalAlignment.Center;
                d.TextWrapping = TextWrapping.Wrap;
                d.TextAlignment = TextAlignment.Center;
                empty.Children.Add(d);
                var btn = t.Button("Open display settings", "standard");
                btn.HorizontalAlignment = HorizontalAlignment.Center;
                btn.Margin = new Thickness(0, 12, 0, 0);
                btn.Click += (s, e) => OpenDisplaySettings();
                empty.Children.Add(btn);
                mainPage.Children.Add(empty);
                return;
            }

            for (int i = 0; i < displays.Count; i++)
            {
                // A divider goes between cards only, so n displays produce n - 1 dividers.
                if (i > 0)
                    mainPage.Children.Add(new Border
                    {
                        Height = 1,
                        Background = t.B(t.Divider),
                        Margin = new Thickness(0, 14, 0, 14)
                    });
                cards.Add(BuildCard(displays[i], i, displays.Count));
            }
        }

        /// <summary>
        /// Builds one display's card and adds it to mainPage; index and count only change labels,
        /// adding "Display n" when more than one display exists.
        /// </summary>
        Card BuildCard(HdrDisplayService.DisplayInfo d, int index, int count)
        {
            var t = Theme.Current;
            var card = new Card { Display = d };
            // Each card has its own writer, so rapid changes on one display do not delay writes to
            // another.
            card.Writer = new HardwareWriter(card);

            var stack = new StackPanel();

            var titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Left: Display icon
            var displayIcon = t.Icon("M3,4 C3,2.89 3.89,2 5,2 L19,2 C20.1,2 21,2.89 21,4 L21,14 C21,15.1 20.1,16 19,16 L14,16 L15,19 L17,19 C17.55,19 18,19.45 18,20 C18,20.55 17.55,21 17,21 L7,21 C6.45,21 6,20.55 6,20 C6,19.45 6.45,19 7,19 L9,19 L10,16 L5,16 C3.89,16 3,15.1 3,14 L3,4 Z M5,4 L5,14 L19,14 L19,4 L5,4 Z", 16, t.TextSecondary);
            displayIcon.Margin = new Thickness(0, 0, 10, 0);
            titleRow.Children.Add(displayIcon);
            // Center: Display name and number
            var hint = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = t.Text(d.FriendlyName, 14, t.TextPrimary, true);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            hint.Children.Add(title);
            if (count > 1) hint.Children.Add(t.Text("Display " + (index + 1), 12, t.TextSecondary));
            // The EDID peak line appears only when a positive peak is known; the 80–480 line
            // matches the slider range.
            hint.ToolTip = d.FriendlyName +
                (d.PeakNits > 0 ? "\nPeak brightness (EDID): " + d.PeakNits + " nits" : "") +
                "\nSDR content brightness: 80–480 nits";
            Grid.SetColumn(hint, 1); titleRow.Children.Add(hint);
            // Right: Value readout
            card.Readout = t.Text("", 14, t.TextPrimary, true);
            // Tabular numerals and a minimum width keep the readout from shifting sideways as the
            // value changes.
            card.Readout.MinWidth = 72;
            card.Readout.TextAlignment = TextAlignment.Right;
            card.Readout.Margin = new Thickness(8, 0, 0, 0);
            Typography.SetNumeralAlignment(card.Readout, FontNumeralAlignment.Tabular);
            Grid.SetColumn(card.Readout, 2); titleRow.Children.Add(card.Readout);

            stack.Children.Add(titleRow);

            var sliderRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            sliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            sliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Left: Dim icon (small sun)
            var dim = t.Icon("M12,9 A3,3 0 1,0 12,15 A3,3 0 1,0 12,9 M12,2 L12,4 M12,20 L12,22 M2,12 L4,12 M20,12 L22,12", 16, t.TextSecondary, true);
            dim.Margin = new Thickness(0, 0, 10, 0);
            sliderRow.Children.Add(dim);
            // Center: Slider
            card.Slider = new Slider
            {
                Minimum = 80, Maximum = 480, SmallChange = 4, LargeChange = StepNits,
                IsMoveToPointEnabled = true, Template = t.SliderTemplate,
                Height = 32, Cursor = Cursors.Hand,
                FocusVisualStyle = t.FocusVisual
            };
            AutomationProperties.SetName(card.Slider, "Brightness, " + d.FriendlyName + (count > 1 ? " (Display " + (index + 1) + ")" : ""));
            // Fires for user drags, preset clicks, nudges and Sync alike; OnSliderChanged uses
            // card.Syncing to tell Sync's updates apart.
            card.Slider.ValueChanged += (s, e) => OnSliderChanged(card);
            Grid.SetColumn(card.Slider, 1);
            sliderRow.Children.Add(card.Slider);
            // Right: Brightness icon (sun full)
            var bright = t.Icon("M12,7 A5,5 0 1,0 12,17 A5,5 0 1,0 12,7 M12,1 L12,4 M12,20 L12,23 M1,12 L4,12 M20,12 L23,12 M4.22,4.22 L6.34,6.34 M17.66,17.66 L19.78,19.78 M4.22,19.78 L6.34,17.66 M17.66,6.34 L19.78,4.22", 18, t.TextSecondary, true);
            bright.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(bright, 2);
            sliderRow.Children.Add(bright);

            stack.Children.Add(sliderRow);

            var chipRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            for (int i = 0; i < Presets.Length; i++)
            {
                chipRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Copied into a loop-local variable so each chip's click handler keeps its own
                // preset value.
                double nits = Presets[i];
                var chip = t.Button(PresetLabels[i], "standard", "Set " + d.FriendlyName + " to " + nits + " nits");
                chip.Padding = new Thickness(4, 0, 4, 0);
                chip.Margin = new Thickness(i == 0 ? 0 : 3, 0, i == Presets.Length - 1 ? 0 : 3, 0);
                if (i == Presets.Length - 1) chip.ToolTip = "Maximum SDR brightness (480 nits)";
                // Sets only the slider; the ValueChanged handler then updates visuals and the tray
                // and writes the value to the display.
                chip.Click += (s, e) => card.Slider.Value = nits;
                Grid.SetColumn(chip, i);
                chipRow.Children.Add(chip);
                card.Chips.Add(chip);
            }
            stack.Children.Add(chipRow);

            // Setting Handled on the tunnelling preview event also marks the bubbling MouseWheel
            // as handled, so the window-wide handler does not nudge every card as well.
            stack.PreviewMouseWheel += (s, e) =>
            {
                var list = new List<Card> { card };
                Nudge(list, e.Delta > 0 ? StepNits : -StepNits);
                e.Handled = true;
            };

            mainPage.Children.Add(stack);
            return card;
        }

        /// <summary>
        /// Visuals and tray always update; the hardware write is skipped while Sync is loading a
        /// value that was just read from the display.
        /// </summary>
        void OnSliderChanged(Card card)
        {
            UpdateCardVisuals(card);
            UpdateTray();
            if (!card.Syncing) card.Writer.Request(card.Slider.Value);
        }

        /// <summary>
        /// Shows the rounded value and highlights every chip within 2 nits, so 199 highlights the
        /// 200 chip but 197 highlights none.
        /// </summary>
        void UpdateCardVisuals(Card card)
        {
            var t = Theme.Current;
            card.Readout.Text = string.Format("{0:0} nits", card.Slider.Value);
            for (int i = 0; i < card.Chips.Count; i++)
            {
                bool sel = Math.Abs(card.Slider.Value - Presets[i]) < 2.0;
                var template = t.ButtonTemplate(sel ? "selected" : "standard");
                // Templates are compared by reference and reassigned only on a change, so dragging
                // does not re-template every chip on each step.
                if (card.Chips[i].Template != template)
                {
                    card.Chips[i].Template = template;
                    card.Chips[i].Foreground = t.B(sel ? t.OnAccent : t.TextPrimary);
                }
            }
        }

        /// <summary>
        /// Adds delta to each target and clamps to the slider range, e.g. 470 + 20 becomes 480 and
        /// 90 - 20 becomes 80.
        /// </summary>
        void Nudge(List<Card> targets, double delta)
        {
            foreach (var c in targets)
                c.Slider.Value = Math.Max(c.Slider.Minimum, Math.Min(c.Slider.Maximum, c.Slider.Value + delta));
        }

        /// <summary>
        /// Sets every card through its slider, so each display gets its own visuals and hardware
        /// write; the slider clamps values out of range.
        /// </summary>
        public void ApplyPresetToAll(double nits)
        {
            foreach (var c in cards) c.Slider.Value = nits;
        }

        /// <summary>
        /// Tooltip forms: none, one value such as "Lumina · 200 nits", or numbered values such as
        /// "Lumina · 1: 200 · 2: 480 nits".
        /// </summary>
        void UpdateTray()
        {
            if (tray == null) return;
            tray.UpdateProItem();
            if (cards.Count == 0) tray.SetTooltip("Lumina · no HDR display");
            else if (cards.Count == 1) tray.SetTooltip(string.Format("Lumina · {0:0} nits", cards[0].Slider.Value));
            else tray.SetTooltip("Lumina · " + string.Join(" · ", cards.Select((c, i) => string.Format("{0}: {1:0}", i + 1, c.Slider.Value)).ToArray()) + " nits");
        }

        // ---------- display sync ----------
        public void Sync()
        {
            // Re-reads the HDR displays, rebuilds the cards only if the set changed, then loads
            // each display's current level into its card.
            var fresh = HdrDisplayService.GetActiveHdrDisplays();
            // A count mismatch, or an empty mainPage after Build, counts as a structure change
            // without comparing entries.
            bool structureChanged = fresh.Count != displays.Count || cards.Count != fresh.Count || mainPage.Children.Count == 0;
            if (!structureChanged)
            {
                for (int i = 0; i < fresh.Count; i++)
                {
                    // A changed key or name at the same position counts as a structure change, so
                    // a swapped order also rebuilds the cards.
                    if (fresh[i].Key != displays[i].Key || fresh[i].FriendlyName != displays[i].FriendlyName)
                    {
                        structureChanged = true;
                        break;
                    }
                }
            }

            // Replaced even when unchanged, so each card's Display gets the fresh data, including
            // the nits level read below.
            displays = fresh;

            if (structureChanged)
            {
                RebuildMainPage();
            }

            for (int i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                card.Display = displays[i];
                // Syncing stays true only during the assignment, so ValueChanged skips the
                // hardware write for a value that came from the hardware.
                card.Syncing = true;
                card.Slider.Value = displays[i].Nits;
                card.Syncing = false;
                // Called explicitly because assigning the same value does not raise ValueChanged,
                // but the readout and chips must still match.
                UpdateCardVisuals(card);
            }
            UpdateTray();
            // Card count and status text change the height, so a visible flyout is refitted and
            // placed again.
            if (IsVisible) Relayout();
        }

        // ---------- Hotkeys page ----------
        void BuildHotkeysPage()
        {
            // Recreates the hotkeys page from the current settings and stores the chord buttons
            // and status text for recording and status updates.
            var t = Theme.Current;
            hotkeysPage.Children.Clear();
            hotkeysPage.Children.Add(SubPageHeader("Hotkeys"));

            btnUp = HotkeyRow("Brightness up", hotkeys.UpDisplay, Recording.Up);
            btnDown = HotkeyRow("Brightness down", hotkeys.DownDisplay, Recording.Down);

            // If the stored step is not 2, 5 or 10, IndexOf returns -1 and no pill starts
            // selected.
            hotkeysPage.Children.Add(PillRow("Step size", new[] { "2%", "5%", "10%" },
                Array.IndexOf(new double[] { 2, 5, 10 }, hotkeys.StepPercent),
                i =>
                {
                    // The index picks from the same three values shown as labels; existing cards
                    // get the new page-key step at once.
                    hotkeys.StepPercent = new double[] { 2, 5, 10 }[i];
                    hotkeys.Save();
                    foreach (var c in cards) c.Slider.LargeChange = StepNits;
                }));
            var targetRow = PillRow("Hotkeys change", new[] { "All displays", "Active display" },
                hotkeys.Target == HotkeyTarget.AllDisplays ? 0 : 1,
                i =>
                {
                    // ActiveDisplay falls back to all displays in OnHotkey when no card matches
                    // the foreground screen.
                    hotkeys.Target = i == 0 ? HotkeyTarget.AllDisplays : HotkeyTarget.ActiveDisplay;
                    hotkeys.Save();
                });
            targetRow.ToolTip = "Active display = the screen showing the window you're using";
            hotkeysPage.Children.Add(targetRow);

            hotkeyStatus = t.Text("", 12, t.TextSecondary);
            hotkeyStatus.TextWrapping = TextWrapping.Wrap;
            hotkeyStatus.Margin = new Thickness(0, 8, 0, 0);
            hotkeysPage.Children.Add(hotkeyStatus);
            // Fills the status line with the registration problem or the default hint.
            ShowRegistrationStatus();

            // deactivation row
            hotkeysPage.Children.Add(new Border
            {
                Height = 1,
                Background = t.B(t.Divider),
                Margin = new Thickness(0, 12, 0, 12)
            });
            var deactRow = new Grid();
            deactRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            deactRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var deactHint = t.Text("Lumina Pro is active on this PC.", 12, t.TextSecondary);
            deactHint.TextWrapping = TextWrapping.Wrap;
            deactRow.Children.Add(deactHint);
            var deact = t.Button("Deactivate", "standard", "Deactivate Lumina Pro on this PC");
            deact.ToolTip = "Frees this activation so you can use your key on another PC";
            deact.Click += (s, e) =>
            {
                // Disabled until LicenseManager calls back, so repeated clicks cannot start
                // overlapping deactivations.
                deact.IsEnabled = false;
                LicenseManager.Deactivate((ok, msg) =>
                {
                    deact.IsEnabled = true;
                    // Only failures are shown here; on success the button is enabled again with no
                    // message from this handler.
                    if (!ok) SetStatus(hotkeyStatus, msg, Theme.Current.Error);
                });
            };
            Grid.SetColumn(deact, 1);
            deactRow.Children.Add(deact);
            hotkeysPage.Children.Add(deactRow);
        }

        /// <summary>
        /// Adds a label-and-button row to hotkeysPage and returns the button so recording can
        /// change its text and style.
        /// </summary>
        Button HotkeyRow(string label, string value, Recording which)
        {
            var t = Theme.Current;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(t.Text(label, 14, t.TextPrimary));
            var btn = t.Button(value, "standard", label + " shortcut");
            btn.ToolTip = "Click, then press the new key combination";
            btn.Click += (s, e) => StartRecording(which);
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
            hotkeysPage.Children.Add(row);
            return btn;
        }

        /// <summary>
        /// Builds a labelled row of equal-width pills in which exactly one is styled selected after
        /// a click; onPick gets the clicked index.
        /// </summary>
        Grid PillRow(string label, string[] options, int selected, Action<int> onPick)
        {
            var t = Theme.Current;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(t.Text(label, 14, t.TextPrimary));
            var group = new Grid();
            var buttons = new List<Button>();
            for (int i = 0; i < options.Length; i++)
            {
                group.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // A per-iteration copy, so each click handler reports its own index.
                int idx = i;
                var b = t.Button(options[i], i == selected ? "selected" : "standard", label + ": " + options[i]);
                b.Padding = new Thickness(4, 0, 4, 0);
                b.Margin = new Thickness(i == 0 ? 0 : 2, 0, i == options.Length - 1 ? 0 : 2, 0);
                b.Click += (s, e) =>
                {
                    // Restyles every pill before calling onPick, so the selection shows even if
                    // onPick throws.
                    for (int j = 0; j < buttons.Count; j++)
                    {
                        buttons[j].Template = t.ButtonTemplate(j == idx ? "selected" : "standard");
                        buttons[j].Foreground = t.B(j == idx ? t.OnAccent : t.TextPrimary);
                    }
                    onPick(idx);
                };
                Grid.SetColumn(b, i);
                group.Children.Add(b);
                buttons.Add(b);
            }
            Grid.SetColumn(group, 1);
            row.Children.Add(group);
            return row;
        }

        /// <summary>
        /// A null text shows as empty; a visible flyout is refitted because wrapped status text can
        /// change the height.
        /// </summary>
        void SetStatus(TextBlock tb, string text, Color color)
        {
            tb.Text = text ?? "";
            tb.Foreground = Theme.Current.B(color);
            if (IsVisible) Relayout();
        }

        void ShowRegistrationStatus()
        {
            // Returns early while the hotkeys page does not exist yet, which is the case when
            // RegisterHotkeys runs before Build.
            if (hotkeyStatus == null) return;
            if (registrationProblem != null)
                SetStatus(hotkeyStatus, registrationProblem, Theme.Current.Warning);
            else
                SetStatus(hotkeyStatus, "Hold a hotkey to keep changing brightness.", Theme.Current.TextSecondary);
        }

        /// <summary>
        /// Puts one chord button into capture mode; any other capture is cancelled first, which
        /// also re-registers the chords.
        /// </summary>
        void StartRecording(Recording which)
        {
            CancelRecording();
            recording = which;
            // free the chord while the user captures a new one (capturing never fires it)
            NativeMethods.UnregisterHotKey(Hwnd, 9001);
            NativeMethods.UnregisterHotKey(Hwnd, 9002);
            var btn = which == Recording.Up ? btnUp : btnDown;
            btn.Content = "Press keys…  (Esc to cancel)";
            btn.Template = Theme.Current.ButtonTemplate("selected");
            btn.Foreground = Theme.Current.B(Theme.Current.OnAccent);
            SetStatus(hotkeyStatus, "Use Ctrl, Alt or Win with another key.", Theme.Current.TextSecondary);
        }

        /// <summary>
        /// Leaves capture mode, restores both buttons to their saved chords, and registers the
        /// chords again, including any newly saved one.
        /// </summary>
        void CancelRecording()
        {
            if (recording == Recording.None) return;
            recording = Recording.None;
            var t = Theme.Current;
            foreach (var b in new[] { btnUp, btnDown })
                if (b != null) { b.Template = t.ButtonTemplate("standard"); b.Foreground = t.B(t.TextPrimary); }
            if (btnUp != null) btnUp.Content = hotkeys.UpDisplay;
            if (btnDown != null) btnDown.Content = hotkeys.DownDisplay;
            RegisterHotkeys();
        }

        /// <summary>
        /// Outside capture, Esc goes back from a sub-page or dismisses from the main page; during
        /// capture every key is taken and may become the new chord.
        /// </summary>
        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (recording == Recording.None)
            {
                if (e.Key == Key.Escape) { if (page != Page.Main) ShowPage(Page.Main, true); else Dismiss(); e.Handled = true; }
                return;
            }
            // Alt combinations come in as Key.System with the real key in SystemKey, so Alt chords
            // are recorded by their actual key.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            e.Handled = true;
            if (key == Key.Escape) { CancelRecording(); return; }
            // A modifier pressed alone keeps capture waiting for the main key.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin) return;
            uint mods = 0;
            var m = Keyboard.Modifiers;
            if ((m & ModifierKeys.Control) != 0) mods |= NativeMethods.MOD_CTRL;
            if ((m & ModifierKeys.Alt) != 0) mods |= NativeMethods.MOD_ALT;
            if ((m & ModifierKeys.Shift) != 0) mods |= NativeMethods.MOD_SHIFT;
            if ((m & ModifierKeys.Windows) != 0) mods |= NativeMethods.MOD_WIN;
            uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            // Shift alone does not count as a modifier, since Shift plus a letter is ordinary
            // typing.
            bool hasMod = (mods & (NativeMethods.MOD_CTRL | NativeMethods.MOD_ALT | NativeMethods.MOD_WIN)) != 0;
            // Virtual-key codes 0x7C through 0x87 are F13 through F24, accepted without a modifier
            // because normal typing does not produce them.
            bool isFn = vk >= 0x7C && vk <= 0x87;
            if (!hasMod && !isFn)
            {
                SetStatus(hotkeyStatus, "Include Ctrl, Alt or Win so the shortcut doesn't block normal typing.", Theme.Current.Warning);
                return;
            }
            bool editingUp = recording == Recording.Up;
            // Rejects a chord equal to the other direction's, since both ids cannot hold the same
            // combination.
            uint otherMods = editingUp ? hotkeys.DownModifiers : hotkeys.UpModifiers;
            uint otherKey = editingUp ? hotkeys.DownKey : hotkeys.UpKey;
            if (otherMods == mods && otherKey == vk)
            {
                SetStatus(hotkeyStatus, "That combination is already used for brightness " + (editingUp ? "down" : "up") + ".", Theme.Current.Warning);
                return;
            }
            if (editingUp) { hotkeys.UpModifiers = mods; hotkeys.UpKey = vk; }
            else { hotkeys.DownModifiers = mods; hotkeys.DownKey = vk; }
            hotkeys.Save();
            // CancelRecording ends capture and registers the new chord; the footer is rebuilt so
            // its summary shows it.
            CancelRecording();
            RebuildFooter();
        }

        // ---------- Get Pro page ----------
        void BuildLicensePage()
        {
            // Recreates the license page, keeping the key box, Activate button and status line in
            // fields for Activate_Click and ShowPage.
            var t = Theme.Current;
            licensePage.Children.Clear();
            licensePage.Children.Add(SubPageHeader("Unlock Lumina Pro"));

            foreach (var b in new[] { "Global brightness hotkeys, hold to keep adjusting",
                                      "Compact on-screen indicator that never steals focus",
                                      "Choose your keys, step size and which display changes",
                                      "One-time purchase, use on up to 3 of your PCs" })
            {
                var bullet = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                bullet.Children.Add(t.Icon("M4,12.5 L9,17.5 L20,6.5", 12, t.AccentText, true));
                var txt = t.Text(b, 12, t.TextPrimary);
                txt.Margin = new Thickness(8, 0, 0, 0);
                bullet.Children.Add(txt);
                licensePage.Children.Add(bullet);
            }

            var buy = t.Button("Buy Lumina Pro", "accent");
            buy.Margin = new Thickness(0, 8, 0, 0);
            buy.Click += (s, e) => OpenUrl(LicenseManager.CHECKOUT_URL);
            licensePage.Children.Add(buy);

            var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Tag carries the placeholder text for the themed template; FocusVisualStyle is null
            // so only the template's focus styling shows.
            licenseBox = new TextBox
            {
                Height = 32, FontFamily = Theme.Font, FontSize = 14,
                Foreground = t.B(t.TextPrimary), CaretBrush = t.B(t.TextPrimary),
                SelectionBrush = t.B(t.Accent),
                Template = t.TextBoxTemplate,
                Tag = "Paste your license key", VerticalContentAlignment = VerticalAlignment.Center,
                FocusVisualStyle = null
            };
            AutomationProperties.SetName(licenseBox, "License key");
            // Enter in the key box starts activation just like the button.
            licenseBox.KeyDown += (s, e) => { if (e.Key == Key.Return) Activate_Click(); };
            row.Children.Add(licenseBox);
            activateBtn = t.Button("Activate", "standard", "Activate license key");
            activateBtn.Margin = new Thickness(8, 0, 0, 0);
            activateBtn.Click += (s, e) => Activate_Click();
            Grid.SetColumn(activateBtn, 1);
            row.Children.Add(activateBtn);
            licensePage.Children.Add(row);

            licenseStatus = t.Text("", 12, t.TextSecondary);
            licenseStatus.TextWrapping = TextWrapping.Wrap;
            licenseStatus.Margin = new Thickness(0, 8, 0, 0);
            licensePage.Children.Add(licenseStatus);
        }

        /// <summary>
        /// Sends the entered key to LicenseManager with the button disabled until the callback,
        /// then shows the result in green or red.
        /// </summary>
        void Activate_Click()
        {
            var t = Theme.Current;
            SetStatus(licenseStatus, "Checking your key…", t.TextSecondary);
            activateBtn.IsEnabled = false;
            LicenseManager.ActivateKey(licenseBox.Text, (ok, msg) =>
            {
                activateBtn.IsEnabled = true;
                SetStatus(licenseStatus, (ok ? "✓ " : "") + msg, ok ? Theme.Current.Success : Theme.Current.Error);
                if (ok)
                {
                    // On success the confirmation stays visible for one second before the hotkeys
                    // page opens.
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        ShowPage(Page.Hotkeys, true);
                    };
                    timer.Start();
                }
            });
        }

        /// <summary>
        /// Arms or releases the hotkeys for the new license state, refreshes the footer and tray,
        /// and leaves the hotkeys page if Pro is gone.
        /// </summary>
        void OnLicenseChanged()
        {
            RegisterHotkeys();
            RebuildFooter();
            UpdateTray();
            if (!LicenseManager.IsProLicensed() && page == Page.Hotkeys) ShowPage(Page.Main, true);
        }

        /// <summary>
        /// Replaces the footer so its Pro state and shortcut summary are current.
        /// </summary>
        void RebuildFooter()
        {
            var chrome = (DockPanel)root.Child;
            chrome.Children.Remove(footer);
            footer = BuildFooter();
            DockPanel.SetDock(footer, Dock.Bottom);
            // Inserted at index 0 so pageHost stays the last child and keeps filling the
            // DockPanel.
            chrome.Children.Insert(0, footer);
            // The new footer starts visible, so it must follow the current page like ShowPage
            // does.
            footer.Visibility = page == Page.Main ? Visibility.Visible : Visibility.Collapsed;
            if (IsVisible) Relayout();
        }

        /// <summary>
        /// Every page change cancels capture first, so leaving the hotkeys page never leaves both
        /// chords unregistered.
        /// </summary>
        void ShowPage(Page p, bool animate)
        {
            CancelRecording();
            page = p;
            mainPage.Visibility = p == Page.Main ? Visibility.Visible : Visibility.Collapsed;
            hotkeysPage.Visibility = p == Page.Hotkeys ? Visibility.Visible : Visibility.Collapsed;
            licensePage.Visibility = p == Page.License ? Visibility.Visible : Visibility.Collapsed;
            footer.Visibility = p == Page.Main ? Visibility.Visible : Visibility.Collapsed;
            // Also runs when already on the hotkeys page, replacing any leftover capture hint with
            // the registration status.
            if (p == Page.Hotkeys) ShowRegistrationStatus();   // reset any stale "press keys…"/cancel status
            // Clears any earlier activation result.
            if (p == Page.License) licenseStatus.Text = "";
            if (IsVisible) Relayout();
            if (animate)
            {
                // Only the page that becomes visible fades in; the others simply collapse.
                var visible = (UIElement)(p == Page.Main ? mainPage : p == Page.Hotkeys ? (UIElement)hotkeysPage : licensePage);
                Animate(visible, OpacityProperty, 0.0, 1.0, 150);
                // Focus is posted at Input priority so it happens after the page becomes visible
                // and can take focus.
                if (p == Page.License) Dispatcher.BeginInvoke(new Action(() => licenseBox.Focus()), DispatcherPriority.Input);
            }
        }

        // ---------- layout / show / hide ----------
        void Relayout()
        {
            FitHeightToContent();
            PlaceOn(lastScreen ?? WinForms.Screen.PrimaryScreen, false);
        }

        public void ShowFlyout() { ShowFlyout(Page.Main); }

        /// <summary>
        /// Refreshes the displays, switches page, then opens on the screen under the cursor with a
        /// fade-in and short slide.
        /// </summary>
        public void ShowFlyout(Page p)
        {
            Log.Write("ShowFlyout(" + p + ") displays=" + displays.Count);
            // Any indicator still showing is hidden at once so it does not overlap the flyout.
            osd.HideNow();
            Sync();
            ShowPage(p, false);
            lastScreen = WinForms.Screen.FromPoint(WinForms.Cursor.Position);
            FitHeightToContent();
            // The window is placed before and again after Show while cloaked, and is uncloaked
            // only after the second placement.
            Cloak(true); PlaceOn(lastScreen, false); if (!IsVisible) Show(); PlaceOn(lastScreen, false); Cloak(false);
            Activate();
            // Forces the window to the foreground, so clicking elsewhere deactivates it and
            // triggers the auto-dismiss.
            NativeMethods.SetForegroundWindow(Hwnd);
            Log.Write("ShowFlyout shown: visible=" + IsVisible + " height=" + Height + " backdrop=" + Theme.Current.UseBackdrop);
            Animate(root, OpacityProperty, 0.0, 1.0, 160);
            AnimateTransform(slide, 8, 0, 160);
            if (p == Page.License) Dispatcher.BeginInvoke(new Action(() => licenseBox.Focus()), DispatcherPriority.Input);
        }

        /// <summary>Switches through the main pages rendering a PNG of this window after each step, so the
        /// UI can be visually verified.</summary>
        public void RunSnapshotTour()
        {
            string dir = AppPaths.LocalDir;
            var steps = new List<Action>
            {
                () => ShowFlyout(Page.Main),
                () => SaveSnapshot(Path.Combine(dir, "1-main.png")),
                () => ShowPage(Page.Hotkeys, false),
                () => SaveSnapshot(Path.Combine(dir, "2-hotkeys.png")),
                () => ShowPage(Page.License, false),
                () => SaveSnapshot(Path.Combine(dir, "3-license.png")),
                () => { ShowPage(Page.Main, false); Hide(); if (cards.Count > 0) osd.ShowLevel(cards[0].Slider.Value, lastScreen ?? WinForms.Screen.PrimaryScreen); },
                () => osd.SaveSnapshot(Path.Combine(dir, "4-osd.png"))
            };
            int i = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            timer.Tick += (s, e) =>
            {
                if (i >= steps.Count) { timer.Stop(); return; }
                // The index moves on before the step runs, so a failed step is logged and skipped
                // rather than retried.
                try { steps[i++](); } catch (Exception ex) { Log.Write("Snapshot step failed: " + ex); }
            };
            timer.Start();
        }

        /// <summary>
        /// Opens the flyout if hidden and dismisses it if visible, except for the click that caused
        /// it to close.
        /// </summary>
        public void ToggleFromTray()
        {
            // Clicking the tray icon closes the flyout if it's visible; the deactivate handler
            // fires first and marks that close, which is ignored here so the click doesn't reopen.
            if ((DateTime.UtcNow - lastDeactivateHide).TotalMilliseconds < 350) return;
            if (IsVisible) Dismiss(); else ShowFlyout();
        }

        /// <summary>
        /// Fades the root out over 120 ms and then hides; calling it while hidden does nothing.
        /// </summary>
        public void Dismiss()
        {
            if (!IsVisible) return;
            // Hides only if opacity really reached about zero, so a fade-in started during the
            // fade-out keeps the window shown.
            Animate(root, OpacityProperty, 1.0, 0.0, 120, (s, e) => { if (root.Opacity < 0.01) Hide(); });
        }

        static void OpenDisplaySettings()
        {
            // Opens the Windows display settings page through its ms-settings URI.
            OpenUrl("ms-settings:display");
        }

        static void OpenUrl(string url)
        {
            // Shell execute lets the system open the URI or link with its registered handler;
            // failures are only logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("OpenUrl: " + ex.Message); }
        }

        // ---------- hotkeys ----------
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The window handle exists here, so the message hook can be added and the chords
            // registered.
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(Hwnd).AddHook(WndProc);
            RegisterHotkeys();
        }

        /// <summary>Arms (or releases) the global brightness chords. Only an active Pro
        /// license registers them; any earlier registrations are removed first, and a
        /// registration failure is reported in the hotkeys page.</summary>
        void RegisterHotkeys()
        {
            // With no handle yet there is nothing to register with; OnSourceInitialized calls this
            // again once the handle exists.
            if (Hwnd == IntPtr.Zero) return;
            NativeMethods.UnregisterHotKey(Hwnd, 9001);
            NativeMethods.UnregisterHotKey(Hwnd, 9002);
            registrationProblem = null;
            if (!LicenseManager.IsProLicensed()) { ShowRegistrationStatus(); return; }

            var failed = new List<string>();
            // A key of 0 means the chord is unset and is skipped; a failed registration adds that
            // chord's display text to the report.
            if (hotkeys.UpKey != 0 && !NativeMethods.RegisterHotKey(Hwnd, 9001, hotkeys.UpModifiers, hotkeys.UpKey))
                failed.Add(hotkeys.UpDisplay);
            if (hotkeys.DownKey != 0 && !NativeMethods.RegisterHotKey(Hwnd, 9002, hotkeys.DownModifiers, hotkeys.DownKey))
                failed.Add(hotkeys.DownDisplay);
            if (failed.Count > 0)
            {
                // Joins the failed chords, e.g. "A and B are already used…" for two or "A is
                // already used…" for one.
                registrationProblem = string.Join(" and ", failed.ToArray()) +
                    (failed.Count > 1 ? " are" : " is") +
                    " already used by another app. Click it in Lumina → Hotkeys to choose a different shortcut.";
                Log.Write("Hotkey registration failed: " + registrationProblem);
            }
            ShowRegistrationStatus();
        }

        /// <summary>
        /// Handles the window messages this flyout uses: hotkey presses, display changes, and
        /// system theme changes.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NativeMethods.WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                if (id == 9001 || id == 9002)
                {
                    handled = true;
                    // throttle key-repeat while a hotkey is held
                    if (hotkeyRate.ElapsedMilliseconds < 45) return IntPtr.Zero;
                    hotkeyRate.Restart();
                    OnHotkey(id == 9001 ? StepNits : -StepNits);
                }
            }
            else if (msg == NativeMethods.WM_DISPLAYCHANGE)
            {
                // Each display change schedules a one-shot Sync 600 ms later, giving the display
                // setup time to settle before it is read.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                timer.Tick += (s, e) => { timer.Stop(); Sync(); };
                timer.Start();
            }
            else if (msg == NativeMethods.WM_SETTINGCHANGE && lParam != IntPtr.Zero)
            {
                // For WM_SETTINGCHANGE, lParam points to a Unicode string naming the changed
                // setting; ImmersiveColorSet signals a color theme change.
                string param = Marshal.PtrToStringUni(lParam);
                // The rebuild is posted to the dispatcher rather than run inside the message hook.
                if (param == "ImmersiveColorSet")
                    Dispatcher.BeginInvoke(new Action(OnThemeChanged));
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Applies a hotkey step to the target cards and, while the flyout is hidden, shows the new
        /// level on the indicator.
        /// </summary>
        void OnHotkey(double delta)
        {
            if (cards.Count == 0) Sync(); // hardware may have come back since the last Sync
            if (cards.Count == 0) return;
            // "active display" targets the screen of the foreground window
            IntPtr fg = NativeMethods.GetForegroundWindow();
            // Without a foreground window, the screen under the cursor is used instead.
            WinForms.Screen fgScreen = fg != IntPtr.Zero ? WinForms.Screen.FromHandle(fg) : WinForms.Screen.FromPoint(WinForms.Cursor.Position);
            // Cards are matched to that screen by GDI device name, ignoring case; cards without a
            // device name never match.
            var matching = cards.Where(c => c.Display.GdiDeviceName != null &&
                string.Equals(c.Display.GdiDeviceName, fgScreen.DeviceName, StringComparison.OrdinalIgnoreCase)).ToList();
            // ActiveDisplay targets only the matching cards when there are any; otherwise every
            // card changes.
            var targets = (hotkeys.Target == HotkeyTarget.ActiveDisplay && matching.Count > 0) ? matching : cards;
            Nudge(targets, delta);
            if (!IsVisible)
            {
                // OSD always tracks the display the user is actually working on
                Card c = matching.Count > 0 ? matching[0] : targets[0];
                osd.ShowLevel(c.Slider.Value, fgScreen);
            }
        }

        /// <summary>
        /// Reloads the theme, restyles the window and indicator, and rebuilds all pages so every
        /// brush comes from the new palette.
        /// </summary>
        void OnThemeChanged()
        {
            Theme.Current = Theme.Load();
            ApplyChrome(Theme.Current);
            osd.ApplyChrome(Theme.Current);
            osd.Build();

            // Saved first because Build replaces the content, and the window is laid out again
            // only if it was showing.
            bool wasVisible = IsVisible;
            Build();       // rebuild cards/footer with the new palette
            // Build emptied the cards, so this Sync rebuilds them and reloads each display's
            // level.
            Sync();
            if (tray != null) tray.RefreshIcon();
            if (wasVisible) Relayout();
        }

        /// <summary>
        /// Removes the static license handler, releases both hotkey ids and the tray, then shuts
        /// the application down.
        /// </summary>
        public void ExitApp()
        {
            LicenseManager.LicenseChanged -= OnLicenseChanged;
            if (Hwnd != IntPtr.Zero)
            {
                NativeMethods.UnregisterHotKey(Hwnd, 9001);
                NativeMethods.UnregisterHotKey(Hwnd, 9002);
            }
            if (tray != null) tray.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        // ---------- inner types ----------
        sealed class Card
        {
            /// <summary>
            /// Replaced on every Sync, so the writer always sends values to the latest display
            /// data.
            /// </summary>
            public HdrDisplayService.DisplayInfo Display;
            public Slider Slider;
            public TextBlock Readout;
            public HardwareWriter Writer;
            /// <summary>
            /// True only while Sync assigns the slider value read from the hardware.
            /// </summary>
            public bool Syncing;
            /// <summary>
            /// Preset buttons in the same order as Presets, so Chips[i] matches Presets[i].
            /// </summary>
            public readonly List<Button> Chips = new List<Button>();
        }

        // Absorbs an acceleration burst without one blocking write per mouse event.
        // The first change and at most 30 writes/s write immediately; the last value
        // is still applied after the pointer stops.
        sealed class HardwareWriter
        {
            /// <summary>
            /// The owning card, read at flush time so the write goes to whatever display the card
            /// holds then.
            /// </summary>
            readonly Card card;
            readonly DispatcherTimer timer;
            /// <summary>
            /// Only the latest requested value is kept; values between writes are overwritten.
            /// </summary>
            double pending;
            bool hasPending;
            readonly Stopwatch since = new Stopwatch();

            public HardwareWriter(Card c)
            {
                card = c;
                timer = new DispatcherTimer(DispatcherPriority.Render);
                timer.Tick += (s, e) => Flush();
            }

            /// <summary>
            /// The first request, or one at least 33 ms after the last write, is written at once;
            /// otherwise a timer is set for the rest of the 33 ms.
            /// </summary>
            public void Request(double nits)
            {
                pending = nits;
                hasPending = true;
                if (!since.IsRunning || since.ElapsedMilliseconds >= 33) Flush();
                else if (!timer.IsEnabled)
                {
                    // E.g. a request 10 ms after a write sets a 23 ms timer; later requests before
                    // it fires only replace the pending value.
                    timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, 33 - since.ElapsedMilliseconds));
                    timer.Start();
                }
            }

            /// <summary>
            /// Writes the pending value once and restarts the 33 ms window; stopping the timer
            /// first keeps a fired timer from repeating.
            /// </summary>
            void Flush()
            {
                timer.Stop();
                // The timer may fire after an immediate write already sent the value, in which
                // case nothing is left to write.
                if (!hasPending) return;
                hasPending = false;
                HdrDisplayService.SetNits(card.Display, pending);
                since.Restart();
            }
        }
    }
}
