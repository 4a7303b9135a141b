// Stand-in for the InPas COM class DualConnector.DCLink, which cannot be had here: it hands SA packets to the
// pin pad (Terminal) and back. It is IDisposable, as the driver's using of it needs; disposing frees its resources.
// Exchange returns 0 when the terminal answered; a request for a terminal id that is not connected gets no answer
// and ends with 13 after the timeout.
using System;
using System.Threading;

namespace DualConnector
{
    public class DCLink : IDisposable
    {
        /// <summary>Код ошибки: нет ответа от терминала за отведённое время</summary>
        private const int TimeoutError = 13;
        private const int NotInitializedError = 2;
        private bool initialized;

        public string ErrorDescription { get; private set; } = string.Empty;

        public int InitResources()
        {
            initialized = true;
            ErrorDescription = string.Empty;
            return 0;
        }

        public int FreeResources()
        {
            initialized = false;
            return 0;
        }

        public void Dispose() => FreeResources();

        public int Exchange(ref ISAPacket request, ref ISAPacket response, int timeout)
        {
            if (!initialized)
            {
                ErrorDescription = "Ресурсы не инициализированы";
                return NotInitializedError;
            }
            if (!string.IsNullOrEmpty(request.TerminalID) && request.TerminalID != Terminal.Id)
            {
                Thread.Sleep(timeout);
                ErrorDescription = $"Терминал {request.TerminalID} не ответил за {timeout} мс";
                return TimeoutError;
            }
            response = Terminal.Instance.Process(request);
            ErrorDescription = string.Empty;
            return 0;
        }
    }
}
