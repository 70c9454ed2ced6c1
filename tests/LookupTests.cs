using Microsoft.AspNetCore.Builder;

namespace Welverel.Microbridge.Extensions.Services.Tests
{
	/// <summary>
	/// 对 Microbridge 服务端替身的查询
	/// </summary>
	public class LookupTests : IAsyncLifetime
	{
		private const string Key = "shared-key";
		private WebApplication server = null!;

		private static async Task<WebApplication> StartServer(string url)
		{
			var app = MicrobridgeServer.Program.Build(["--urls", url, "--Key", Key]);
			await app.StartAsync();
			return app;
		}

		/// <summary>
		/// Port 0 lets the system pick a port; server.Urls then gives the bound address that each
		/// test passes to Bridge.Create.
		/// </summary>
		public async Task InitializeAsync() => server = await StartServer("http://127.0.0.1:0");

		public async Task DisposeAsync() => await server.DisposeAsync();

		[Fact]
		public async Task FindsServiceByIdAndNo()
		{
			var bridge = Bridge.Create(server.Urls.First(), Key);
			Assert.Equal("订单服务", (await bridge.GetServiceByIDAsync("1"))?.Name);
			Assert.Equal("2", (await bridge.GetServiceByNoAsync("user"))?.Id);
		}

		[Fact]
		public async Task FindsPropertiesByIdAndService()
		{
			var bridge = Bridge.Create(server.Urls.First(), Key);
			Assert.Equal("east", (await bridge.GetPropertyByIDAsync("p3"))?.Value);
			// This method has no default for the token, so default is passed.
			Assert.Equal(["timeout", "retry"], (await bridge.GetPropertyByServicIDAsync("1", default)).Select(t => t.Name));
		}

		[Fact]
		public async Task FindsAddressesByIdAndService()
		{
			var bridge = Bridge.Create(server.Urls.First(), Key);
			Assert.Equal("http://127.0.0.1:6001", (await bridge.GetAddressByIDAsync("a1"))?.Url);
			Assert.Equal(["a2", "a3"], (await bridge.GetAddressByMicroServiceIDAsync("2")).Select(t => t.Id));
		}

		[Fact]
		public async Task RefusedOrUnknownGivesNull()
		{
			Assert.Null(await Bridge.Create(server.Urls.First(), "wrong-key").GetServiceByIDAsync("1"));
			Assert.Null(await Bridge.Create(server.Urls.First(), Key).GetPropertyByIDAsync("p9"));
		}

		[Fact]
		public async Task FoundResultsAreCachedAndFailuresAreNot()
		{
			var url = server.Urls.First();
			var bridge = Bridge.Create(url, Key);
			Assert.NotNull(await bridge.GetServiceByIDAsync("2"));
			await server.StopAsync();
			// The server is stopped, so this answer can only come from the cache filled above.
			Assert.Equal("user", (await bridge.GetServiceByIDAsync("2"))?.No);
			// With the server down the lookup gives an empty list instead of throwing.
			Assert.Empty(await bridge.GetAddressByMicroServiceIDAsync("1"));

			// Restarting on the same URL and now getting one address shows the empty result was
			// not cached.
			server = await StartServer(url);
			Assert.Single(await bridge.GetAddressByMicroServiceIDAsync("1"));
		}
	}
}
