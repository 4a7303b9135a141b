/*
 * A handshake reply carrying a session key string and a protocol version alongside the inherited
 * result code and description.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class HandshakeResponse : ResponseBase
    {
        [JsonProperty("sessionKey")]
        public string SessionKey { get; set; }

        [JsonProperty("protocolVer")]
        public string ProtocolVer { get; set; }
    }
}
