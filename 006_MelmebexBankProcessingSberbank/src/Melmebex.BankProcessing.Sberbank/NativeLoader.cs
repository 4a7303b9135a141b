using System;
using System.Runtime.InteropServices;
using System.Text;

// ReSharper disable once CheckNamespace
namespace Melmebex.BankProcessing.Sberbank
{
    internal class NativeLoader
    {

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #region Procedures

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

        public static void UnloadNativeProcs()
        {
            Kernel32Native.IsLoaded();
        }

        #region Structures

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int NativeCallback(int slip_no, IntPtr poinertToString, int proffSlip);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int FreeHandleProc(IntPtr param);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int GetHandleProc(IntPtr param);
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
