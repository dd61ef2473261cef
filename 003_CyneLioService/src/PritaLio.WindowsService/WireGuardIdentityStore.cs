/*
 * Loads a WireGuard key pair from disk or, when no file exists, creates one with the wg tool and
 * stores it. Creation runs `genkey`, then feeds that private key to `pubkey` on stdin, checks both
 * with ParseKey, and then Protect writes the pair. On disk the file holds a 9-byte header (magic,
 * version, little-endian length) and then the key pair encrypted with DPAPI machine scope. Load
 * reverses that layout and splits the 64 plain bytes into private and public halves. Every buffer
 * that holds key bytes or the envelope is zeroed before these methods return or throw.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PritaLio.WindowsService;

/// <summary>Persists the long-lived WireGuard identity in DPAPI machine-scope storage.</summary>
internal static class WireGuardIdentityStore
{
	/// <summary>
	/// The same derived entropy is passed to both Protect and Unprotect, so changing this label
	/// makes files already written fail to open.
	/// </summary>
	private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes(
		"PritaLioVpn.WireGuardIdentity.v1"));
	private static ReadOnlySpan<byte> Magic => "XNW1"u8;
	private const byte Version = 1;
	/// <summary>
	/// 4 magic bytes, 1 version byte and a 4-byte payload length: 4 + 1 + 4 = 9.
	/// </summary>
	private const int HeaderSize = 9;
	/// <summary>
	/// Bytes 0 to 31 hold the private key and bytes 32 to 63 the public key, matching the CopyTo
	/// offsets in Protect and the slices in Load.
	/// </summary>
	private const int IdentitySize = 64; // private key followed by public key.

	public static async Task<WireGuardIdentity> LoadOrCreateAsync(
		string path,
		string wgExecutable,
		CancellationToken cancellationToken)
	{
		// An existing file is always loaded and never regenerated, so a corrupt or foreign file
		// throws instead of being replaced.
		if (File.Exists(path)) return Load(path);

		var privateValue = await RunWgAsync(wgExecutable, ["genkey"], input: null, cancellationToken)
			.ConfigureAwait(false);
		byte[] privateKey = ParseKey(privateValue, "generated private");
		byte[]? publicKey = null;
		try
		{
			// Never scan the persisted identity directory here: other Windows nodes
			// and their private keys may share that parent directory.
			var publicValue = await RunWgAsync(
				wgExecutable, ["pubkey"], privateValue, cancellationToken).ConfigureAwait(false);
			publicKey = ParseKey(publicValue, "derived public");
			Protect(path, privateKey, publicKey);
			return new(privateKey, publicKey);
		}
		catch
		{
			// Any failure after key generation, including a publish collision in Protect, zeroes
			// the keys before rethrowing.
			CryptographicOperations.ZeroMemory(privateKey);
			if (publicKey is not null) CryptographicOperations.ZeroMemory(publicKey);
			throw;
		}
	}

	private static WireGuardIdentity Load(string path)
	{
		byte[] envelope = File.ReadAllBytes(path);
		byte[]? protectedPayload = null, plainPayload = null;
		try
		{
			if (envelope.Length < HeaderSize
				|| !Magic.SequenceEqual(envelope.AsSpan(0, Magic.Length))
				|| envelope[Magic.Length] != Version)
				throw new InvalidDataException("WireGuard identity header is invalid.");

			var declaredLength = BinaryPrimitives.ReadInt32LittleEndian(
				envelope.AsSpan(Magic.Length + sizeof(byte), sizeof(int)));
			// The declared length must match the remaining bytes exactly. For example, a 239-byte
			// file must declare 230, so both truncated and padded files are rejected.
			if (declaredLength <= 0 || declaredLength != envelope.Length - HeaderSize)
				throw new InvalidDataException("WireGuard identity length is invalid.");

			protectedPayload = envelope.AsSpan(HeaderSize, declaredLength).ToArray();
			plainPayload = ProtectedData.Unprotect(
				protectedPayload, Entropy, DataProtectionScope.LocalMachine);
			if (plainPayload.Length != IdentitySize)
				throw new InvalidDataException("WireGuard identity payload is invalid.");
			// Each range copies into a new array, so the returned keys survive the zeroing of
			// plainPayload in finally.
			return new([.. plainPayload[..32]], [.. plainPayload[32..]]);
		}
		catch (CryptographicException exception)
		{
			// DPAPI failures, such as a file from another machine or altered ciphertext, surface
			// as InvalidDataException like the header checks.
			throw new InvalidDataException(
				"WireGuard identity cannot be opened on this machine.", exception);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(envelope);
			if (protectedPayload is not null) CryptographicOperations.ZeroMemory(protectedPayload);
			if (plainPayload is not null) CryptographicOperations.ZeroMemory(plainPayload);
		}
	}

	private static void Protect(string path, byte[] privateKey, byte[] publicKey)
	{
		var plainPayload = new byte[IdentitySize];
		byte[]? protectedPayload = null, envelope = null;
		string? temporaryPath = null;
		try
		{
			privateKey.CopyTo(plainPayload, 0);
			publicKey.CopyTo(plainPayload, 32);
			protectedPayload = ProtectedData.Protect(
				plainPayload, Entropy, DataProtectionScope.LocalMachine);
			// The envelope is built in the same layout that Load parses.
			envelope = new byte[HeaderSize + protectedPayload.Length];
			Magic.CopyTo(envelope);
			envelope[Magic.Length] = Version;
			BinaryPrimitives.WriteInt32LittleEndian(
				envelope.AsSpan(Magic.Length + sizeof(byte), sizeof(int)), protectedPayload.Length);
			protectedPayload.CopyTo(envelope, HeaderSize);

			var fullPath = Path.GetFullPath(path);
			var directory = Path.GetDirectoryName(fullPath)
				?? throw new InvalidOperationException("WireGuard identity path has no parent directory.");
			Directory.CreateDirectory(directory);
			// The temporary file sits in the target directory, so File.Move is a rename within one
			// directory. The GUID keeps CreateNew from colliding with other writers.
			temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
			// FileShare.None through File.Move is the atomic publication boundary.
			// File.Replace can mutate the existing identity after an OS failure and
			// is therefore forbidden for this private key material.
			using (var stream = new FileStream(
				temporaryPath, FileMode.CreateNew, FileAccess.Write,
				FileShare.None, 4096, FileOptions.WriteThrough))
			{
				stream.Write(envelope);
				stream.Flush(flushToDisk: true);
			}
			// With overwrite set to false, an identity that appeared meanwhile is never replaced;
			// the move throws instead.
			File.Move(temporaryPath, fullPath, overwrite: false);
			// Clearing the path stops finally from deleting the file that was just published.
			temporaryPath = null;
		}
		finally
		{
			CryptographicOperations.ZeroMemory(plainPayload);
			if (protectedPayload is not null) CryptographicOperations.ZeroMemory(protectedPayload);
			if (envelope is not null) CryptographicOperations.ZeroMemory(envelope);
			// On failure before the move, the partly written temporary file is removed.
			if (temporaryPath is not null) File.Delete(temporaryPath);
		}
	}

	private static byte[] ParseKey(string value, string description)
	{
		try
		{
			// Trim strips the newline the tool prints after the key.
			var key = Convert.FromBase64String(value.Trim());
			// A WireGuard key is 32 bytes, which is 44 Base64 characters.
			if (key.Length != 32)
			{
				CryptographicOperations.ZeroMemory(key);
				throw new InvalidDataException($"WireGuard {description} key is not 256 bits.");
			}
			return key;
		}
		catch (FormatException exception)
		{
			throw new InvalidDataException($"WireGuard {description} key is not valid Base64.", exception);
		}
	}

	private static async Task<string> RunWgAsync(
		string executable,
		IReadOnlyList<string> arguments,
		string? input,
		CancellationToken cancellationToken)
	{
		var startInfo = new System.Diagnostics.ProcessStartInfo(executable)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = input is not null,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

		using var process = System.Diagnostics.Process.Start(startInfo)
			?? throw new InvalidOperationException("Failed to start the official WireGuard tool.");
		if (input is not null)
		{
			// official `wg genkey` emits the private key on stdout;
			// official `wg pubkey` reads that private key only from stdin, never
			// from an inheritable process command line or an inspectable stdout.
			await process.StandardInput.WriteLineAsync(input.AsMemory(), cancellationToken).ConfigureAwait(false);
			// Closing stdin marks the end of input so `pubkey` can finish and exit.
			process.StandardInput.Close();
		}

		// Drain both streams concurrently so neither pipe can deadlock the process.
		var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
		var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
		await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
		string output = await outputTask.ConfigureAwait(false);
		_ = await errorTask.ConfigureAwait(false); // stderr is deliberately not logged

		// Any nonzero exit throws a fixed message, since stderr was read only to drain it.
		if (process.ExitCode != 0)
			throw new InvalidOperationException("The official WireGuard key operation failed.");
		return output.Trim();
	}
}
