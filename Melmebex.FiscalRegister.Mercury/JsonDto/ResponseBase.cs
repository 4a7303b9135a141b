/*
 * The common base for replies: the result code and description, plus two computed views of them
 * that are never serialized.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class ResponseBase
    {
        [JsonProperty("result")]
        public int ResultCode { get; set; }

        [JsonIgnore]
        public bool IsLastResultOk { get { return ResultCode == Constants.Result.Ok; } }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonIgnore]
        public string ErrorText
        {
            get
            {
                // Null, empty or exactly "ok" (the comparison is case-sensitive) all yield null,
                // so only other descriptions count as error text.
                return string.IsNullOrEmpty(Description) || Description == "ok" ? null : Description;
            }
        }
    }
}
