/*
 * Provides a bare Win32 child window inside the WPF tree for libmpv to draw into. When WPF builds
 * the host, it calls BuildWindowCore, which creates a STATIC control under the given parent,
 * stores its handle and raises HandleReady at once, so a player can be created with that handle.
 * DestroyWindowCore destroys the window and clears the stored handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace BrivoLio.Windows
{
    /// <summary>原生子窗口（STATIC），libmpv 渲染到它里面。</summary>
    public class MpvHost : HwndHost
    {
        /// <summary>
        /// Child and visible styles are needed for embedding; the two clip styles keep this
        /// window's painting from overlapping its children and siblings.
        /// </summary>
        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private const int WsClipChildren = 0x02000000;
        private const int WsClipSiblings = 0x04000000;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName,
            int dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hWnd);

        private IntPtr _windowHandle = IntPtr.Zero;
        public IntPtr WindowHandle { get { return _windowHandle; } }

        public event EventHandler HandleReady;

        /// <summary>
        /// HandleReady subscribers must be attached before the host is first built, because the
        /// event fires only here.
        /// </summary>
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            // Created at 1x1; HwndHost then moves and sizes the child to its layout slot.
            _windowHandle = CreateWindowEx(0, "static", string.Empty,
                WsChild | WsVisible | WsClipChildren | WsClipSiblings,
                0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            EventHandler h = HandleReady;
            // Raised synchronously, before the handle is returned to WPF, with WindowHandle
            // already set.
            if (h != null) h(this, EventArgs.Empty);
            return new HandleRef(this, _windowHandle);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            if (hwnd.Handle != IntPtr.Zero) DestroyWindow(hwnd.Handle);
            // Cleared so that WindowHandle reads zero after destruction.
            _windowHandle = IntPtr.Zero;
        }
    }
}
