namespace Mivatro.Infrastructure;

/// <summary>Confirmed HTTPS origins that may receive local context uploads.</summary>
public sealed class ContextUploadPolicy
{
	/// <summary>Closed policy used when no origin has been confirmed.</summary>
	public static ContextUploadPolicy Unconfirmed { get; } = new([]);

	private readonly bool _allowLoopbackHttp;
	private readonly HashSet<string> _confirmed = new(StringComparer.Ordinal);

	/// <summary>Indicates that configuration material was invalid and the policy failed closed.</summary>
	public bool InvalidConfiguration { get; }

	/// <param name="confirmedApiBaseUrls">Absolute HTTPS API origins. Invalid material closes the policy.</param>
	/// <param name="allowLoopbackHttp">Also accepts plain HTTP for loopback hosts.</param>
	public ContextUploadPolicy(IEnumerable<string> confirmedApiBaseUrls, bool allowLoopbackHttp = false)
	{
		_allowLoopbackHttp = allowLoopbackHttp;
		foreach (var value in confirmedApiBaseUrls)
		{
			// One bad entry clears the whole set and marks the policy invalid, so a partly valid
			// list allows nothing.
			if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || Key(uri) is not { } key)
			{
				_confirmed.Clear();
				InvalidConfiguration = true;
				return;
			}

			_ = _confirmed.Add(key);
		}
	}

	/// <summary>Returns true only for an API base in the exact confirmed set and only when construction succeeded.</summary>
	public bool Allows(Uri apiBaseUri) =>
		!InvalidConfiguration && Key(apiBaseUri) is { } key && _confirmed.Contains(key);

	private string? Key(Uri uri)
	{
		// Non-HTTPS passes only as HTTP to a loopback host, and only when that option is set.
		if (!uri.IsAbsoluteUri || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
			uri.Host.Contains('*') || uri.Scheme != Uri.UriSchemeHttps &&
			(!_allowLoopbackHttp || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
		{
			return null;
		}

		return $"{uri.Scheme}://{uri.IdnHost.ToLowerInvariant()}:{uri.Port}{uri.GetComponents(UriComponents.Path | UriComponents.KeepDelimiter, UriFormat.UriEscaped)}";
	}
}
