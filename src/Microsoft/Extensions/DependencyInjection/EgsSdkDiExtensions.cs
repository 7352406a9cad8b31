/*
 * Registers the SDK with dependency injection: EgsSdk as the singleton IEgsSdk, EgsSdkOptions with
 * data-annotation validation and defaults drawn from the entry assembly, and a TaskFactory built
 * over DedicatedTaskScheduler. The returned EgsSdkBuilder then lets callers add platforms, replace
 * the scheduler, or add further option configuration. Configure delegates run in registration
 * order when the options are first built, so later ones can overwrite these defaults.
 */
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Platform;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Microsoft.Extensions.DependencyInjection
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static class EgsSdkDiExtensions
    {
        public static EgsSdkBuilder AddEgsSdk(this IServiceCollection services)
        {
            var optionsBuilder = services
                .AddSingleton<IEgsSdk, EgsSdk>()
                .AddOptions<EgsSdkOptions>().Configure(o =>
                {
                    var entryAssembly = Assembly.GetEntryAssembly();
                    var entryAssemblyName = entryAssembly?.GetName();

                    if (string.IsNullOrEmpty(o.ProductName))
                        o.ProductName = entryAssemblyName?.Name ?? nameof(EgsSdkDiExtensions);

                    if (string.IsNullOrEmpty(o.ProductVersion))
                        o.ProductVersion = (entryAssemblyName?.Version ?? new Version()).ToString();
                })
                .ValidateDataAnnotations();

            return new EgsSdkBuilder(services, optionsBuilder)
                .WithTaskScheduler<DedicatedTaskScheduler>();
        }

        /// <summary>
        /// Resolves the singleton and indexes it, which creates the platform on first use.
        /// </summary>
        public static IEgsPlatform GetEgsPlatform(this IServiceProvider serviceProvider, string productName)
            => serviceProvider.GetRequiredService<IEgsSdk>()[productName];
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class EgsSdkBuilder
    {
        public IServiceCollection Services { get; }
        public OptionsBuilder<EgsSdkOptions> OptionsBuilder { get; }

        internal EgsSdkBuilder(IServiceCollection services, OptionsBuilder<EgsSdkOptions> optionsBuilder)
        {
            Services = services;
            OptionsBuilder = optionsBuilder;
        }

        public EgsSdkBuilder WithPlatform(EgsSdkPlatformOptions platformOptions)
        {
            return Configure(options =>
            {
                // Copies into a list and back to an array, appending in call order; Platforms must
                // already be non-null here.
                var platforms = options.Platforms.ToList();
                platforms.Add(platformOptions);
                options.Platforms = platforms.ToArray();
            });
        }

        public EgsSdkBuilder WithTaskScheduler<TTaskScheduler>()
            where TTaskScheduler : TaskScheduler
        {
            // Removing earlier registrations makes the last WithTaskScheduler call win. The
            // scheduler is built by ActivatorUtilities, so its constructor arguments come from the
            // container.
            Services.RemoveAll<TaskFactory>();
            Services.AddSingleton(sp => new TaskFactory(ActivatorUtilities.CreateInstance<TTaskScheduler>(sp)));
            return this;
        }

        public EgsSdkBuilder Configure(Action<EgsSdkOptions> configureOptions)
        {
            OptionsBuilder.Configure(configureOptions);
            return this;
        }

        /// <summary>
        /// TDep is resolved from the container when the options are built.
        /// </summary>
        public EgsSdkBuilder Configure<TDep>(Action<EgsSdkOptions, TDep> configureOptions)
            where TDep : class
        {
            OptionsBuilder.Configure(configureOptions);
            return this;
        }
    }
}
