/*
 * Builds the tray icon and its menu once and forwards each click to the flyout window it is given.
 * The icon image is drawn in code and redrawn by RefreshIcon; each replaced handle, and the last
 * one on Dispose, is destroyed explicitly because Icon.FromHandle does not own it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lumina
{
    /// <summary>The notification-area icon: a left click toggles the flyout; the menu
    /// applies a preset to every display, opens Pro and exits.</summary>
    internal sealed class TrayController : IDisposable
    {
        readonly NotifyIcon icon;
        readonly ContextMenuStrip menu;
        readonly ToolStripMenuItem proItem;

        public TrayController(FlyoutWindow flyout)
        {
            menu = new ContextMenuStrip();
            for (int i = 0; i < FlyoutWindow.PresetMenuLabels.Length; i++)
            {
                // Copied into a loop-local so each menu item's lambda keeps its own preset;
                // capturing i would leave every item reading the final index. The labels set the
                // item count, so Presets must be at least as long.
                double nits = FlyoutWindow.Presets[i];
                menu.Items.Add(FlyoutWindow.PresetMenuLabels[i], null, (s, e) => flyout.ApplyPresetToAll(nits));
            }
            menu.Items.Add(new ToolStripSeparator());
            proItem = new ToolStripMenuItem();
            // The license is checked at click time, so the item opens the right page even if
            // UpdateProItem has not run since a license change.
            proItem.Click += (s, e) => flyout.ShowFlyout(LicenseManager.IsProLicensed() ? FlyoutWindow.Page.Hotkeys : FlyoutWindow.Page.License);
            menu.Items.Add(proItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => flyout.ExitApp());

            icon = new NotifyIcon { ContextMenuStrip = menu, Text = "Lumina" };
            icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) flyout.ToggleFromTray(); };
            UpdateProItem();
            RefreshIcon();
            icon.Visible = true;
        }

        public void UpdateProItem()
        {
            proItem.Text = LicenseManager.IsProLicensed() ? "Hotkeys…" : "Unlock Lumina Pro…";
        }

        // NotifyIcon.Text throws past 63 characters.
        public void SetTooltip(string text)
        {
            // A 70-character text becomes its first 62 characters plus the ellipsis, 63 in all.
            icon.Text = text.Length > 63 ? text.Substring(0, 62) + "…" : text;
        }

        public void Balloon(string text)
        {
            icon.ShowBalloonTip(5000, "Lumina", text, ToolTipIcon.Warning);
        }

        /// <summary>Draws a small sun, dark on a light taskbar and light on a dark one.</summary>
        public void RefreshIcon()
        {
            Color ink = Theme.TaskbarIsLight() ? Color.FromArgb(0x1B, 0x1B, 0x1B) : Color.White;
            Icon old = icon.Icon;
            using (Bitmap bmp = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush fill = new SolidBrush(ink))
            using (Pen ray = new Pen(ink, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A 12-pixel disc centred on (16,16), so its radius is 6.
                g.FillEllipse(fill, 10, 10, 12, 12);
                for (int i = 0; i < 8; i++)
                {
                    // Eight rays 45 degrees apart, each running from radius 9 to 14 around the
                    // centre, leaving a 3-pixel gap at the disc.
                    double a = i * Math.PI / 4;
                    float dx = (float)Math.Cos(a), dy = (float)Math.Sin(a);
                    g.DrawLine(ray, 16 + 9 * dx, 16 + 9 * dy, 16 + 14 * dx, 16 + 14 * dy);
                }
                // GetHicon makes a new unmanaged icon on every call.
                icon.Icon = Icon.FromHandle(bmp.GetHicon());
            }
            // The old icon is freed only after the new one is assigned, so the tray never shows a
            // destroyed handle.
            FreeIcon(old);
        }

        static void FreeIcon(Icon i)
        {
            if (i == null) return;
            NativeMethods.DestroyIcon(i.Handle);
            i.Dispose();
        }

        public void Dispose()
        {
            // Hidden before its icon handle is destroyed.
            icon.Visible = false;
            FreeIcon(icon.Icon);
            icon.Dispose();
            menu.Dispose();
        }
    }
}
