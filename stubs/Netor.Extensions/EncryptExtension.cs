// Netor.Extensions 包的替身（此处的包源不提供该包）
using System.Security.Cryptography;
using System.Text;

namespace Netor.Extensions.EncryptExtensions
{
	/// <summary>
	/// 加密扩展方法
	/// </summary>
	public static class EncryptExtension
	{
		/// <summary>
		/// 计算字符串 UTF-8 字节的 MD5，按指定大小写返回十六进制字符串
		/// </summary>
		public static string MD5Encrypt(this string value, LetterFormat format)
		{
			var hex = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value)));
			return format == LetterFormat.Uppercase ? hex : hex.ToLowerInvariant();
		}
	}
}
