using System.Net;
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury
{
    /// <summary>
    /// Транспорт запросов к сервису ККМ: тело запроса уходит в JSON, ответ разбирается в <typeparamref name="TResponse"/>
    /// </summary>
    internal interface IHttpRequest
    {
        string BaseUrl { get; set; }

        TResponse Execute<TBody, TResponse>(
            string resource,
            TBody body,
            out HttpStatusCode httpStatusCode,
            bool throwError = false,
            JsonSerializerSettings serializerSettings = null,
            bool verbose = true,
            int? timeoutMS = null);
    }
}
