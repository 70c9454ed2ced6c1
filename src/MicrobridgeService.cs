/*
 * Verifies signed inbound requests and acts as a cached client for remote service, property and
 * address records. Inbound calls go through IsMicrobridgeAuthorization, which checks a timestamp
 * window and recomputes an MD5 signature over the bridge- headers plus the configured key. Each
 * public Get method builds a type-prefixed cache key and passes a fetch delegate to
 * GetCachedDataAsync, which calls a Fetch method only on a cache miss. Every Fetch method posts a
 * form to a fixed path through PostAsync, which signs the request with AddAuthenticationHeaders
 * and turns any failure into null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Netor.Extensions;
using Netor.Extensions.EncryptExtensions;
using Netor.Extensions.TICollectionExtensions;
using System.Net.Http.Json;

namespace Welverel.Microbridge.Extensions.Services
{
	/// <summary>
	/// Microbridge 服务实现
	/// </summary>
	public class MicrobridgeService : IMicrobridgeService
	{
		/// <summary>
		/// Supplies the named "microservice" client; PostAsync creates a fresh client for every
		/// request.
		/// </summary>
		private readonly IHttpClientFactory httpClientFactory;
		/// <summary>
		/// Shared store for all lookups; keys from GenerateCacheKey keep entry types apart.
		/// </summary>
		private readonly IMemoryCache cache;
		private readonly ILogger<MicrobridgeService> logger;
		/// <summary>
		/// A snapshot of the options taken once in the constructor, so later option changes do not
		/// reach this instance.
		/// </summary>
		private readonly MicrobridgeServiceOptions _options;
		/// <summary>
		/// 缓存过期时间
		/// </summary>
		private readonly TimeSpan _cacheExpiration;
		/// <summary>
		/// 缓存滑动过期时间
		/// </summary>
		private readonly TimeSpan _slidingExpiration;

		/// <summary>
		/// 构造函数 - 注入必要的依赖项
		/// </summary>
		/// <param name="option"></param>
		/// <param name="httpClientFactory"></param>
		/// <param name="cache"></param>
		/// <param name="logger"></param>
		public MicrobridgeService(IOptionsMonitor<MicrobridgeServiceOptions> option, IHttpClientFactory httpClientFactory, IMemoryCache cache, ILogger<MicrobridgeService> logger)
		{
			this.httpClientFactory = httpClientFactory;
			this.cache = cache;
			this.logger = logger;
			_options = option.CurrentValue;
			/*
			 * 初始化缓存过期时间和滑动过期时间为10分钟和2分钟
			 * 如果想修改默认值，可以在这里修改
			 */
			_cacheExpiration = TimeSpan.FromMinutes(10);
			// With both limits set, an entry expires 2 minutes after its last read and never lives
			// past 10 minutes from insertion, whichever comes first.
			_slidingExpiration = TimeSpan.FromMinutes(2);
		}

		#region IsMicrobridgeAuthorization

		/// <summary>
		/// 校验请求头中是否包含Microbridge授权标识
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public (bool, string) IsMicrobridgeAuthorization(HttpContext context)
		{
			// Only headers whose names start with "bridge-" take part in the timestamp check and
			// the signature; all other headers are ignored.
			var headers = context.Request.Headers
				.Where(t => t.Key.StartsWith("bridge-"))
				.ToDictionary(t => t.Key, t => t.Value.ToString());

			//验证header防重放
			if (!headers.TryGetValue("bridge-timestamp", out string? ts_str)
				|| !long.TryParse(ts_str, out long ts_val)
				|| (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts_val) is > 300 or < -300)
			{

				// Rejects a missing or non-numeric timestamp, or one more than 300 seconds from
				// the server clock in either direction. For example, with now = 1000, ts = 700
				// gives a difference of 300 and passes, while ts = 699 gives 301 and fails.
				return (false, "时间戳无效或已过期");
			}

			// Rebuilds the signed set from every received bridge- header except the signature, and
			// forces bridge-key to the locally configured key. A caller therefore proves it knows
			// the key without sending it. Entries with empty values are dropped, as on the sending
			// side, where the key header is never transmitted.
			var all_params = new Dictionary<string, string>(headers.Where(t => t.Key != "bridge-sign"))
				{
					["bridge-key"] = _options.Key ?? string.Empty
				}
				.Where(t => t.Value.IsNotNullOrEmpty());

			// The pairs are sorted by name, joined as name=value with "&", and then uppercased.
			// For example, nonce "ab", key "K" and timestamp "100" give
			// "BRIDGE-KEY=K&BRIDGE-NONCE=AB&BRIDGE-TIMESTAMP=100".
			string sort_str = all_params.OrderBy(x => x.Key)
					  .Select(x => x.Key + "=" + x.Value)
					  .Join("&")
					  .ToUpper();

			// Succeeds only when a bridge-sign header exists and matches the uppercase MD5 of the
			// sorted string. A signature mismatch returns an empty message; only a timestamp
			// failure carries text.
			return (headers.TryGetValue("bridge-sign", out string? sign)
				&& SignEquals(sort_str.MD5Encrypt(LetterFormat.Uppercase), sign), string.Empty);
		}

		/// <summary>
		/// 以固定时间比较签名（不区分大小写）
		/// </summary>
		private static bool SignEquals(string expected, string? actual)
		{
			// A missing signature fails before any comparison is made.
			if (actual is null) return false;
			// Both sides are uppercased so hex case does not matter. FixedTimeEquals returns false
			// for inputs of different lengths and otherwise takes time independent of where the
			// bytes differ.
			return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
				System.Text.Encoding.UTF8.GetBytes(expected.ToUpperInvariant()),
				System.Text.Encoding.UTF8.GetBytes(actual.ToUpperInvariant()));
		}
		#endregion

		#region GetService
		/// <summary>
		/// 根据ID获取微服务信息（带缓存）
		/// </summary>
		/// <param name="id">微服务ID</param>
		/// <param name="cancellationToken">取消令牌</param>
		/// <returns>微服务信息</returns>
		public async Task<MicroService?> GetServiceByIDAsync(string id, CancellationToken cancellationToken = default)
		{
			// For example, id "42" uses the key "cache:MicroService:42".
			return await GetCachedDataAsync(
				cacheKey: GenerateCacheKey<MicroService>(id),
				fetchFunc: async t => await FetchServiceByIdAsync(id, cancellationToken: t),
				cancellationToken
			);
		}

		/// <summary>
		/// 根据编号获取微服务信息（带缓存）
		/// </summary>
		/// <param name="no">微服务编号</param>
		/// <param name="cancellationToken">取消令牌</param>
		/// <returns>微服务信息</returns>
		public async Task<MicroService?> GetServiceByNoAsync(string no, CancellationToken cancellationToken = default)
		{
			// The "no_" prefix keeps lookups by number apart from lookups by ID in the same
			// MicroService key space. For example, number "42" gives "cache:MicroService:no_42".
			return await GetCachedDataAsync(
				cacheKey: GenerateCacheKey<MicroService>($"no_{no}"),
				fetchFunc: async t => await FetchServiceByNoAsync(no, cancellationToken: t),
				cancellationToken
			);
		}

		/// <summary>
		/// 根据ID获取微服务属性（带缓存）
		/// </summary>
		/// <param name="id">微服务ID</param>
		/// <param name="cancellationToken">取消令牌</param>
		/// <returns>微服务信息</returns>
		public async Task<MicroServiceProperty?> GetPropertyByIDAsync(string id, CancellationToken cancellationToken = default)
		{
			return await GetCachedDataAsync(
				cacheKey: GenerateCacheKey<MicroServiceProperty>(id),
				fetchFunc: async t => await FetchPropertyByIdAsync(id, cancellationToken: t),
				cancellationToken
			);
		}

		/// <summary>
		/// 根据ID获取微服务属性
		/// </summary>
		/// <param name="serviceid"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<IEnumerable<MicroServiceProperty>> GetPropertyByServicIDAsync(string serviceid, CancellationToken cancellationToken)
		{
			// The "service_" prefix separates this list entry from single-property entries keyed
			// by ID. A null result, whether from a failure or an empty response, becomes an empty
			// array, so callers never see null.
			return (await GetCachedDataAsync(
						cacheKey: GenerateCacheKey<MicroServiceProperty>($"service_{serviceid}"),
						fetchFunc: async t => await FetchPropertiesByServiceIdAsync(serviceid, cancellationToken: t),
						cancellationToken)) ?? Array.Empty<MicroServiceProperty>();
		}

		#endregion

		#region GetAddress

		/// <summary>
		/// 根据ID获取微服务地址信息
		/// </summary>
		/// <param name="id"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<MicroServiceAddress?> GetAddressByIDAsync(string id, CancellationToken cancellationToken = default)
		{
			// Single address by ID, cached under "cache:MicroServiceAddress:{id}".
			return await GetCachedDataAsync(
				cacheKey: GenerateCacheKey<MicroServiceAddress>(id),
				fetchFunc: async t => await FetchAddressByIdAsync(id, cancellationToken: t),
				cancellationToken
			);
		}

		/// <summary>
		/// 根据微服务ID获取微服务地址信息
		/// </summary>
		/// <param name="serviceid"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<IEnumerable<MicroServiceAddress>> GetAddressByMicroServiceIDAsync(string serviceid, CancellationToken cancellationToken = default)
		{
			// Keyed with the "service_" prefix in the address space. A null result becomes an
			// empty sequence.
			return (await GetCachedDataAsync(
						cacheKey: GenerateCacheKey<MicroServiceAddress>($"service_{serviceid}"),
						fetchFunc: async t => await FetchAddressesByServiceIdAsync(serviceid, cancellationToken: t),
						cancellationToken)) ?? Array.Empty<MicroServiceAddress>();
		}

		#endregion

		#region 私有方法

		/// <summary>
		/// 获取缓存数据的通用方法
		/// </summary>
		/// <typeparam name="T">数据类型</typeparam>
		/// <param name="cacheKey">缓存键</param>
		/// <param name="fetchFunc">数据获取函数</param>
		/// <param name="cancellationToken">取消令牌</param>
		/// <returns>缓存或获取到的数据</returns>
		private async Task<T?> GetCachedDataAsync<T>(
			string cacheKey,
			Func<CancellationToken, Task<T?>> fetchFunc,
			CancellationToken cancellationToken = default) where T : class
		{
			// Every failure in the cache lookup or the fetch is logged and reported as null, so
			// callers cannot tell a failure from a missing record.
			try
			{
				// 尝试从缓存获取数据
				if (cache.TryGetValue(cacheKey, out T? cachedData))
				{
					logger.LogDebug("从缓存获取数据成功: {CacheKey}", cacheKey);
					// A hit returns the cached object itself and also extends its sliding
					// expiration.
					return cachedData;
				}

				// 缓存未命中，从远程获取数据
				logger.LogDebug("缓存未命中，从远程获取数据: {CacheKey}", cacheKey);

				// The caller's token is passed to the fetch delegate, which forwards it to
				// PostAsync.
				var data = await fetchFunc(cancellationToken);
				// A null result is not cached, so a failed or empty lookup triggers a new remote
				// call every time.
				if (data != null)
				{
					// 设置缓存选项
					var cacheOptions = new MemoryCacheEntryOptions
					{
						AbsoluteExpirationRelativeToNow = _cacheExpiration,
						SlidingExpiration = _slidingExpiration,
						Priority = CacheItemPriority.Normal
					};

					// 缓存数据
					cache.Set(cacheKey, data, cacheOptions);
					logger.LogDebug("数据已缓存: {CacheKey}", cacheKey);
				}

				// The freshly fetched value, or null.
				return data;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "获取数据失败: {CacheKey}", cacheKey);
				return null;
			}
		}

		/// <summary>
		/// 根据ID获取微服务信息
		/// </summary>
		/// <param name="id"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<MicroService?> FetchServiceByIdAsync(string id, CancellationToken cancellationToken = default)
		{
			// Every Fetch method sends a single form field; the remote path decides how it is
			// interpreted.
			var parameters = new Dictionary<string, string>
			{
				["id"] = id
			};

			return await PostAsync<MicroService>(
				"/api/microservice/getbyid",
				parameters,
				cancellationToken);
		}

		/// <summary>
		/// 根据微服务编号获取微服务信息
		/// </summary>
		/// <param name="no"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<MicroService?> FetchServiceByNoAsync(string no, CancellationToken cancellationToken = default)
		{
			var parameters = new Dictionary<string, string>
			{
				["no"] = no
			};

			return await PostAsync<MicroService>(
				"/api/microservice/getbyno",
				parameters,
				cancellationToken);
		}

		/// <summary>
		/// 根据ID获取微服务属性
		/// </summary>
		/// <param name="id"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<MicroServiceProperty?> FetchPropertyByIdAsync(string id, CancellationToken cancellationToken = default)
		{
			var parameters = new Dictionary<string, string>
			{
				["id"] = id
			};

			return await PostAsync<MicroServiceProperty>(
				"/api/microservice/properties/getbyid",
				parameters,
				cancellationToken);
		}

		/// <summary>
		/// 根据微服务获取属性
		/// </summary>
		/// <param name="serviceid"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<IEnumerable<MicroServiceProperty>?> FetchPropertiesByServiceIdAsync(string serviceid, CancellationToken cancellationToken = default)
		{
			var parameters = new Dictionary<string, string>
			{
				["serviceid"] = serviceid
			};

			// The response body is deserialized as a JSON array of properties.
			return await PostAsync<IEnumerable<MicroServiceProperty>>(
				"/api/microservice/properties/getbyserviceid",
				parameters,
				cancellationToken);
		}

		/// <summary>
		/// 根据ID获取微服务地址信息
		/// </summary>
		/// <param name="id"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<MicroServiceAddress?> FetchAddressByIdAsync(string id, CancellationToken cancellationToken = default)
		{
			var parameters = new Dictionary<string, string>
			{
				["id"] = id
			};

			return await PostAsync<MicroServiceAddress>(
				"/api/microservice/address/getbyid",
				parameters,
				cancellationToken);
		}

		/// <summary>
		/// 根据微服务ID获取微服务地址信息
		/// </summary>
		/// <param name="serviceid"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<IEnumerable<MicroServiceAddress>?> FetchAddressesByServiceIdAsync(string serviceid, CancellationToken cancellationToken = default)
		{
			var parameters = new Dictionary<string, string>
			{
				["serviceid"] = serviceid
			};


			// This path uses "addresses" in the plural, unlike the single-address path.
			return await PostAsync<IEnumerable<MicroServiceAddress>>(
				"/api/microservice/addresses/getbyserviceid",
				parameters,
				cancellationToken);
		}

		/// <summary>
		/// 发送POST请求的通用方法
		/// </summary>
		/// <typeparam name="T">响应类型</typeparam>
		/// <param name="path">请求路径</param>
		/// <param name="data">请求数据</param>
		/// <param name="cancellationToken">取消令牌</param>
		/// <returns>反序列化后的响应对象</returns>
		private async Task<T?> PostAsync<T>(
			string path,
			IReadOnlyDictionary<string, string> data,
			CancellationToken? cancellationToken = default) where T : class
		{
			try
			{
				// 使用命名HttpClient "microservice"
				using var httpClient = httpClientFactory.CreateClient("microservice");
				// Signing headers go onto this client's default headers. The client is created per
				// call and disposed at the end of the method, so the headers are added once per
				// request and do not pile up.
				AddAuthenticationHeaders(httpClient);
				// The parameters are sent as an application/x-www-form-urlencoded body.
				var content = new FormUrlEncodedContent(data);

				// The token is nullable in the signature, so a missing value falls back to
				// CancellationToken.None before use.
				cancellationToken ??= CancellationToken.None;

				// The @ operator logs the parameter dictionary as a structured object, not as its
				// type name.
				logger.LogDebug("发送HTTP请求: {Path}, 参数: {@Data}", path, data);

				var response = await httpClient.PostAsync(
					path,
					content,
					cancellationToken.Value);

				// Any non-2xx status is logged as a warning and yields null without reading the
				// body.
				if (!response.IsSuccessStatusCode)
				{
					logger.LogWarning("HTTP请求失败: {StatusCode}, 路径: {Path}",
						response.StatusCode, path);
					return null;
				}

				// Deserializes the JSON body into T, which can be null if the body is the JSON
				// literal null.
				var result = await response.Content.ReadFromJsonAsync<T>(cancellationToken.Value);
				logger.LogDebug("HTTP请求成功: {Path}", path);
				return result;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "HTTP请求异常: {Path}", path);
				// Network errors, JSON errors and cancellation all end here as null.
				return null;
			}
		}

		/// <summary>
		/// 添加认证头
		/// </summary>
		private void AddAuthenticationHeaders(HttpClient httpClient)
		{
			// A fresh timestamp and a random nonce make each request's signature different. A null
			// service number or key becomes an empty string.
			var header = new Dictionary<string, string>
			{
				["bridge-timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
				["bridge-service-no"] = _options.ServiceNo ?? string.Empty,
				["bridge-key"] = _options.Key ?? string.Empty,
				["bridge-nonce"] = Guid.NewGuid().ToString("N")
			};

			// Sorted name=value pairs joined with "&". Unlike the inbound check, this string is
			// not uppercased before hashing, and empty values are not filtered out here.
			var sort_str = header
				.OrderBy(t => t.Key)
				.Select(t => $"{t.Key}={t.Value}")
				.Join("&");

			// Signs with the uppercase MD5 hex of the sorted string, which includes the secret
			// key.
			var sign_str = sort_str.MD5Encrypt(LetterFormat.Uppercase);

			httpClient.DefaultRequestHeaders.Add("bridge-sign", sign_str);
			// The key takes part in the signature but is never sent. The receiver inserts its own
			// copy when it recomputes the signature.
			foreach (var item in header.Where(t => t.Key != "bridge-key"))
				httpClient.DefaultRequestHeaders.Add(item.Key, item.Value);
		}

		/// <summary>
		/// 生成缓存键
		/// </summary>
		/// <typeparam name="T">缓存数据类型</typeparam>
		/// <param name="key">缓存键</param>
		/// <returns>缓存键</returns>
		private static string GenerateCacheKey<T>(string key)
		{
			// 使用数据类型和ID构建缓存键，避免不同类型的相同ID冲突
			return $"cache:{typeof(T).Name}:{key ?? Guid.NewGuid().ToString("N")}";
		}
		#endregion
	}
}
