/*
 * Registers the shared Newtonsoft setup in dependency injection: three converters registered as
 * JsonConverter singletons, then one JsonSerializerSettings singleton with camelCase property
 * names and unindented output, then one JsonSerializer built from those settings.
 */
using System.Linq;

using PriteRix.Json.Converters;

using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using NJsonFormatting = Newtonsoft.Json.Formatting;

namespace PriteRix.Json
{
    public static class JsonExtensions
    {
        /// <summary>
        /// The settings lambda runs when the settings are first resolved, so it collects every
        /// JsonConverter registered in the container by then, including any registered outside this
        /// method.
        /// </summary>
        public static IServiceCollection AddJsonSettings(
            this IServiceCollection services
        ) =>
        services
            .AddSingleton<JsonConverter, IpAddressConverter>()
            .AddSingleton<JsonConverter, JalmetraVersionConverter>()
            .AddSingleton<JsonConverter, GuiExceptionConverter>()
            .AddSingleton(
                sp => new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Converters = sp.GetServices<JsonConverter>().ToList(),
                    Formatting = NJsonFormatting.None,
                }
            )
            .AddSingleton(sp => JsonSerializer.Create(sp.GetRequiredService<JsonSerializerSettings>()));
    }
}
