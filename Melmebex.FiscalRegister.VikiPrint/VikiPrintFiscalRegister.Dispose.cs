/*
 * Releases the register's resources in order: the receipts cache first, then the base device
 * cleanup, then the connection.
 */
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Models.Devices;

namespace Melmebex.FiscalRegister.VikiPrint
{
    public partial class VikiPrintFiscalRegister :
        GenericDevice<IFiscalRegister>, IFiscalRegister

    {
        // ReSharper disable once InconsistentNaming
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public override void Dispose()
        {
            if (IsDisposed)
                return;

            if (receiptsCache != null)
                receiptsCache.Dispose();

            base.Dispose();

            // The null-conditional call skips a connection that is null.
            connection?.Dispose();
        }
    }
}
