using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using LiteNetLib.Layers;

namespace ManKind.Net;

/// <summary>
/// A 32-byte symmetric key, and a short public handle on it for the wire.
/// <para>The id lets the receiving end find the key among its many without
/// trial decryption against all of them: 8 bytes of its SHA-256.</para>
/// </summary>
public sealed class SessionKey(byte[] key)
{
    /// <summary>
    /// The length check runs before Id is computed, because initializers run in declaration order.
    /// A key of the wrong length throws before it is hashed.
    /// </summary>
    public byte[] Key { get; } = key.Length == 32 ? key
        : throw new ArgumentException("session keys are 32 bytes", nameof(key));

    /// <summary>8-byte public handle, derived from the key (see class doc).</summary>
    public byte[] Id { get; } = SHA256.HashData(key)[..8];

    public string IdHex => Convert.ToHexString(Id);
    public string Base64 => Convert.ToBase64String(Key);

    public static SessionKey Generate() => new(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// A null or empty string yields null. Malformed base64 throws FormatException, and a decoded
    /// key that is not 32 bytes throws ArgumentException.
    /// </summary>
    public static SessionKey? FromBase64(string? b64)
        => string.IsNullOrEmpty(b64) ? null : new(Convert.FromBase64String(b64));
}

/// <summary>
/// Packet-level AEAD between a client and its server.
/// <para>
/// Packet format:
/// <code>[ keyId:8 ][ nonce:12 ][ ciphertext ][ tag:16 ]</code>
/// 36 bytes of overhead per packet and no added round trips. The key id
/// selects the key; each endpoint is bound to one key.
/// </para>
/// <para>
/// AES-GCM: the authentication tag makes forged/tampered packets fail cleanly
/// (the layer sets a zero length and the packet is dropped), and nonces are
/// random 96-bit values.
/// </para>
/// <para>
/// DoS hardening: a datagram from a bound endpoint is only ever processed
/// against that endpoint's key, and an endpoint is only bound after a packet
/// authenticated. Unknown key ids are resolved through a rate-limited callback
/// (at most MaxLookupsPerSecond per second across all endpoints); ids the
/// callback does not know get a short negative cache.
/// </para>
/// </summary>
public sealed class SecureLayer : PacketLayerBase
{
    private sealed class Cipher(SessionKey key)
    {
        public readonly SessionKey Key = key;
        /// <summary>
        /// One AesGcm per key with a 16-byte tag. Outbound and inbound calls both lock on the
        /// Cipher that owns it.
        /// </summary>
        public readonly AesGcm Aes = new(key.Key, TagSize);
    }

    /// <summary>
    /// Keys are always normalised endpoints, so an IPv4-mapped IPv6 address and its plain IPv4 form
    /// share one binding.
    /// </summary>
    readonly ConcurrentDictionary<IPEndPoint, Cipher> _byEndpoint = new();
    /// <summary>
    /// Entries added here stay after Forget. Only the endpoint binding is removed.
    /// </summary>
    readonly ConcurrentDictionary<string, Cipher> _byId = new();

    // Short-lived negative cache: key ids the resolver did not know, with the
    // tick count until which they are not looked up again.
    readonly ConcurrentDictionary<string, long> _misses = new();

    private const int IdSize = 8;            // SHA-256(key)[..8]
    private const int NonceSize = 12;        // AES-GCM standard nonce
    private const int TagSize = 16;          // AES-GCM authentication tag
    /// <summary>
    /// 8 + 12 + 16 = 36 bytes per packet.
    /// </summary>
    public const int Overhead = IdSize + NonceSize + TagSize;

    public SecureLayer() : base(Overhead)
    {
    }

    /// <summary>
    /// When set, traffic from endpoints without a bound key is dropped.
    /// </summary>
    public bool RequireEncryption { get; init; }

    /// <summary>
    /// Resolves an unknown key id to a key. May return null (unknown); the result
    /// is validated against the id before anything is cached or trusted.
    /// <para>The limiter in front of it means a flood of distinct bogus ids does a
    /// bounded number of lookups, not one per datagram. Without a callback,
    /// unknown ids are just dropped.</para>
    /// </summary>
    public Func<string, SessionKey?>? Resolve { get; init; }

    /// <summary>SessionKey lookups allowed per 1-second window across all endpoints.</summary>
    public int MaxLookupsPerSecond { get; init; } = 200;

    private long _lookupsThisSecond;
    /// <summary>
    /// Seconds of Environment.TickCount64 (milliseconds / 1000).
    /// </summary>
    private long _lookupSecond;     // tick second the counter belongs to

    /// <summary>Binds a key to <paramref name="server"/> so that its traffic is encrypted.</summary>
    public void Bind(IPEndPoint server, SessionKey key)
        => _byEndpoint[Normalize(server)] = new Cipher(key);

    /// <summary>The id of the key protecting <paramref name="endPoint"/>'s traffic, or null.</summary>
    public string? KeyIdOf(IPEndPoint endPoint)
        => _byEndpoint.TryGetValue(Normalize(endPoint), out var c) ? c.Key.IdHex : null;

    /// <summary>
    /// Once forgotten, the endpoint is bound again by its next packet that authenticates.
    /// </summary>
    public void Forget(IPEndPoint endPoint) => _byEndpoint.TryRemove(Normalize(endPoint), out _);

