/*
 * Declares the libmpv C entry points the player uses, with Cdecl calling and UTF-8 marshalling for
 * every string argument, plus the event ids and the event struct layout read from mpv_wait_event.
 * Strings that mpv returns come back as raw pointers; Utf8PtrToString turns them into .NET
 * strings, and the caller then releases them with mpv_free.
 */
using System;
using System.Runtime.InteropServices;

namespace BrivoLio.Windows
{
    /// <summary>libmpv-2.dll 的最小 P/Invoke，覆盖 wid 渲染、命令/属性、事件轮询。</summary>
    internal static class MpvInterop
    {
        /// <summary>
        /// Resolved by the normal DLL search on the first call, so a missing library surfaces as
        /// DllNotFoundException at that call rather than at startup.
        /// </summary>
        public const string Dll = "libmpv-2.dll";
        /// <summary>
        /// Passed to mpv_get_property so that mpv writes the value straight into a double.
        /// </summary>
        public const int FormatDouble = 5; // MPV_FORMAT_DOUBLE

        /// <summary>
        /// Field order and types must match the native struct, since the struct is read with
        /// PtrToStructure; data stays an untyped pointer and is never read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MpvEvent
        {
            public int event_id;
            public int error;
            public ulong reply_userdata;
            public IntPtr data;
        }

        /// <summary>
        /// Only these ids are acted on by the event loop; any other event is read and dropped.
        /// </summary>
        public const int EventNone = 0;
        public const int EventShutdown = 1;
        public const int EventEndFile = 7;
        public const int EventFileLoaded = 8;

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mpv_create();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mpv_initialize(IntPtr ctx);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void mpv_terminate_destroy(IntPtr ctx);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mpv_set_option_string(IntPtr ctx,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mpv_set_property_string(IntPtr ctx,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mpv_get_property_string(IntPtr ctx,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mpv_get_property(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            int format, out double data);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mpv_command_string(IntPtr ctx,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string args);

        /// <summary>timeout 单位为秒；返回的事件结构归 mpv 所有。</summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void mpv_free(IntPtr data);

        /// <summary>
        /// Finds the length by scanning for the terminating zero byte, copies that many bytes and
        /// decodes them as UTF-8; a null pointer or an empty string both give an empty string.
        /// </summary>
        public static string Utf8PtrToString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return string.Empty;
            int length = 0;
            while (Marshal.ReadByte(ptr, length) != 0) length++;
            if (length == 0) return string.Empty;
            byte[] buffer = new byte[length];
            Marshal.Copy(ptr, buffer, 0, length);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }
    }
}
