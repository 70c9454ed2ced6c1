// Netor.Extensions 包的替身（此处的包源不提供该包）
namespace Netor.Extensions
{
	/// <summary>
	/// 十六进制字符串的字母大小写
	/// </summary>
	public enum LetterFormat
	{
		/// <summary>
		/// 大写
		/// </summary>
		Uppercase
	}
}
