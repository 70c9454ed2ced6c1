// Microbridge 服务端的替身：从 JSON 数据文件应答 MicrobridgeService 调用的六个路径，并校验请求签名
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MicrobridgeServer
{
	/// <summary>
	/// Microbridge 服务端替身程序
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// 路径、表单字段、数据集、匹配的属性、是否返回列表
		/// </summary>
		private static readonly (string Path, string Field, string Set, string Key, bool List)[] routes =
		[
			("/api/microservice/getbyid", "id", "Services", "Id", false),
			("/api/microservice/getbyno", "no", "Services", "No", false),
			("/api/microservice/properties/getbyid", "id", "Properties", "Id", false),
			("/api/microservice/properties/getbyserviceid", "serviceid", "Properties", "ServiceId", true),
			("/api/microservice/address/getbyid", "id", "Addresses", "Id", false),
			("/api/microservice/addresses/getbyserviceid", "serviceid", "Addresses", "ServiceId", true),
		];

		/// <summary>
		/// 由启动参数构建服务端：Key 为共享密钥，Data 为数据文件（默认为旁边的 data.json），监听 --urls 指定的地址
		/// </summary>
		public static WebApplication Build(string[] args)
		{
			var app = WebApplication.CreateBuilder(args).Build();
			var key = app.Configuration["Key"] ?? string.Empty;
			var data = JsonNode.Parse(File.ReadAllText(app.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")))!;

			app.Use(async (context, next) =>
			{
				if (IsSigned(context.Request.Headers, key)) await next();
				else context.Response.StatusCode = StatusCodes.Status401Unauthorized;
			});

			foreach (var route in routes)
			{
				app.MapPost(route.Path, async (HttpRequest request) =>
				{
					var value = (await request.ReadFormAsync())[route.Field].ToString();
					var hits = data[route.Set]!.AsArray().Where(t => (string?)t![route.Key] == value).ToList();
					return route.List ? Results.Json(hits) : hits.Count == 1 ? Results.Json(hits[0]) : Results.NotFound();
				});
			}
			return app;
		}

		/// <summary>
		/// bridge-sign 是否等于其余 bridge-* 请求头加上 bridge-key 后，按键排序、以 &amp; 连接的 k=v 串的 MD5（不区分大小写）
		/// </summary>
		private static bool IsSigned(IHeaderDictionary headers, string key)
		{
			var pairs = headers.Where(t => t.Key.StartsWith("bridge-") && t.Key != "bridge-sign")
				.ToDictionary(t => t.Key, t => t.Value.ToString());
			pairs["bridge-key"] = key;
			var text = string.Join("&", pairs.OrderBy(t => t.Key).Select(t => $"{t.Key}={t.Value}"));
			var sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
			return string.Equals(sign, headers["bridge-sign"], StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// 启动服务端
		/// </summary>
		public static void Main(string[] args) => Build(args).Run();
	}
}
