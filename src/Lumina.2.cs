/*
 * Starts Lumina as a single instance per session, using one named auto-reset event both as the
 * instance lock and as the signal to show the flyout. A later launch only sets that event (unless
 * started with --tray) and exits. The first instance builds the WPF application, the flyout and
 * its tray controller, then starts a background thread that waits on the event and marshals
 * ShowFlyout onto the dispatcher. It runs the message loop until an explicit shutdown, and startup
 * failures are logged, shown in a message box and return exit code 1.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WinFormsApp = System.Windows.Forms.Application;
using WinFormsScreen = System.Windows.Forms.Screen;
using WinFormsControls = System.Windows.Forms;
using WpfColor = System.Windows.Media.Color;
using WpfBinding = System.Windows.Data.Binding;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfControl = System.Windows.Controls.Control;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDragEventHandler = System.Windows.DragEventHandler;
using WpfGrid = System.Windows.Controls.Grid;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using WpfMouseEventHandler = System.Windows.Input.MouseEventHandler;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPath = System.Windows.Shapes.Path;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSize = System.Windows.Size;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTransform = System.Windows.Media.Transform;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfWindowExtensions = System.Windows.Interop.WindowInteropHelper;

namespace Lumina
{
    static class Program
    {
        public const string Version = "2.2.0";
        /// <summary>
        /// The Local\ prefix scopes the event to the current user session, so only launches in the
        /// same session find each other.
        /// </summary>
        const string ShowEventName = @"Local\Lumina_SingleInstance_Show";

        [STAThread]
        public static int Main(string[] args)
        {
            // The match ignores case, so --TRAY also starts hidden in the tray without showing the
            // flyout.
            bool background = args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
            // Logging is on with --debug or when LUMINA_DEBUG is exactly "1"; a value such as
            // "true" leaves it off.
            Log.Enabled = args.Any(a => string.Equals(a, "--debug", StringComparison.OrdinalIgnoreCase))
                          || Environment.GetEnvironmentVariable("LUMINA_DEBUG") == "1";
            Log.Write("Lumina " + Version + " starting" + (background ? " (tray)" : ""));
            // Covers exceptions raised outside the dispatcher, such as on worker threads, so they
            // still reach the log.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Crash(e.ExceptionObject);
            // The |= adds TLS 1.2 to the enabled protocols instead of replacing them, and any
            // failure is ignored so startup continues.
            try { System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            bool createdNew;
            // createdNew is true only in the process that created the event; it starts
            // unsignalled, so the listener waits until a later launch sets it.
            var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out createdNew);
            if (!createdNew)
            {
                // Already running — the user wants the flyout: wake it up. Autostart instances don't steal focus.
                if (!background) showEvent.Set();
                showEvent.Dispose();
                return 0;
            }

            try
            {
                WpfApplication app = new WpfApplication();
                // The app keeps running when the flyout is hidden, so exiting needs an explicit
                // Shutdown call.
                app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                // Marking the exception handled after logging keeps the UI thread running instead
                // of ending the process.
                app.DispatcherUnhandledException += (s, e) => { Log.Crash(e.Exception); e.Handled = true; };
                FlyoutWindow flyout = new FlyoutWindow();
                TrayController tray = new TrayController(flyout);
                // The tray needs the flyout in its constructor, so the flyout is created first and
                // given the tray afterwards.
                flyout.AttachTray(tray);
                Startup.MigrateLegacy();
                LicenseManager.RevalidateInBackground(); // re-verify in the background
                Thread listener = new Thread(() =>
                {
                    while (true)
                    {
                        // Because the event auto-resets, each Set from another launch releases
                        // exactly one wait and one show.
                        showEvent.WaitOne();
                        // The flyout belongs to the UI thread, so the call is queued on its
                        // dispatcher rather than made here.
                        app.Dispatcher.BeginInvoke((Action)(() => flyout.ShowFlyout()));
                    }
                });
                // A background thread lets the process exit while this loop is still blocked in
                // WaitOne.
                listener.IsBackground = true;
                listener.Name = "Lumina.SingleInstance";
                listener.Start();
                // The snapshot tour needs both logging on and LUMINA_SNAPSHOTS set to "1", and it
                // replaces the initial show.
                if (Log.Enabled && Environment.GetEnvironmentVariable("LUMINA_SNAPSHOTS") == "1")
                    flyout.RunSnapshotTour();
                else if (!background)
                    flyout.ShowFlyout();
                // Run blocks until shutdown, and the open event handle keeps the single-instance
                // claim for that whole time.
                app.Run();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Crash(ex);
                WinFormsControls.MessageBox.Show("Lumina couldn't start: " + ex.Message, "Lumina",
                    WinFormsControls.MessageBoxButtons.OK, WinFormsControls.MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    /// <summary>
    /// Explicit values keep each member's number fixed even if members are reordered.
    /// </summary>
    internal enum HotkeyTarget
    {
        AllDisplays = 0,
        ActiveDisplay = 1,
    }
}
