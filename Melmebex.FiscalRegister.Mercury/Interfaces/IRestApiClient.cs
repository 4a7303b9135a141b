using Newtonsoft.Json;
using System.Net;

namespace Melmebex.FiscalRegister.Mercury.Interfaces
{
    /// <summary>
    /// When omitted, the optional parameters mean no compression, default serializer settings,
    /// status checking on and no explicit timeout.
    /// </summary>
    interface IRestApiClient
    {
		/// <summary>
		/// Запросить ресурс
		/// </summary>
		/// <typeparam name="TRequest"></typeparam>
		/// <typeparam name="TResponse"></typeparam>
		/// <param name="url">адрес к ресурсу</param>
		/// <param name="requestData">данные запроса</param>
		/// <param name="statusCode">код статуса запроса</param>
		/// <param name="zipped">передаваемые данные сжаты</param>
		/// <param name="settings">настройки сериализации запроса</param>
		/// <param name="checkStatusCode">проверять код статуса запроса</param>
		/// <param name="timeout">таймаут между запросами</param>
		/// <returns></returns>
		TResponse RequestPost<TRequest, TResponse>(string url, TRequest requestData, out HttpStatusCode statusCode, bool zipped = false, JsonSerializerSettings settings = null, bool checkStatusCode = true, int? timeout = null);

    }
}
