/*
 * Shows an icon in the Windows notification area through Shell_NotifyIcon and turns the shell's
 * callback messages into .NET events. A hidden NotifyIconNativeWindow owns the hWnd given to the
 * shell and forwards every message it gets to the component's private WndProc. Callback messages
 * numbered WM_TRAYMOUSEMESSAGE go to OnPopupEventProc, which maps each mouse or balloon code to an
 * On... method; that method invokes the delegate stored in eventDict under the matching MouseEvent
 * key. UpdateIcon adds, modifies or deletes the icon, and the Icon, Text and Visible setters, the
 * constructor, TaskbarCreated handling and Dispose all go through it. The added flag records
 * whether the shell holds the icon, and ShowBalloonTip acts only while it is true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using dalnenix.lc.utils;

namespace dalnenix.lc.ui.control
{
    public class TrayIconComponent : Component
    {
        /// <summary>
        /// Shared by all instances; the constructor pre-increments it, so the first instance gets
        /// id 1 and each later one the next integer.
        /// </summary>
        private static int nextId = 0;
        /// <summary>
        /// Registered once when the type is initialized. The value is fixed only at run time, so
        /// WndProc matches it in its default branch rather than with a case label.
        /// </summary>
        private static int WM_TASKBARCREATED = RegisterWindowMessage("TaskbarCreated");

        /// <summary>
        /// Keys of eventDict. Each public event's add and remove accessors store their handler
        /// under exactly one of these members.
        /// </summary>
        protected enum MouseEvent
        {
            EVENT_BALLOONTIPCLICKED,
            EVENT_BALLOONTIPCLOSED,
            EVENT_BALLOONTIPSHOWN,
            EVENT_CLICK,
            EVENT_DOUBLECLICK,
            EVENT_MOUSECLICK,
            EVENT_MOUSEDOUBLECLICK,
            EVENT_MOUSEDOWN,
            EVENT_MOUSEMOVE,
            EVENT_MOUSEUP,
            EVENT_POPUPOPEN,
            EVENT_POPUPCLOSE
        }

        /// <summary>
        /// The implicit values 0 to 4 are what the shell receives as the command, so the members
        /// must keep this order.
        /// </summary>
        protected enum TrayIconCmd
        {
            NIM_ADD,
            NIM_MODIFY,
            NIM_DELETE,
            NIM_SETFOCUS,
            NIM_SETVERSION
        }

        /// <summary>
        /// Bits OR'd into NOTIFYICONDATA.uFlags; they tell the shell which fields of the request it
        /// should read.
        /// </summary>
        [Flags]
        protected enum TrayIconFlags
        {
            NIF_MESSAGE = 1,
            NIF_ICON = 2,
            NIF_TIP = 4,
            NIF_STATE = 8,
            NIF_INFO = 0x10,
            NIF_GUID = 0x20,
            NIF_REALTIME = 0x40,
            NIF_SHOWTIP = 0x80
        }

        /// <summary>
        /// The values 0 to 3 name a single balloon icon kind and are assigned, not combined.
        /// ShowBalloonTip maps each ToolTipIcon onto one of them.
        /// </summary>
        [Flags]
        protected enum TrayBalloonFlags
        {
            NIIF_NONE = 0,
            NIIF_INFO = 1,
            NIIF_WARNING = 2,
            NIIF_ERROR = 3,
            NIIF_USER = 4,
            NIIF_NOSOUND = 0x10,
            NIIF_LARGE_ICON = 0x20,
            NIIF_RESPECT_QUIET_TIME = 0x80
        }

        /// <summary>
        /// Declared as a class, so it is passed to Shell_NotifyIcon by reference. The field order
        /// and the fixed string lengths of 0x80, 0x100 and 0x40 characters set the layout and the
        /// size written into cbSize; moving or resizing a field shifts every later offset the shell
        /// reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        protected class NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x80)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x100)]
            public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x40)]
            public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        #region NotifyIconNativeWindow
        /// <summary>
        /// The hidden window whose handle becomes hWnd in every request. The shell posts callbacks
        /// to it, and it passes them back to the owning component.
        /// </summary>
        private class NotifyIconNativeWindow : NativeWindow
        {
            internal TrayIconComponent reference;
            /// <summary>
            /// Keeps the component reachable while its icon is shown, so it is not collected while
            /// the shell can still post callbacks to its window.
            /// </summary>
            private GCHandle rootRef;
            internal NotifyIconNativeWindow(TrayIconComponent component)
            {
                this.reference = component;
            }

            /// <summary>
            /// The finalizer runs on a different thread than the window's. PostMessage only queues
            /// message 0x10 (WM_CLOSE) to the window's thread and does not wait for it.
            /// </summary>
            ~NotifyIconNativeWindow()
            {
                if (this.Handle != IntPtr.Zero)
                {
                    PostMessage(new HandleRef(this, this.Handle), 0x10, IntPtr.Zero, IntPtr.Zero);
                }
            }

            /// <summary>
            /// UpdateIcon calls this with its showIconInTray value. The IsAllocated checks mean
            /// repeated calls with true allocate only one handle, and a call with false frees it
            /// only if it exists.
            /// </summary>
            public void LockReference(bool locked)
            {
                if (locked)
                {
                    if (!this.rootRef.IsAllocated)
                    {
                        this.rootRef = GCHandle.Alloc(this.reference, GCHandleType.Normal);
                    }
                }
                else if (this.rootRef.IsAllocated)
                {
                    this.rootRef.Free();
                }
            }

            /// <summary>
            /// Sends exceptions thrown while handling a message to Application.OnThreadException,
            /// where Application.ThreadException subscribers receive them.
            /// </summary>
            protected override void OnThreadException(Exception e)
            {
                Application.OnThreadException(e);
            }

            /// <summary>
            /// Hands every message to the component. The component calls DefWndProc itself only for
            /// the cases that need it.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                this.reference.WndProc(ref m);
            }
        }
        #endregion

        #region Const-Define
        /// <summary>
        /// The NIN_* codes, like the WM_* mouse codes below, arrive in the low word of the callback
        /// message's lParam and are matched in OnPopupEventProc.
        /// </summary>
        protected const int NIN_BALLOONHIDE = 0x403;
        protected const int NIN_BALLOONSHOW = 0x402;
        protected const int NIN_BALLOONTIMEOUT = 0x404;
        protected const int NIN_BALLOONUSERCLICK = 0x405;
        protected const int NIN_POPUPCLOSE = 0x407;
        protected const int NIN_POPUPOPEN = 0x406;
        protected const int WM_LBUTTONDBLCLK = 0x203;
        protected const int WM_LBUTTONDOWN = 0x201;
        protected const int WM_LBUTTONUP = 0x202;
        protected const int WM_MBUTTONDBLCLK = 0x209;
        protected const int WM_MBUTTONDOWN = 0x207;
        protected const int WM_MBUTTONUP = 0x208;
        protected const int WM_MOUSEMOVE = 0x200;
        protected const int WM_RBUTTONDBLCLK = 0x206;
        protected const int WM_RBUTTONDOWN = 0x204;
        protected const int WM_RBUTTONUP = 0x205;
        /// <summary>
        /// Sent to the shell as uCallbackMessage in every UpdateIcon request. The shell posts
        /// callbacks under this id, and WndProc sends them to OnPopupEventProc.
        /// </summary>
        private const int WM_TRAYMOUSEMESSAGE = 0x800;
        protected const int WM_USER = 0x400;
        protected const int MESSAGE_BEGIN = 0x10000;
        /// <summary>
        /// Becomes true only after NIM_ADD returns 1. It returns to false on NIM_DELETE or when the
        /// taskbar is recreated, and it decides between the add and modify paths in UpdateIcon.
        /// </summary>
        private bool added;
        private ToolTipIcon balloonIcon;
        private string balloonText;
        private string balloonTitle;
        /// <summary>
        /// WmMouseDown sets this on a left double-click. The next WmMouseUp reads and clears it, so
        /// that release does not also raise Click and MouseClick.
        /// </summary>
        private bool doubleClick;
        /// <summary>
        /// Holds one combined delegate per event. A missing key means the event has no subscribers.
        /// </summary>
        private IDictionary<MouseEvent, Delegate> eventDict;
        private bool isDisposed;

        private NotifyIconNativeWindow window;
        /// <summary>
        /// The uID sent to the shell. It also becomes the last GUID group for every instance after
        /// the first.
        /// </summary>
        private int id;
        private Guid guid;
        /// <summary>
        /// The lock that serializes UpdateIcon, so concurrent setters cannot interleave their shell
        /// requests.
        /// </summary>
        private object syncObj;
        private string text;
        private object userData;
        private System.Drawing.Icon icon;
        private bool visible;
        #endregion

        #region Window API
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern int RegisterWindowMessage(string msg);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern bool PostMessage(HandleRef hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern int Shell_NotifyIcon(TrayIconCmd message, NOTIFYICONDATA pnid);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern bool GetCursorPos(ref Point lpPoint);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        protected static extern int GetLastError();
        #endregion

        #region Properties & Events

        /// <summary>
        /// balloon tip - icon
        /// </summary>
        public ToolTipIcon BalloonIcon
        {
            get
            {
                return this.balloonIcon;
            }
            // Only stores the value; no shell call is made. ShowBalloonTip(int) reads it on its
            // next call.
            set
            {
                // Accepts 0 to 3, the values of ToolTipIcon from None through Error. For example,
                // 4 throws InvalidEnumArgumentException.
                if (!IsEnumValid((int)value, 0, 3))
                {
                    throw new InvalidEnumArgumentException("value", (int)value, typeof(ToolTipIcon));
                }
                if (value != this.balloonIcon)
                {
                    this.balloonIcon = value;
                }
            }
        }

        /// <summary>
        /// balloon tip - text
        /// </summary>
        public string BalloonText
        {
            get
            {
                return this.balloonText;
            }
            // Stored only. ShowBalloonTip(int) uses it and throws if it is still empty.
            set
            {
                if (value != this.balloonText)
                {
                    this.balloonText = value;
                }
            }
        }

        /// <summary>
        /// balloon tip - title
        /// </summary>
        public string BalloonTitle
        {
            get
            {
                return this.balloonTitle;
            }
            set
            {
                if (value != this.balloonTitle)
                {
                    this.balloonTitle = value;
                }
            }
        }
        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event EventHandler BalloonTipClicked
        {
            add { AddHandler(MouseEvent.EVENT_BALLOONTIPCLICKED, value); }
            remove { RemoveHandler(MouseEvent.EVENT_BALLOONTIPCLICKED, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event EventHandler BalloonTipClosed
        {
            add { AddHandler(MouseEvent.EVENT_BALLOONTIPCLOSED, value); }
            remove { RemoveHandler(MouseEvent.EVENT_BALLOONTIPCLOSED, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event EventHandler BalloonTipShown
        {
            add { AddHandler(MouseEvent.EVENT_BALLOONTIPSHOWN, value); }
            remove { RemoveHandler(MouseEvent.EVENT_BALLOONTIPSHOWN, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event EventHandler Click
        {
            // Raised from WmMouseUp for left, right or middle release, with a MouseEventArgs
            // passed as EventArgs, unless a left double-click came just before that release.
            add { AddHandler(MouseEvent.EVENT_CLICK, value); }
            remove { RemoveHandler(MouseEvent.EVENT_CLICK, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event EventHandler DoubleClick
        {
            // Raised only for a left double-click, from WmMouseDown, and before MouseDoubleClick
            // and MouseDown.
            add { AddHandler(MouseEvent.EVENT_DOUBLECLICK, value); }
            remove { RemoveHandler(MouseEvent.EVENT_DOUBLECLICK, value); }
        }

        /// <summary>
        /// icon showed on tray
        /// </summary>
        public Icon Icon
        {
            get
            {
                return this.icon;
            }
            // Passes the current visibility. A new icon on a hidden component makes no shell call.
            // When visible, the icon is added if it is not yet added, otherwise modified. Setting
            // null while visible and added takes the delete branch of UpdateIcon, which removes
            // the icon from the tray.
            set
            {
                if (this.icon != value)
                {
                    this.icon = value;
                    this.UpdateIcon(this.visible);
                }
            }
        }
        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event MouseEventHandler MouseClick
        {
            add { AddHandler(MouseEvent.EVENT_MOUSECLICK, value); }
            remove { RemoveHandler(MouseEvent.EVENT_MOUSECLICK, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event MouseEventHandler MouseDoubleClick
        {
            add { AddHandler(MouseEvent.EVENT_MOUSEDOUBLECLICK, value); }
            remove { RemoveHandler(MouseEvent.EVENT_MOUSEDOUBLECLICK, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event MouseEventHandler MouseDown
        {
            add { AddHandler(MouseEvent.EVENT_MOUSEDOWN, value); }
            remove { RemoveHandler(MouseEvent.EVENT_MOUSEDOWN, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event MouseEventHandler MouseMove
        {
            add { AddHandler(MouseEvent.EVENT_MOUSEMOVE, value); }
            remove { RemoveHandler(MouseEvent.EVENT_MOUSEMOVE, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event MouseEventHandler MouseUp
        {
            add { AddHandler(MouseEvent.EVENT_MOUSEUP, value); }
            remove { RemoveHandler(MouseEvent.EVENT_MOUSEUP, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event EventHandler PopupOpen
        {
            add { AddHandler(MouseEvent.EVENT_POPUPOPEN, value); }
            remove { RemoveHandler(MouseEvent.EVENT_POPUPOPEN, value); }
        }

        /// <summary>
        /// on event dict - add and remove handler
        /// </summary>
        public event EventHandler PopupClose
        {
            add { AddHandler(MouseEvent.EVENT_POPUPCLOSE, value); }
            remove { RemoveHandler(MouseEvent.EVENT_POPUPCLOSE, value); }
        }

        /// <summary>
        /// Caller-owned data; the component stores it and never reads it.
        /// </summary>
        public object Tag
        {
            get
            {
                return this.userData;
            }
            set
            {
                this.userData = value;
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            // Null becomes an empty string. The limit is 63 characters, so a 64-character value
            // throws. Before the icon is added, the text is only stored, and the next add sends
            // it.
            set
            {
                if (value == null)
                {
                    value = string.Empty;
                }
                if ((value != null) && !value.Equals(this.text))
                {
                    if ((value != null) && (value.Length > 0x3f))
                    {
                        throw new ArgumentOutOfRangeException("Text", value, "TrayIcon_TextTooLong");
                    }
                    this.text = value;
                    if (this.added)
                    {
                        this.UpdateIcon(true);
                    }
                }
            }
        }

        public bool Visible
        {
            get
            {
                return this.visible;
            }
            // UpdateIcon receives the new value before the field changes, so it acts on the
            // requested state.
            set
            {
                if (this.visible != value)
                {
                    this.UpdateIcon(value);
                    this.visible = value;
                }
            }
        }

        /// <summary>
        /// Zero until UpdateIcon (when showing) or ShowBalloonTip creates the window.
        /// </summary>
        public IntPtr EventWndHandle { get { return this.window.Handle; } }

        /// <summary>
        /// The remainder by 0x10000 keeps the low 16 bits of lParam and drops the high word. For
        /// example, lParam 0x00010202 gives 0x202, which is WM_LBUTTONUP.
        /// </summary>
        protected void OnPopupEventProc(ref Message msg)
        {
            switch ((int)(msg.LParam.ToInt64() % 0x10000L))
            {
                case WM_MOUSEMOVE:
                    this.WmMouseMove(ref msg);
                    return;

                case WM_LBUTTONDOWN:
                    this.WmMouseDown(ref msg, MouseButtons.Left, 1);
                    return;

                case WM_LBUTTONUP:
                    this.WmMouseUp(ref msg, MouseButtons.Left);
                    return;

                case WM_LBUTTONDBLCLK:
                    this.WmMouseDown(ref msg, MouseButtons.Left, 2);
                    return;

                case WM_RBUTTONDOWN:
                    this.WmMouseDown(ref msg, MouseButtons.Right, 1);
                    return;

                case WM_RBUTTONUP:
                    this.WmMouseUp(ref msg, MouseButtons.Right);
                    return;

                case WM_RBUTTONDBLCLK:
                    this.WmMouseDown(ref msg, MouseButtons.Right, 2);
                    return;

                case WM_MBUTTONDOWN:
                    this.WmMouseDown(ref msg, MouseButtons.Middle, 1);
                    return;

                case WM_MBUTTONUP:
                    this.WmMouseUp(ref msg, MouseButtons.Middle);
                    return;

                case WM_MBUTTONDBLCLK:
                    this.WmMouseDown(ref msg, MouseButtons.Middle, 2);
                    return;

                case NIN_BALLOONSHOW:
                    this.OnBalloonTipShown();
                    return;

                // Hidden and timed-out balloons both raise BalloonTipClosed, so handlers cannot
                // tell the two apart.
                case NIN_BALLOONHIDE:
                    this.OnBalloonTipHidden();
                    return;

                case NIN_BALLOONTIMEOUT:
                    this.OnBalloonTipHidden();
                    return;

                case NIN_BALLOONUSERCLICK:
                    this.OnBalloonTipClicked();
                    return;

                case NIN_POPUPOPEN:
                    this.OnPopupOpened();
                    return;

                case NIN_POPUPCLOSE:
                    this.OnPopupClosed();
                    return;
            }
            // Reached only for codes no case matches. It logs the message id and the full lParam.
            LogManagement.Trace("MsgID: {0:x4}, EventID: {1:x4}", msg.Msg, msg.LParam.ToInt64());
        }

        /// <summary>
        /// Like each On... method below, it invokes the stored combined delegate only when its key
        /// exists. The cast must match the delegate type that the event's add accessor stored.
        /// </summary>
        private void OnBalloonTipClicked()
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_BALLOONTIPCLICKED))
            {
                var handler = (EventHandler)this.eventDict[MouseEvent.EVENT_BALLOONTIPCLICKED];
                handler(this, EventArgs.Empty);
            }
        }

        private void OnBalloonTipHidden()
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_BALLOONTIPCLOSED))
            {
                var handler = (EventHandler)this.eventDict[MouseEvent.EVENT_BALLOONTIPCLOSED];
                handler(this, EventArgs.Empty);
            }
        }

        private void OnBalloonTipShown()
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_BALLOONTIPSHOWN))
            {
                var handler = (EventHandler)this.eventDict[MouseEvent.EVENT_BALLOONTIPSHOWN];
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// WmMouseUp passes a MouseEventArgs here, typed as EventArgs, so Click handlers can cast
        /// it to read the button and position.
        /// </summary>
        private void OnClick(EventArgs e)
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_CLICK))
            {
                var handler = (EventHandler)this.eventDict[MouseEvent.EVENT_CLICK];
                handler(this, e);
            }
        }

        private void OnDoubleClick(EventArgs e)
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_DOUBLECLICK))
            {
                var handler = (EventHandler)this.eventDict[MouseEvent.EVENT_DOUBLECLICK];
                handler(this, e);
            }
        }
        /// <summary>
        /// MouseClick's add accessor stores MouseEventHandler delegates, which is why this cast
        /// succeeds.
        /// </summary>
        private void OnMouseClick(MouseEventArgs e)
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_MOUSECLICK))
            {
                var handler = (MouseEventHandler)this.eventDict[MouseEvent.EVENT_MOUSECLICK];
                handler(this, e);
            }
        }

        private void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_MOUSEDOUBLECLICK))
            {
                var handler = (MouseEventHandler)this.eventDict[MouseEvent.EVENT_MOUSEDOUBLECLICK];
                handler(this, e);
            }
        }
        private void OnMouseDown(MouseEventArgs e)
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_MOUSEDOWN))
            {
                var handler = (MouseEventHandler)this.eventDict[MouseEvent.EVENT_MOUSEDOWN];
                handler(this, e);
            }
        }

        private void OnMouseMove(MouseEventArgs e)
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_MOUSEMOVE))
            {
                var handler = (MouseEventHandler)this.eventDict[MouseEvent.EVENT_MOUSEMOVE];
                handler(this, e);
            }
        }

        private void OnMouseUp(MouseEventArgs e)
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_MOUSEUP))
            {
                var handler = (MouseEventHandler)this.eventDict[MouseEvent.EVENT_MOUSEUP];
                handler(this, e);
            }
        }
        private void OnPopupOpened()
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_POPUPOPEN))
            {
                var handler = (EventHandler)eventDict[MouseEvent.EVENT_POPUPOPEN];
                handler(this, EventArgs.Empty);
            }
        }

        private void OnPopupClosed()
        {
            if (this.eventDict.ContainsKey(MouseEvent.EVENT_POPUPCLOSE))
            {
                var handler = (EventHandler)this.eventDict[MouseEvent.EVENT_POPUPCLOSE];
                handler(this, EventArgs.Empty);
            }
        }
        #endregion

        #region C-Tor & D-Tor
        public TrayIconComponent()
        {
            this.syncObj = new object();
            // The first instance uses this GUID. Because each request sets NIF_GUID, the shell
            // identifies the icon by this GUID rather than by hWnd and uID.
            this.guid = new Guid(NorvaVio.App.GUID);
            this.text = "";
            this.balloonText = "";
            this.balloonTitle = "";
            // Taken from the shared counter; see nextId for the numbering.
            this.id = ++nextId;
            // A later instance puts its uID in the GUID's last group, so no two instances address
            // the same shell icon.
            if (this.id > 1)
            {
                // A GUID string has the form 8-4-4-4-12. The first 24 characters run through the
                // fourth hyphen, and "X12" pads the id to 12 hex digits. For example, id 2 makes
                // the last group 000000000002.
                this.guid = new Guid(this.guid.ToString().Substring(0, 24) + this.id.ToString("X12"));
            }
            this.isDisposed = false;
            this.eventDict = new Dictionary<MouseEvent, Delegate>();
            this.window = new NotifyIconNativeWindow(this);

            // Here visible and added are both false, so this neither creates the window nor calls
            // the shell. The icon first appears once Visible is true and an Icon is set.
            this.UpdateIcon(this.visible);
        }

        /// <summary>
        /// Adding the component to the container means disposing the container also disposes this
        /// component.
        /// </summary>
        public TrayIconComponent(IContainer container)
            : this()
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            container.Add(this);
        }

        /// <summary>
        /// After the first call, isDisposed makes further calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }
            this.Dispose(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                LogManagement.Info("Release tray icon's resource.");
                // Removes the icon from the tray, frees the GCHandle and destroys the hidden
                // window.
                this.UpdateIcon(false);
                // If the window then receives WM_DESTROY, WndProc calls UpdateIcon(false) again.
                // By then added is false, so no second shell request is made.
                this.window.DestroyHandle();
            }
            else if ((this.window != null) && (this.window.Handle != IntPtr.Zero))
            {
                LogManagement.Info("Destroy tray icon's windows handle.");
                PostMessage(new HandleRef(this.window, this.window.Handle), 0x10, IntPtr.Zero, IntPtr.Zero);
                this.window.ReleaseHandle();
            }
            this.isDisposed = true;
            base.Dispose(disposing);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Uses the stored BalloonTitle, BalloonText and BalloonIcon. BalloonText starts empty, so
        /// this throws ArgumentException until it is set.
        /// </summary>
        public void ShowBalloonTip(int timeout)
        {
            this.ShowBalloonTip(timeout, this.balloonTitle, this.balloonText, this.balloonIcon);
        }

        /// <summary>
        /// Arguments are checked in order: timeout, then text, then icon. After they pass, the call
        /// does nothing unless the icon is added and the component is not in design mode.
        /// </summary>
        public void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
        {
            if (timeout < 0)
            {
                throw new ArgumentOutOfRangeException("timeout", "InvalidArgument");
            }
            if (string.IsNullOrEmpty(tipText))
            {
                throw new ArgumentException("NotifyIconEmptyOrNullTipText");
            }
            if (!IsEnumValid((int)tipIcon, 0, 3))
            {
                throw new InvalidEnumArgumentException("tipIcon", (int)tipIcon, typeof(ToolTipIcon));
            }
            if (this.added && !this.DesignMode)
            {
                var pnid = new NOTIFYICONDATA();
                if (this.window.Handle == IntPtr.Zero)
                {
                    this.window.CreateHandle(new CreateParams());
                }
                // cbSize tells the shell which layout is passed, as in UpdateIcon.
                pnid.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                pnid.hWnd = this.window.Handle;
                pnid.uID = this.id;
                // Only the balloon fields change, and the icon is addressed by its GUID.
                pnid.uFlags = (int)TrayIconFlags.NIF_INFO;
                pnid.uFlags |= (int)TrayIconFlags.NIF_GUID;
                pnid.guidItem = this.guid;
                // The timeout goes into the union field that UpdateIcon uses for the version
                // during NIM_SETVERSION.
                pnid.uTimeoutOrVersion = timeout;
                pnid.szInfoTitle = tipTitle;
                pnid.szInfo = tipText;
                // tipIcon has already been checked to lie in 0 to 3, so exactly one case matches.
                switch (tipIcon)
                {
                    case ToolTipIcon.None:
                        pnid.dwInfoFlags = (int)TrayBalloonFlags.NIIF_NONE;
                        break;

                    case ToolTipIcon.Info:
                        pnid.dwInfoFlags = (int)TrayBalloonFlags.NIIF_INFO;
                        break;

                    case ToolTipIcon.Warning:
                        pnid.dwInfoFlags = (int)TrayBalloonFlags.NIIF_WARNING;
                        break;

                    case ToolTipIcon.Error:
                        pnid.dwInfoFlags = (int)TrayBalloonFlags.NIIF_ERROR;
                        break;
                }
                // The return value is ignored, so a failed request raises no error here.
                Shell_NotifyIcon(TrayIconCmd.NIM_MODIFY, pnid);
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Both bounds are inclusive. With the range 0 to 3, a value of 3 passes and 4 fails.
        /// </summary>
        protected static bool IsEnumValid(int value, int minValue, int maxValue)
        {
            return ((value >= minValue) && (value <= maxValue));
        }

        /// <summary>
        /// on event dict - add handler
        /// </summary>
        protected void AddHandler(TrayIconComponent.MouseEvent mouseEvent, Delegate handler)
        {
            if (eventDict.ContainsKey(mouseEvent))
            {
                // Combine appends the new handler after the earlier ones, so adding the same
                // handler twice makes it run twice per event.
                eventDict[mouseEvent] = Delegate.Combine(eventDict[mouseEvent], handler);
            }
            else
            {
                eventDict[mouseEvent] = handler;
            }
        }

        /// <summary>
        /// on event dict - remove handler
        /// </summary>
        protected void RemoveHandler(TrayIconComponent.MouseEvent mouseEvent, Delegate handler)
        {
            if (eventDict.ContainsKey(mouseEvent))
            {
                // Remove takes off the last matching entry. A key that was never added is left
                // untouched.
                eventDict[mouseEvent] = Delegate.Remove(eventDict[mouseEvent], handler);
                // Removing the last handler leaves null, so the event is dropped from the dict.
                if (eventDict[mouseEvent] == null)
                    eventDict.Remove(mouseEvent);
            }
        }

        /// <summary>
        /// Reset Icon on tray
        /// </summary>
        private void UpdateIcon(bool showIconInTray)
        {
            lock (syncObj)
            {
                if (!this.DesignMode)
                {

                    // Pins the component while showing and releases it when hiding, before any
                    // shell call is made.
                    this.window.LockReference(showIconInTray);
                    // Every request sets the callback message and addresses the icon by GUID, so
                    // add, modify and delete all name the same shell icon.
                    var data = new NOTIFYICONDATA
                    {
                        uCallbackMessage = TrayIconComponent.WM_TRAYMOUSEMESSAGE,
                        uFlags = (int)TrayIconFlags.NIF_MESSAGE
                    };
                    data.uFlags |= (int)TrayIconFlags.NIF_GUID;
                    data.guidItem = this.guid;

                    // The window is created only when showing. A hide request on a component whose
                    // window was never created sends hWnd zero.
                    if (showIconInTray && this.window.Handle == IntPtr.Zero)
                    {
                        this.window.CreateHandle(new CreateParams());
                    }
                    data.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                    data.hWnd = this.window.Handle;
                    data.uID = this.id;
                    data.hIcon = IntPtr.Zero;
                    // NIF_ICON is set only with a real icon. Otherwise hIcon stays zero and the
                    // shell is not told to read it.
                    if (this.icon != null)
                    {
                        data.uFlags |= (int)TrayIconFlags.NIF_ICON;
                        data.hIcon = this.icon.Handle;
                    }
                    data.szTip = null;
                    // NIF_TIP is set only for non-empty text, and szTip holds at most the 63
                    // characters the Text setter allows.
                    if (!string.IsNullOrEmpty(this.text))
                    {
                        data.uFlags |= (int)TrayIconFlags.NIF_TIP;
                        data.szTip = this.text;
                    }

                    // When showing with an icon, the code adds the icon if it is not added and
                    // modifies it if it is. Otherwise it deletes the icon if it is added, and in
                    // any other case no request is made.
                    if (showIconInTray && this.icon != null)
                    {
                        if (!this.added)
                        {
                            // Clears any icon the shell still holds under this GUID, so the
                            // following NIM_ADD does not meet an existing one. Its result is
                            // overwritten unread.
                            int result = Shell_NotifyIcon(TrayIconCmd.NIM_DELETE, data);
                            result = Shell_NotifyIcon(TrayIconCmd.NIM_ADD, data);
                            // A return of 1 is treated as success. Any other value leaves added
                            // false, so the next show request tries the delete and add again.
                            if (result == 1)
                            {
                                this.added = true;
                                LogManagement.Info("No. {0} create tray icon(GUID:{1}) successfully. 0X{2:X6}", id, guid.ToString(), GetLastError());
                                // Requests version 4 callback behavior through the union field.
                                // OnPopupEventProc relies on the event code being in the low word
                                // of lParam.
                                data.uTimeoutOrVersion = 4;
                                Shell_NotifyIcon(TrayIconCmd.NIM_SETVERSION, data);
                            }
                            else
                            {
                                LogManagement.Warning("No. {0} create tray icon(GUID:{1}) failed, last error:0X{2:X6}.", id, guid.ToString(), GetLastError());
                            }
                        }
                        else
                        {
                            Shell_NotifyIcon(TrayIconCmd.NIM_MODIFY, data);
                        }
                    }
                    else if (this.added)
                    {
                        // Also reached when the icon is set to null while shown, not only on hide
                        // or dispose.
                        LogManagement.Info("No. {0} remove tray icon(GUID:{1}) successfully.", id, guid.ToString());
                        Shell_NotifyIcon(TrayIconCmd.NIM_DELETE, data);
                        this.added = false;
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        private void WmDrawItemMenuItem(ref Message m)
        {
        }

        private void WmInitMenuPopup(ref Message msg)
        { }

        private void WmMeasureMenuItem(ref Message m)
        {
        }

        /// <summary>
        /// GetCursorPos fills in screen coordinates. For example, a left double-click arrives as
        /// down, up, double-click, up: the first up raises Click, the double-click raises
        /// DoubleClick, MouseDoubleClick and then MouseDown with clicks 2, and the last up skips
        /// Click and clears the flag.
        /// </summary>
        private void WmMouseDown(ref Message m, MouseButtons button, int clicks)
        {
            var mousePos = System.Drawing.Point.Empty;
            TrayIconComponent.GetCursorPos(ref mousePos);
            // Right and middle double-clicks raise only MouseDown with clicks 2, not DoubleClick.
            if ((clicks == 2) && (button == MouseButtons.Left))
            {
                OnDoubleClick(new MouseEventArgs(button, clicks, mousePos.X, mousePos.Y, 0));
                OnMouseDoubleClick(new MouseEventArgs(button, clicks, mousePos.X, mousePos.Y, 0));
                doubleClick = true;
            }
            OnMouseDown(new MouseEventArgs(button, clicks, mousePos.X, mousePos.Y, 0));
        }

        private void WmMouseMove(ref Message m)
        {
            // Passes the buttons currently held, but the position is always 0,0 and is not read
            // from the cursor as in down and up.
            OnMouseMove(new MouseEventArgs(Control.MouseButtons, 0, 0, 0, 0));
        }

        private void WmMouseUp(ref Message m, MouseButtons button)
        {
            var mousePos = System.Drawing.Point.Empty;
            TrayIconComponent.GetCursorPos(ref mousePos);
            // Every up event reports clicks 0, including the Click and MouseClick it raises.
            int clicks = 0;
            OnMouseUp(new MouseEventArgs(button, clicks, mousePos.X, mousePos.Y, 0));
            if (!doubleClick)
            {
                OnClick(new MouseEventArgs(button, clicks, mousePos.X, mousePos.Y, 0));
                OnMouseClick(new MouseEventArgs(button, clicks, mousePos.X, mousePos.Y, 0));
            }
            doubleClick = false;
        }

        /// <summary>
        /// The new taskbar holds none of the old icons. Resetting added makes UpdateIcon take the
        /// delete-then-add path again when the icon is visible and set.
        /// </summary>
        private void WmTaskbarCreated(ref Message m)
        {
            LogManagement.Debug("Reset tray icon creation flag as false.");
            this.added = false;
            this.UpdateIcon(this.visible);
        }

        private void WndProc(ref Message msg)
        {
            switch (msg.Msg)
            {
                case TrayIconComponent.WM_TRAYMOUSEMESSAGE:
                    this.OnPopupEventProc(ref msg);
                    break;

                // Removes the icon and frees the GCHandle. This message is not passed to
                // DefWndProc.
                case 2:     //WM_DESTROY
                    this.UpdateIcon(false);
                    break;

                case 273:   //WM_COMMAND
                    // Only WM_COMMAND messages with a non-zero lParam reach DefWndProc; the rest
                    // are dropped here.
                    if (IntPtr.Zero != msg.LParam)
                    {
                        this.window.DefWndProc(ref msg);
                    }
                    break;

                case 279:   //WM_INITMENUPOPUP
                    this.WmInitMenuPopup(ref msg);
                    break;

                case 43:    //WM_DRAWITEM
                    if (msg.WParam == IntPtr.Zero)
                    {
                        this.WmDrawItemMenuItem(ref msg);
                    }
                    break;

                case 44:    //WM_MEASUREITEM
                    if (msg.WParam == IntPtr.Zero)
                    {
                        this.WmMeasureMenuItem(ref msg);
                    }
                    break;

                default:
                    // The message is handled and then still passed to DefWndProc, like every other
                    // message in this branch.
                    if (msg.Msg == TrayIconComponent.WM_TASKBARCREATED)
                    {
                        WmTaskbarCreated(ref msg);
                    }
                    this.window.DefWndProc(ref msg);
                    break;
            }
        }
        #endregion
    }
}
