namespace Welverel.Microbridge.Extensions.Services
{
	/// <summary>
	/// Microbridge 基本配置
	/// </summary>
	public class MicrobridgeOptionsBase
	{
		/// <summary>
		/// 获取或设置 Microbridge 服务端的基地址
		/// </summary>
		public string Url { get; set; } = string.Empty;

		/// <summary>
		/// 获取或设置与 Microbridge 服务端共享的密钥
		/// </summary>
		public string? Key { get; set; }
	}
}
