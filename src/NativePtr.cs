/*
 * Declares an NCryptGetProperty variant whose output parameter receives a pointer instead of
 * filling a byte array.
 */
using System;
using System.Runtime.InteropServices;

namespace EnrollmentLib
{
    class NativePtr
    {
        [DllImport("ncrypt.dll", EntryPoint = "NCryptGetProperty", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptGetProperty(IntPtr hObject, String pszProperty, out IntPtr pbOutput, UInt32 cbOutput, out UInt32 pcbResult, uint dwFlags);
    }
}
