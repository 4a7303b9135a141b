/*
 * Disposable contract: Process sends a PrintCommand and returns a FiscalMessage, with a default
 * timeout of 10000.
 */
using System;

internal interface IStreamProcessor : IDisposable
{
    FiscalMessage Process(PrintCommand command, bool noResponse = false, bool noCheck = false, int timeout = 10000);

    bool IsReady();

    bool IsCompleted();

    bool CanRead();

    ulong TotalBytes { get; }
}
