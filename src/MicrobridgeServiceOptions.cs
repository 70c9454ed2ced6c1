using System.ComponentModel.DataAnnotations;

namespace Welverel.Microbridge.Extensions.Services
{
	/// <summary>
	/// 微服务的配置类，继承自 MicrobridgeOptionsBase
	/// </summary>
	/// <remarks>
	/// MicrobridgeServiceOptions 类是 MicrobridgeOptionsBase 类的子类，继承了 MicrobridgeOptionsBase 中定义的基本 Microbridge 数据服务配置。
	/// 是将应用程序接入 Microbridge 的配置类。
	/// </remarks>
	public class MicrobridgeServiceOptions : MicrobridgeOptionsBase
	{
		/// <summary>
		/// 获取或设置微服务的编号
		/// </summary>
		public string ServiceNo { get; set; } = string.Empty;

		/// <summary>
		/// 获取或设置微服务的版本号
		/// </summary>
		public string Version { get; set; } = "v1.0.0";
	}
}
