using Microsoft.AspNetCore.Http;

namespace Welverel.Microbridge.Extensions.Services
{
	/// <summary>
	/// Microbridge 服务接口
	/// </summary>
	public interface IMicrobridgeService
	{
		/// <summary>
		/// 校验请求头中是否包含Microbridge授权标识
		/// </summary>
		(bool, string) IsMicrobridgeAuthorization(HttpContext context);

		/// <summary>
		/// 根据ID获取微服务信息（带缓存）
		/// </summary>
		Task<MicroService?> GetServiceByIDAsync(string id, CancellationToken cancellationToken = default);

		/// <summary>
		/// 根据编号获取微服务信息（带缓存）
		/// </summary>
		Task<MicroService?> GetServiceByNoAsync(string no, CancellationToken cancellationToken = default);

		/// <summary>
		/// 根据ID获取微服务属性（带缓存）
		/// </summary>
		Task<MicroServiceProperty?> GetPropertyByIDAsync(string id, CancellationToken cancellationToken = default);

		/// <summary>
		/// 根据微服务ID获取微服务属性（带缓存）
		/// </summary>
		Task<IEnumerable<MicroServiceProperty>> GetPropertyByServicIDAsync(string serviceid, CancellationToken cancellationToken);

		/// <summary>
		/// 根据ID获取微服务地址信息（带缓存）
		/// </summary>
		Task<MicroServiceAddress?> GetAddressByIDAsync(string id, CancellationToken cancellationToken = default);

		/// <summary>
		/// 根据微服务ID获取微服务地址信息（带缓存）
		/// </summary>
		Task<IEnumerable<MicroServiceAddress>> GetAddressByMicroServiceIDAsync(string serviceid, CancellationToken cancellationToken = default);
	}
}
