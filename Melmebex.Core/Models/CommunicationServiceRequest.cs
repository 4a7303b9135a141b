using Melmebex.Core.Models.RemoteCommands.Responses;

namespace Melmebex.Core.Models
{
    /// <summary>
    /// Команда службе Melmebex.LibraryHandler: тип команды и её данные
    /// </summary>
    public class CommunicationServiceRequest
    {
        public CommunicationServiceRequest(eCommandType type, object data = null)
        {
            Type = type;
            Data = data;
        }

        public eCommandType Type { get; }

        public object Data { get; }
    }
}
