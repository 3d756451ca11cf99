using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Util;

// One signing key for the widget conversation tokens. Compiled into the image it
// would be shared by every install forever, so it is generated on first use and
// stored encrypted through the settings repository - which also shares it across
// every node that uses the same database.
public sealed class WidgetKeyStore
{
	public const string SettingName = "Widget.ContinueKey";

	private readonly IServiceScopeFactory _scopes;
	private readonly ChannelSecretProtector _protector;

	private byte[] _key;
	private readonly SemaphoreSlim _gate = new(1, 1);

	public WidgetKeyStore(IServiceScopeFactory scopes, ChannelSecretProtector protector)
	{
		_scopes = scopes;
		_protector = protector;
	}

	public async Task<byte[]> GetAsync(CancellationToken ct = default)
	{
		// Fast path without the gate; after the first load the key is never reloaded for this
		// instance.
		if (_key is not null)
			return _key;

		await _gate.WaitAsync(ct);
		try
		{
			// Checked again under the gate, so concurrent first callers load or create only one
			// key.
			if (_key is not null)
				return _key;

			using var scope = _scopes.CreateScope();
			var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();

			byte[] key = null;
			// The stored value is unprotected and then base64-decoded; a bad or empty value falls
			// through to a new key.
			var stored = _protector.Unprotect(await settings.LoadSettingAsync(SettingName, ct));
			if (!string.IsNullOrEmpty(stored))
			{
				try { key = Convert.FromBase64String(stored); }
				catch (FormatException) { key = null; }
			}

			// A stored key shorter than 32 bytes is replaced and overwritten, which revokes its
			// tokens.
			if (key is null || key.Length < 32)
			{
				key = RandomNumberGenerator.GetBytes(32);
				// A fresh key also revokes every widget conversation issued before it.
				await settings.SaveSettingAsync(SettingName, _protector.Protect(Convert.ToBase64String(key)), ct);
			}

			return _key = key;
		}
		finally
		{
			_gate.Release();
		}
	}
}
