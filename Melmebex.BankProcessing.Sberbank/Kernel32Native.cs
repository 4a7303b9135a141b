/*
 * Thin wrapper over the Windows loader. It loads a library, resolves an export into a managed
 * delegate and keeps the latest module handle in one static field for a later release; it also
 * frees global memory blocks.
 */
using System;
using System.Runtime.InteropServices;

namespace Melmebex.BankProcessing.Sberbank
{
    internal static class Kernel32Native
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by all callers, and each GetDelegate call overwrites it, so only the latest
        /// handle is kept.
        /// </summary>
        private static IntPtr libraryHandle = IntPtr.Zero;

        #region Dll Functions

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool FreeLibrary(IntPtr hLibModule);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        internal static extern IntPtr GlobalFree(IntPtr am);

        #endregion

        #region Methods

        /// <summary>
        /// LoadLibrary runs on every call, even for the same path. T must be a delegate type
        /// matching the export's signature and calling convention.
        /// </summary>
        public static Delegate GetDelegate<T>(string dllPath, string procName)
        {
            IntPtr platformInvokeDLL = LoadLibrary(dllPath);

            libraryHandle = platformInvokeDLL;

            IntPtr exportAddress = GetProcAddress(libraryHandle, procName);

            return Marshal.GetDelegateForFunctionPointer(exportAddress, typeof (T));
        }


        /// <summary>
        /// Calls FreeLibrary on the stored handle, releasing one reference. It returns true only
        /// when a handle is stored and that release succeeds.
        /// </summary>
        public static bool IsLoaded()
        {
            return libraryHandle != IntPtr.Zero && FreeLibrary(libraryHandle);
        }


        /// <summary>
        /// A zero pointer counts as success without any call. False comes only from an exception,
        /// which is logged as a warning.
        /// </summary>
        internal static bool FreeHandle(IntPtr pointer)
        {
            try
            {

                if (pointer == IntPtr.Zero)
                    return true;

                GlobalFree(pointer);

                return true;
            }
            catch (Exception exception)
            {
                logger.Warn(exception, string.Format(StringLookup.gl(38244), pointer));
                return false;
            }
        }
        #endregion
    }
}
