// Netor.Extensions 包的替身（此处的包源不提供该包）
namespace Netor.Extensions
{
	/// <summary>
	/// 字符串扩展方法
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// 字符串既不为 null 也不为空
		/// </summary>
		public static bool IsNotNullOrEmpty(this string? value) => !string.IsNullOrEmpty(value);
	}
}
