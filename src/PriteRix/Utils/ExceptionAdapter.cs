using System;
using Newtonsoft.Json;

namespace PriteRix.Utils
{
    /// <summary>
    /// Turns an exception into the JSON the error page shows, through the registered serializer settings (their
    /// exception converter gives type, code, args and message).
    /// </summary>
    public class ExceptionAdapter
    {
        private readonly JsonSerializerSettings _jsonSerializerSettings;

        public ExceptionAdapter(JsonSerializerSettings jsonSerializerSettings)
        {
            _jsonSerializerSettings = jsonSerializerSettings;
        }

        public string SerializeForUi(Exception? exc)
        {
            return JsonConvert.SerializeObject(exc, _jsonSerializerSettings);
        }
    }
}
