/*
 * Tests IsMicrobridgeAuthorization on requests signed by hand with the shared key: a fresh request
 * passes with an empty message, one whose timestamp is 400 seconds old is refused with the expiry
 * message, and one whose nonce changes after signing is refused.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Welverel.Microbridge.Extensions.Services.Tests
{
	/// <summary>
	/// 校验传入调用的签名与时间戳
	/// </summary>
	public class AuthorizationTests
	{
		private const string Key = "shared-key";

		/// <summary>
		/// 构造一个按共享密钥签名的请求：大写的 k=v 串（含 bridge-key）按键排序，以 &amp; 连接后取 MD5
		/// </summary>
		private static DefaultHttpContext SignedContext(long age)
		{
			// Ordinal sorting sets the key order the signed text is built in; bridge-key is hashed
			// but is kept out of the request headers by the loop below, so only a holder of the
			// key can reproduce the sign.
			var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
			{
				["bridge-timestamp"] = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - age).ToString(),
				["bridge-service-no"] = "caller",
				["bridge-nonce"] = "n1",
				["bridge-key"] = Key,
			};
			// The joined text is uppercased before hashing, e.g.
			// "BRIDGE-KEY=SHARED-KEY&BRIDGE-NONCE=N1&BRIDGE-SERVICE-NO=CALLER&BRIDGE-TIMESTAMP=<seconds>".
			var text = string.Join("&", headers.Select(t => $"{t.Key}={t.Value}")).ToUpperInvariant();
			var context = new DefaultHttpContext();
			foreach (var item in headers.Where(t => t.Key != "bridge-key"))
				context.Request.Headers[item.Key] = item.Value;
			context.Request.Headers["bridge-sign"] = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
			return context;
		}

		[Fact]
		public void FreshSignedRequestIsAccepted()
		{
			Assert.Equal((true, ""), Bridge.Create("http://127.0.0.1:1", Key).IsMicrobridgeAuthorization(SignedContext(0)));
		}

		[Fact]
		public void StaleTimestampIsRefused()
		{
			Assert.Equal((false, "时间戳无效或已过期"), Bridge.Create("http://127.0.0.1:1", Key).IsMicrobridgeAuthorization(SignedContext(400)));
		}

		[Fact]
		public void HeaderChangedAfterSigningIsRefused()
		{
			var context = SignedContext(0);
			// The sign no longer matches the headers.
			context.Request.Headers["bridge-nonce"] = "n2";
			Assert.False(Bridge.Create("http://127.0.0.1:1", Key).IsMicrobridgeAuthorization(context).Item1);
		}
	}
}