    static IPEndPoint Normalize(IPEndPoint ep) =>
        new(ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address, ep.Port);

    /// <summary>Packets dropped since start.</summary>
    public long Dropped;

    public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
    {
        // With no bound key, the packet leaves unencrypted, unless RequireEncryption is set; then
        // length 0 drops it.
        if (!_byEndpoint.TryGetValue(Normalize(endPoint), out var c))
        {
            if (RequireEncryption)
            {
                Interlocked.Increment(ref Dropped);
                length = 0;
            }
            return;
        }

        var packet = new byte[length + Overhead];
        c.Key.Id.CopyTo(packet, 0);
        var nonce = packet.AsSpan(IdSize, NonceSize);
        // Every packet gets a fresh random nonce, carried in the packet so the receiver reads it
        // back.
        RandomNumberGenerator.Fill(nonce);

        // One AesGcm instance per key is shared, so its use is serialised.
        lock (c)
        {
            // The ciphertext has the plaintext's length and starts at offset 20, with the tag
            // right after it. The key id is authenticated as associated data.
            c.Aes.Encrypt(nonce,
                data.AsSpan(offset, length),
                packet.AsSpan(IdSize + NonceSize, length),
                packet.AsSpan(IdSize + NonceSize + length, TagSize),
                c.Key.Id);                      // associated data: key id, so it cannot be swapped
        }

        // The caller's buffer is replaced, so offset must restart at 0.
        data = packet;
        offset = 0;
        length = packet.Length;
    }

    public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
    {
        var ep = Normalize(endPoint);
        // Passthrough happens only when nothing is bound here, encryption is not required and
        // there is no resolver. A bound endpoint's packets are always decrypted.
        if (!_byEndpoint.TryGetValue(ep, out var bound) && !RequireEncryption && Resolve == null)
            return;                             // transparent mode, nothing to do with it

        // At least 36 bytes are needed for the id, nonce and tag. Exactly 36 means an empty
        // payload.
        if (length < Overhead) { Drop(ref length); return; }

        // Convert.ToHexString gives uppercase, which is the same form as IdHex, so string
        // comparison and dictionary lookup agree.
        string id = Convert.ToHexString(data, 0, IdSize);
        if (bound != null && bound.Key.IdHex != id)
        {
            // Never a reason to replace what this endpoint is keyed with: a
            // spoofed UDP source address must not be able to take over that slot.
            Drop(ref length);
            return;
        }

        // Decrypt with the bound key when there is one, else the resolved key —
        // the resolved key always matches the packet's id (FindKey checks), so
        // a tag failure proves the packet does not belong to that key.
        var c = bound ?? FindKey(id);
        if (c == null) { Drop(ref length); return; }

        int cipherLength = length - Overhead;
        var plain = new byte[cipherLength];

        try
        {
            lock (c)
            {
                c.Aes.Decrypt(
                    data.AsSpan(IdSize, NonceSize),
                    data.AsSpan(IdSize + NonceSize, cipherLength),
                    data.AsSpan(IdSize + NonceSize + cipherLength, TagSize),
                    plain,
                    c.Key.Id);
            }
        }
        catch (CryptographicException)
        {
            // When authentication fails, the packet is dropped and the endpoint stays unbound.
            Drop(ref length);
            return;
        }

        // Only a packet that authenticated may bind the endpoint to this key.
        if (bound == null) _byEndpoint[ep] = c;

        // Plaintext lives in a new array. The received buffer is left as it was.
        data = plain;
        length = cipherLength;
    }

    // Resolves an unknown key id through the host's lookup, rate-limited and
    // negatively cached so a datagram flood of bogus ids costs a bounded number
    // of lookups per second instead of one per datagram.
    Cipher? FindKey(string id)
    {
        // A cached key bypasses both the negative cache and the rate limit.
        if (_byId.TryGetValue(id, out var cached)) return cached;
        if (Resolve is null) return null;

        long now = Environment.TickCount64;
        // Expired entries are not removed. The next miss for the same id overwrites them.
        if (_misses.TryGetValue(id, out long until) && until > now)
            return null;

        long sec = now / 1000;
        // The first caller to see a new second zeroes the counter for that window.
        if (Interlocked.Exchange(ref _lookupSecond, sec) != sec)
            Interlocked.Exchange(ref _lookupsThisSecond, 0);
        // Every attempt counts against the budget, including ones that find nothing. An
        // over-budget id is not recorded as a miss, so a real key can still resolve in the next
        // second.
        if (Interlocked.Increment(ref _lookupsThisSecond) > MaxLookupsPerSecond)
            return null;            // over budget this second — dropped without caching a miss

        var key = Resolve(id);
        // A key that does not hash to the requested id counts as unknown, so the resolver cannot
        // attach a different key to this id.
        if (key == null || key.IdHex != id)
        {
            // Misses are cached for 5000 ms, so one bogus id costs at most one lookup per 5
            // seconds.
            _misses[id] = now + 5000;
            return null;
        }
        return _byId[id] = new Cipher(key);
    }

    void Drop(ref int length)
    {
        Interlocked.Increment(ref Dropped);
        length = 0;
    }
}
