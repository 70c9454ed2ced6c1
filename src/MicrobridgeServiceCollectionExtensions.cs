using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Welverel.Microbridge.Extensions.Services
{
	/// <summary>
	/// 将应用程序接入 Microbridge 的服务注册扩展
	/// </summary>
	public static class MicrobridgeServiceCollectionExtensions
	{
		/// <summary>
		/// 注册配置、内存缓存、指向 Microbridge 服务端的 HttpClient "microservice" 和 IMicrobridgeService
		/// </summary>
		/// <param name="services"></param>
		/// <param name="configure">配置 MicrobridgeServiceOptions</param>
		/// <returns></returns>
		public static IServiceCollection AddMicrobridgeService(this IServiceCollection services, Action<MicrobridgeServiceOptions> configure)
		{
			services.Configure(configure);
			services.AddMemoryCache();
			services.AddHttpClient("microservice", (provider, client) =>
				client.BaseAddress = new Uri(provider.GetRequiredService<IOptionsMonitor<MicrobridgeServiceOptions>>().CurrentValue.Url));
			services.AddSingleton<IMicrobridgeService, MicrobridgeService>();
			return services;
		}
	}
}
