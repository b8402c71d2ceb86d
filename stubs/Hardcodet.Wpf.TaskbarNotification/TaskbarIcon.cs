// Replacement for Hardcodet.NotifyIcon.Wpf (Hardcodet.Wpf.TaskbarNotification), which no registry here
// serves: the members SolnoDex calls, over System.Windows.Forms.NotifyIcon.
// TaskbarIcon keeps no field whose type lives in PresentationCore or PresentationFramework (such values are
// held as object or Delegate), so the class also loads where only WindowsBase exists (Mono).
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public enum PopupActivationMode { LeftClick, RightClick, DoubleClick, LeftOrRightClick, LeftOrDoubleClick, MiddleClick, All }

    public class TaskbarIcon : DispatcherObject, IDisposable
    {
        private Forms.NotifyIcon notifyIcon;   // created on the first Icon set
        private System.Drawing.Icon icon;
        private string toolTipText;
        private int visibility;                // System.Windows.Visibility as int (0 = Visible)
        private object contextMenu;            // System.Windows.Controls.ContextMenu
        private object currentBalloon;         // System.Windows.Controls.Primitives.Popup
        private Delegate trayMouseDoubleClick; // System.Windows.RoutedEventHandler

        public TaskbarIcon()
        {
            // WPF's DispatcherObject creates the thread's Dispatcher; Mono's only remembers the thread,
            // so make sure the creating thread has one and the Dispatcher property is never null.
            if (Dispatcher == null) GC.KeepAlive(System.Windows.Threading.Dispatcher.CurrentDispatcher);
        }

        public object Tag { get; set; }

        public PopupActivationMode MenuActivation { get; set; } = PopupActivationMode.RightClick;

        public System.Drawing.Icon Icon
        {
            get => icon;
            set
            {
                icon = value;
                if (notifyIcon == null)
                {
                    notifyIcon = new Forms.NotifyIcon();
                    notifyIcon.MouseClick += OnNotifyIconClick;
                    notifyIcon.MouseDoubleClick += OnNotifyIconDoubleClick;
                    notifyIcon.Text = TrimToolTip(toolTipText);
                    notifyIcon.Icon = value;
                    notifyIcon.Visible = visibility == 0;
                }
                else
                {
                    notifyIcon.Icon = value;
                }
            }
        }

        public string ToolTipText
        {
            get => toolTipText;
            set
            {
                toolTipText = value;
                if (notifyIcon != null) notifyIcon.Text = TrimToolTip(value);
            }
        }

        public Visibility Visibility
        {
            get => (Visibility)visibility;
            set
            {
                visibility = (int)value;
                if (notifyIcon != null) notifyIcon.Visible = visibility == 0;
            }
        }

        public ContextMenu ContextMenu
        {
            get => (ContextMenu)contextMenu;
            set => contextMenu = value;
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add => trayMouseDoubleClick = Delegate.Combine(trayMouseDoubleClick, value);
            remove => trayMouseDoubleClick = Delegate.Remove(trayMouseDoubleClick, value);
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            Console.WriteLine(title + ": " + message);
            if (notifyIcon == null) return;
            Forms.ToolTipIcon tipIcon = symbol == BalloonIcon.Info ? Forms.ToolTipIcon.Info
                : symbol == BalloonIcon.Warning ? Forms.ToolTipIcon.Warning
                : symbol == BalloonIcon.Error ? Forms.ToolTipIcon.Error
                : Forms.ToolTipIcon.None;
            // Windows refuses empty balloon text, so a blank message becomes a single space.
            notifyIcon.ShowBalloonTip(5000, title ?? "", string.IsNullOrEmpty(message) ? " " : message, tipIcon);
        }

        /// <summary>Shows the element in a popup at the mouse; it closes after timeout ms (if given) or by
        /// CloseBalloon. The balloon itself can also close it: its Parent is the Popup.</summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();
            var popup = new Popup
            {
                Child = balloon,
                AllowsTransparency = true,
                PopupAnimation = animation,
                Placement = PlacementMode.Mouse,
                StaysOpen = true,
            };
            currentBalloon = popup;
            popup.IsOpen = true;
            if (timeout.HasValue)
            {
                var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    ClosePopup(popup);
                };
                timer.Start();
            }
        }

        /// <summary>Closes the balloon opened last by ShowCustomBalloon, if it is still open.</summary>
        public void CloseBalloon()
        {
            if (currentBalloon != null) ClosePopup((Popup)currentBalloon);
        }

        private void ClosePopup(Popup popup)
        {
            popup.IsOpen = false;
            popup.Child = null; // frees the balloon so it may be shown again
            if (currentBalloon == popup) currentBalloon = null;
        }

        private void OnNotifyIconClick(object sender, Forms.MouseEventArgs e)
        {
            PopupActivationMode mode = MenuActivation;
            bool open = mode == PopupActivationMode.All
                || (e.Button == Forms.MouseButtons.Left && (mode == PopupActivationMode.LeftClick || mode == PopupActivationMode.LeftOrRightClick || mode == PopupActivationMode.LeftOrDoubleClick))
                || (e.Button == Forms.MouseButtons.Right && (mode == PopupActivationMode.RightClick || mode == PopupActivationMode.LeftOrRightClick))
                || (e.Button == Forms.MouseButtons.Middle && mode == PopupActivationMode.MiddleClick);
            if (open) ShowContextMenu();
        }

        private void OnNotifyIconDoubleClick(object sender, Forms.MouseEventArgs e)
        {
            (trayMouseDoubleClick as RoutedEventHandler)?.Invoke(this, new RoutedEventArgs());
            if (MenuActivation == PopupActivationMode.DoubleClick || MenuActivation == PopupActivationMode.LeftOrDoubleClick)
                ShowContextMenu();
        }

        private void ShowContextMenu()
        {
            if (!(contextMenu is ContextMenu menu)) return;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
            // Without a foreground window of its own the menu would not close on a click elsewhere.
            if (PresentationSource.FromVisual(menu) is HwndSource source) SetForegroundWindow(source.Handle);
        }

        private static string TrimToolTip(string text)
        {
            // NotifyIcon.Text accepts at most 63 characters.
            if (text == null) return "";
            return text.Length > 63 ? text.Substring(0, 63) : text;
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public void Dispose()
        {
            if (currentBalloon != null) CloseBalloon();
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                notifyIcon = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
