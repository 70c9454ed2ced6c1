/*
 * Gets IMicrobridgeService through the same registration an application uses, with URL, key and
 * service number "test".
 */
using Microsoft.Extensions.DependencyInjection;
using Welverel.Microbridge.Extensions.Services;

namespace Welverel.Microbridge.Extensions.Services.Tests
{
	/// <summary>
	/// 像应用程序一样通过注册扩展取得 IMicrobridgeService
	/// </summary>
	internal static class Bridge
	{
		/// <summary>
		/// Each call builds its own provider, so instances share no memory cache.
		/// </summary>
		public static IMicrobridgeService Create(string url, string key) =>
			new ServiceCollection()
				.AddLogging()
				.AddMicrobridgeService(options => { options.Url = url; options.Key = key; options.ServiceNo = "test"; })
				.BuildServiceProvider()
				.GetRequiredService<IMicrobridgeService>();
	}
}
