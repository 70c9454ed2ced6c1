namespace Welverel.Microbridge.Extensions.Services
{
	/// <summary>
	/// 微服务信息
	/// </summary>
	public class MicroService
	{
		/// <summary>
		/// 微服务ID
		/// </summary>
		public string Id { get; set; } = string.Empty;

		/// <summary>
		/// 微服务编号
		/// </summary>
		public string No { get; set; } = string.Empty;

		/// <summary>
		/// 微服务名称
		/// </summary>
		public string Name { get; set; } = string.Empty;

		/// <summary>
		/// 微服务版本号
		/// </summary>
		public string Version { get; set; } = string.Empty;
	}
}
