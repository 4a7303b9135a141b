/*
 * Describes a shift by its state, number and end date and time, and ToString renders it as JSON
 * through the ToJson helper.
 */
namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    using System;
    using Melmebex.Core.Enums.Devices.FiscalRegister;
    using Melmebex.Core.Helpers;

    public class ShiftInfo
    {
        #region Public Properties
        public eShiftState State { get; set; }
        public uint Number { get; set; }
        public DateTime EndDateTime { get; set; }

        #endregion Public Properties

        public override string ToString()
        {
            return this.ToJson(true);
        }
    }
}
