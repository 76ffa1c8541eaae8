/*
 * Wraps the Windows CryptProtectData and CryptUnprotectData calls for byte arrays, which by
 * default ties the protected data to the current user. Both directions share one marshalling path
 * that copies the input into unmanaged memory, calls the API and copies the result back into a
 * managed array.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

internal static class Dpapi
{
    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Length;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input,
        string description,
        IntPtr entropy,
        IntPtr reserved,
        IntPtr prompt,
        uint flags,
        out Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref Blob input,
        IntPtr description,
        IntPtr entropy,
        IntPtr reserved,
        IntPtr prompt,
        uint flags,
        out Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr ptr);

    public static byte[] Protect(byte[] input) => Execute(input, true);
    public static byte[] Unprotect(byte[] input) => Execute(input, false);

    private static byte[] Execute(byte[] data, bool protect)
    {
        var pinned = Marshal.AllocHGlobal(data.Length);
        var output = new Blob();
        try
        {
            Marshal.Copy(data, 0, pinned, data.Length);
            var input = new Blob { Length = data.Length, Data = pinned };
            // Flag 0x01 forbids any UI prompt, so a call that would need user interaction fails
            // instead of showing a dialog.
            var ok = protect
                ? CryptProtectData(ref input, "VM Mod Guard",
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    0x01 /* CRYPTPROTECT_UI_FORBIDDEN */, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    0x01, out output);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error(), "DPAPI falhou");
            var result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // The unmanaged input copy is overwritten with zeros before it is freed, since it may
            // hold plaintext; the output buffer is allocated by the API, is released with
            // LocalFree and stays zero if the call failed.
            for (var i = 0; i < data.Length; i++) Marshal.WriteByte(pinned, i, 0);
            Marshal.FreeHGlobal(pinned);
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }
}
