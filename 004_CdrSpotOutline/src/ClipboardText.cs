using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CdrSpotOutline
{
    /// <summary>
    /// Puts Unicode text on the clipboard for an owner window. Like ImageClipboard, it retries
    /// while another process holds the clipboard.
    /// </summary>
    public static class ClipboardText
    {
        const uint UnicodeText = 13;
        const uint Moveable = 0x0002;

        [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")] static extern bool CloseClipboard();
        [DllImport("user32.dll")] static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetClipboardData(uint format, IntPtr data);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr memory);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr memory);

        /// <summary>
        /// Up to 21 attempts 100 ms apart, about 2 s in total. False means the clipboard stayed
        /// held by another program and nothing was copied.
        /// </summary>
        public static async Task<bool> CopyAsync(string text, nint owner, CancellationToken token)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            for (int attempt = 0; attempt <= 20; attempt++)
            {
                token.ThrowIfCancellationRequested();
                if (OpenClipboard(owner))
                {
                    try
                    {
                        if (!EmptyClipboard()) throw new ExternalException("剪贴板无法清空。", Marshal.GetLastWin32Error());
                        // The text is stored with its terminating null, in movable global memory
                        // that the clipboard owns once SetClipboardData succeeds.
                        IntPtr memory = GlobalAlloc(Moveable, (UIntPtr)((text.Length + 1) * 2));
                        if (memory == IntPtr.Zero) throw new OutOfMemoryException();
                        IntPtr target = GlobalLock(memory);
                        try
                        {
                            Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
                            Marshal.WriteInt16(target, text.Length * 2, 0);
                        }
                        finally { GlobalUnlock(memory); }
                        if (SetClipboardData(UnicodeText, memory) == IntPtr.Zero)
                        {
                            GlobalFree(memory);
                            throw new ExternalException("剪贴板写入失败。", Marshal.GetLastWin32Error());
                        }
                        return true;
                    }
                    finally { CloseClipboard(); }
                }
                if (attempt < 20) await Task.Delay(100, token);
            }
            return false;
        }
    }
}
