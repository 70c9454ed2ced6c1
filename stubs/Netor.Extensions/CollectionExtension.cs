// Netor.Extensions 包的替身（此处的包源不提供该包）
namespace Netor.Extensions.TICollectionExtensions
{
	/// <summary>
	/// 集合扩展方法
	/// </summary>
	public static class CollectionExtension
	{
		/// <summary>
		/// 以分隔符连接字符串序列
		/// </summary>
		public static string Join(this IEnumerable<string> values, string separator) => string.Join(separator, values);
	}
}
