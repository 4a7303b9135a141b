/*
 * Binds exports of a terminal library to static delegate fields. LoadNativeProcs reads the library
 * path from a text file, checks that the library exists and resolves six named exports through
 * Kernel32Native, loading the library once per export. UnloadNativeProcs releases the most
 * recently stored module handle. Every delegate type here uses the Cdecl convention, so the bound
 * exports must follow it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// ReSharper disable once CheckNamespace
namespace Melmebex.BankProcessing.Sberbank
{
    internal class NativeLoader
    {

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #region Procedures

        /// <summary>
        /// These are shared process-wide. LoadNativeProcs fills only H, I, J, L, Q and R, and a
        /// second load rebinds those six.
        /// </summary>
        public static FreeHandleProc NativeProcedureH;
        public static GetHandleProc NativeProcedureI;
        public static StringBuilderProc NativeProcedureJ;
        public static CallbackRegistrar NativeProcedureK;
        public static StringNativeProc NativeProcedureL;
        public static PtrPairProc NativeProcedureM;
        public static TriplePtrProc NativeProcedureN;
        public static StringFivePtrProc NativeProcedureO;
        public static IntProc NativeProcedureP;
        public static VoidProc NativeProcedureQ;
        public static ByteProc NativeProcedureR;
        public static IntNoArgProc NativeProcedureS;
        public static StringBuilderProc2 NativeProcedureT;
        public static PtrProc NativeProcedureU;
        public static PtrArgProc NativeProcedureV;
        public static BufferWriteProc NativeProcedureW;

        #endregion

        #region Library exports

        // Типы операций (TType) и имена функций библиотеки терминала
        public const int ProcSlot1 = 1;
        public const int ProcSlot2 = 2;
        public const int ProcSlot4 = 4;
        public const int ProcSlot14 = 14;
        public const int ProcSlot15 = 15;

        /// <summary>
        ///     Загрузить библиотеку терминала, путь к которой (от папки файла) записан в файле <paramref name="endpointDataPath"/>
        /// </summary>
        public static void LoadNativeProcs(string endpointDataPath)
        {
            // The data file holds a library path relative to its own folder. Trim removes
            // surrounding whitespace and line breaks, and an absolute path in the file is returned
            // unchanged by Path.Combine. For example, a file in folder C:\t containing
            // "drv\term.dll" gives C:\t\drv\term.dll.
            var libraryPath = Path.Combine(Path.GetDirectoryName(endpointDataPath), File.ReadAllText(endpointDataPath).Trim());
            logger.Debug("Загрузка библиотеки терминала: {0}", libraryPath);
            // The check runs before any export is bound, so a wrong path fails with the fully
            // resolved path in the message.
            if (!File.Exists(libraryPath))
                throw new FileNotFoundException("Не найдена библиотека терминала " + libraryPath, libraryPath);

            // Casts are needed because GetDelegate returns a plain Delegate. Each call runs
            // LoadLibrary on the same path again.
            NativeProcedureH = (FreeHandleProc) Kernel32Native.GetDelegate<FreeHandleProc>(libraryPath, "close_batch");
            NativeProcedureI = (GetHandleProc) Kernel32Native.GetDelegate<GetHandleProc>(libraryPath, "batch_report");
            NativeProcedureJ = (StringBuilderProc) Kernel32Native.GetDelegate<StringBuilderProc>(libraryPath, "terminal_number");
            NativeProcedureL = (StringNativeProc) Kernel32Native.GetDelegate<StringNativeProc>(libraryPath, "card_operation");
            NativeProcedureQ = (VoidProc) Kernel32Native.GetDelegate<VoidProc>(libraryPath, "terminal_close");
            NativeProcedureR = (ByteProc) Kernel32Native.GetDelegate<ByteProc>(libraryPath, "terminal_state");
        }

        #endregion

        public static void UnloadNativeProcs()
        {
            // The boolean result is discarded. The call releases one reference on the handle
            // stored by the last GetDelegate call.
            Kernel32Native.IsLoaded();
        }

        #region Structures

        /// <summary>
        /// An instance passed to native code as a function pointer must stay referenced from
        /// managed code while the library may call it. The garbage collector does not track the
        /// native copy.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int NativeCallback(int slip_no, IntPtr poinertToString, int proffSlip);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int FreeHandleProc(IntPtr param);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int GetHandleProc(IntPtr param);
        /// <summary>
        /// With LPStr, a StringBuilder travels as an ANSI buffer sized by its Capacity, and native
        /// writes are copied back into it. The caller must reserve enough capacity before the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int StringBuilderProc([MarshalAs(UnmanagedType.LPStr)] StringBuilder uid);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int CallbackRegistrar([MarshalAs(UnmanagedType.FunctionPtr)] NativeCallback Sb, int TimeWaitPrinting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int StringNativeProc([MarshalAs(UnmanagedType.LPStr)] StringBuilder szComPort, IntPtr param);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int PtrPairProc(IntPtr first, IntPtr second);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int TriplePtrProc(IntPtr echeckTrack2, IntPtr payRequestParam, IntPtr authAnswer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int StringFivePtrProc([MarshalAs(UnmanagedType.LPStr)] StringBuilder wCalibPath, IntPtr paymentRequest, IntPtr AuthAnswer6, IntPtr param3, IntPtr param4);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int IntProc();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void VoidProc();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate byte ByteProc();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int IntNoArgProc();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int StringBuilderProc2([MarshalAs(UnmanagedType.LPStr)] StringBuilder inStr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr PtrProc();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int PtrArgProc(IntPtr param);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int BufferWriteProc(IntPtr handle, int index, [MarshalAs(UnmanagedType.LPStr)] StringBuilder text, int size);

        #endregion
    }
}
