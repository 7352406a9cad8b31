/*
 * Registers services as singletons so that the concrete type, its interface and the IService role
 * all resolve to one shared instance.
 */
using Eft.Launcher.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Eft.Launcher
{
	public static class DiExtensions
	{
		public static IServiceCollection AddService<TService, TImplementation>(this IServiceCollection services) 
			where TService : class 
			where TImplementation : class, TService, IService
		{
			// The container constructs only the implementation; the other two registrations fetch
			// that singleton and cast it, so no second instance is made.
			return services
				.AddSingleton<TImplementation>()
				.AddSingleton(s => (TService) s.GetService<TImplementation>())
				.AddSingleton(s => (IService) s.GetService<TImplementation>());
		}
		
		public static IServiceCollection AddService<TService>(this IServiceCollection services) 
			where TService : class, IService
		{
			return services
				.AddSingleton<TService>()
				.AddSingleton(s => (IService) s.GetService<TService>());
		}
	}
}
