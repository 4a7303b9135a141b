/*
 * Snapshot of a service's state: device status, name, software version and error text. Because it
 * derives from EventArgs, an instance can be handed straight to an event handler. Each property is
 * a plain field wrapper, with no validation or change notification.
 */
using Melmebex.Core.Enums.Devices;
using System;

namespace Melmebex.Core.Models
{
    public class ServiceState : EventArgs
    {
        #region Private members

        private eDeviceStatus _status;
        private string _name;
        private string _softwareVersion;
        private string _error;
        #endregion

        #region Public properties

        /// <summary>
        /// Starts at default(eDeviceStatus), the enum's zero value, until set.
        /// </summary>
        public eDeviceStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Free-form text; no format is enforced.
        /// </summary>
        public string SoftwareVersion
        {
            get
            {
                return _softwareVersion;
            }
            set
            {
                _softwareVersion = value;
            }
        }

        /// <summary>
        /// Null until assigned; setting it does not change Status.
        /// </summary>
        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
            }
        }
        #endregion
    }
}
