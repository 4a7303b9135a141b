/*
 * Generic result holder pairing an error text with a payload of type T. Neither field is set by
 * the class, and nothing links the two: a caller may fill either, both or neither.
 */
namespace Melmebex.Core.Models
{
    public class CommunicationServiceResponse<T>
    {
        #region Private members

        private string _error;
        private T _data;

        #endregion

        #region Public properties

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

        /// <summary>
        /// Holds default(T) until assigned, so for value types an unset Data is indistinguishable
        /// from a real zero.
        /// </summary>
        public T Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }
        #endregion
    }
}
