/*
 * Groups HTTP authentication settings: an optional basic credential, an optional async callback
 * that receives a request message, and a header map.
 */
using System.Net;
using System.Net.Http;

namespace MagicWand.Core.Configuration;

public sealed class AuthenticationOptions
{
	public NetworkCredential? BasicCredential { get; set; }
	public Func<HttpRequestMessage, Task>? RequestCallback { get; set; }
	public Dictionary<string, string> Headers { get; set; } = new();
}
