// Part of the stand-in for the ECU server. Mono has no COM, and the stand-in's objects are managed:
// System's ReleaseComObject throws for them, which in a finalizer ends the process. The SDK's
// Marshal calls bind to this class (namespace RALVENIX is searched before its using directives).
using System;

namespace RALVENIX
{
    public static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(o))
            {
                return System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
            }
            return 0;
        }

        public static int ReadInt32(IntPtr ptr)
        {
            return System.Runtime.InteropServices.Marshal.ReadInt32(ptr);
        }

        public static long ReadInt64(IntPtr ptr)
        {
            return System.Runtime.InteropServices.Marshal.ReadInt64(ptr);
        }

        public static void WriteInt32(IntPtr ptr, int val)
        {
            System.Runtime.InteropServices.Marshal.WriteInt32(ptr, val);
        }

        public static void WriteInt64(IntPtr ptr, long val)
        {
            System.Runtime.InteropServices.Marshal.WriteInt64(ptr, val);
        }

        public static void Copy(IntPtr source, char[] destination, int startIndex, int length)
        {
            System.Runtime.InteropServices.Marshal.Copy(source, destination, startIndex, length);
        }
    }
}
