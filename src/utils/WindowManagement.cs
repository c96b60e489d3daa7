using System;
using System.Collections.Generic;
using System.Windows;
using dalnenix.lc.ui;

namespace dalnenix.lc.utils
{
    /// <summary>
    /// Keeps at most one open window a type. A window that closes is forgotten, so the next
    /// CreateOrOpen of its type creates a new one.
    /// </summary>
    static class WindowManagement
    {
        private static readonly IDictionary<Type, Window> windows = new Dictionary<Type, Window>();

        public static Window CreateOrOpen(Type type)
        {
            return CreateOrOpen(type, false);
        }

        /// <summary>
        /// Returns the open window of the type or creates it; a new window gets SetParam before
        /// it is shown. With show, the window is shown and activated.
        /// </summary>
        public static Window CreateOrOpen(Type type, bool show)
        {
            Window window = GetExistingWindow(type);
            if (window == null)
            {
                window = (Window)Activator.CreateInstance(type);
                window.Closed += Window_Closed;
                windows[type] = window;
                BasicWindow basic = window as BasicWindow;
                if (basic != null)
                {
                    basic.SetParam(null);
                }
            }
            if (show)
            {
                ShowAndActivateDialog(window);
            }
            return window;
        }

        public static Window GetExistingWindow(Type type)
        {
            Window window;
            return windows.TryGetValue(type, out window) ? window : null;
        }

        public static void ShowAndActivateDialog(Window window)
        {
            if (window == null)
            {
                return;
            }
            window.Show();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }

        public static void Close(Type type)
        {
            Window window = GetExistingWindow(type);
            if (window != null)
            {
                window.Close();
            }
        }

        /// <summary>
        /// Has every open window re-read its texts in the current culture.
        /// </summary>
        public static void SwitchLanguage()
        {
            foreach (Window window in new List<Window>(windows.Values))
            {
                BasicWindow basic = window as BasicWindow;
                if (basic != null)
                {
                    basic.SwitchLanguage();
                }
            }
        }

        private static void Window_Closed(object sender, EventArgs e)
        {
            Type type = sender.GetType();
            if (GetExistingWindow(type) == sender)
            {
                windows.Remove(type);
            }
        }
    }
}
