namespace Welverel.Microbridge.Extensions.Services
{
	/// <summary>
	/// 微服务地址
	/// </summary>
	public class MicroServiceAddress
	{
		/// <summary>
		/// 地址ID
		/// </summary>
		public string Id { get; set; } = string.Empty;

		/// <summary>
		/// 所属微服务ID
		/// </summary>
		public string ServiceId { get; set; } = string.Empty;

		/// <summary>
		/// 地址
		/// </summary>
		public string Url { get; set; } = string.Empty;
	}
}
