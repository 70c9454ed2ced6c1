namespace Welverel.Microbridge.Extensions.Services
{
	/// <summary>
	/// 微服务属性
	/// </summary>
	public class MicroServiceProperty
	{
		/// <summary>
		/// 属性ID
		/// </summary>
		public string Id { get; set; } = string.Empty;

		/// <summary>
		/// 所属微服务ID
		/// </summary>
		public string ServiceId { get; set; } = string.Empty;

		/// <summary>
		/// 属性名称
		/// </summary>
		public string Name { get; set; } = string.Empty;

		/// <summary>
		/// 属性值
		/// </summary>
		public string Value { get; set; } = string.Empty;
	}
}
