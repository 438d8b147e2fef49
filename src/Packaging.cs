/*
 * Detects package identity once, on first use, by asking the OS for the current package's full
 * name, and caches the answer for the rest of the process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrimeDor;

public static class Packaging
{
    const int APPMODEL_ERROR_NO_PACKAGE = 15700;
    const int ERROR_INSUFFICIENT_BUFFER = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int length, System.Text.StringBuilder? name);

    static readonly Lazy<bool> packaged = new(() =>
    {
        try
        {
            int len = 0;
            int r = GetCurrentPackageFullName(ref len, null);
            // A packaged process answers this zero-length probe with ERROR_INSUFFICIENT_BUFFER;
            // only that code or zero counts as packaged.
            return r != APPMODEL_ERROR_NO_PACKAGE && (r == ERROR_INSUFFICIENT_BUFFER || r == 0);
        }
        catch { return false; } // OS without the API: treated as not packaged
    });

    /// <summary>True when running under MSIX package identity.</summary>
    public static bool IsPackaged => packaged.Value;
}
