using System;
using System.Numerics;
using System.Security.Cryptography;

namespace RalteVex.Mikrotik.WireGuard;

/// <summary>
/// A WireGuard identity: an X25519 keypair, base64-encoded the way wg(1) and wg-quick expect.
/// </summary>
public sealed record WireGuardKeyPair(string PrivateKey, string PublicKey);

/// <summary>
/// X25519 key handling for WireGuard, using the RFC 7748 Montgomery ladder over System.Numerics.BigInteger.
/// </summary>
public static class WireGuardKeys
{
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger A24 = 121665;

    /// <summary>Generates a fresh keypair.</summary>
    public static WireGuardKeyPair GenerateKeyPair()
    {
        var privateKey = GeneratePrivateKey();
        return new WireGuardKeyPair(privateKey, GetPublicKey(privateKey));
    }

    public static string GeneratePrivateKey()
    {
        // A key is 32 random bytes clamped at creation, so the stored private key is already in
        // RFC 7748 form.
        var raw = RandomNumberGenerator.GetBytes(32);
        Clamp(raw);
        return Convert.ToBase64String(raw);
    }

    /// <summary>Preshared keys are opaque 32-byte blobs, not curve points, so they are random rather than derived.</summary>
    public static string GeneratePresharedKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public static string GetPublicKey(string privateKey)
    {
        var scalar = DecodeKey(privateKey, nameof(privateKey));
        var basePoint = new byte[32];
        // The other 31 bytes stay zero, so the little-endian value is exactly 9.
        basePoint[0] = 9; // u = 9 is the standard X25519 basepoint
        return Convert.ToBase64String(ScalarMult(scalar, basePoint));
    }

    /// <summary>
    /// WireGuard transports any 32-byte value, so this only rejects strings that are not keys at all
    /// (null, empty, truncated base64, or the wrong decoded length).
    /// </summary>
    public static bool IsValidKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        // The buffer has one spare byte, so a value that decodes to more than 32 bytes fails
        // TryFromBase64String instead of being cut to 32, and the length check catches it.
        Span<byte> buffer = stackalloc byte[33];
        return Convert.TryFromBase64String(key.Trim(), buffer, out var written) && written == 32;
    }

    /// <summary>RFC 7748 X25519 (curve25519 Montgomery ladder).</summary>
    public static byte[] ScalarMult(byte[] scalar, byte[] uCoordinate)
    {
        if (scalar.Length != 32 || uCoordinate.Length != 32)
            throw new ArgumentException("X25519 inputs are 32 bytes.");

        var k = (byte[])scalar.Clone();
        // The caller's array is cloned first, so clamping here never changes it; a key that is
        // already clamped stays the same.
        Clamp(k);
        var kInt = ToBigInteger(k);

        var u = (byte[])uCoordinate.Clone();
        // Clearing bit 255 keeps u below 2^255; the value may still be at or above p, which the %
        // P reduces.
        u[31] &= 0x7F; // RFC 7748 masks the most significant bit away before decoding u
        var uInt = ToBigInteger(u) % P;

        BigInteger x2 = 1, z2 = 0, x3 = uInt, z3 = 1;
        var swap = 0;

        // Bit 255 is always clear after clamping, so the ladder starts at bit 254, which clamping
        // always sets.
        for (var t = 254; t >= 0; t--)
        {
            var kt = (int)((kInt >> t) & 1);
            // The XOR swaps only when this bit differs from the previous one. For bits 1,1 there
            // is one swap, then none.
            swap ^= kt;
            ConditionalSwap(swap, ref x2, ref x3);
            ConditionalSwap(swap, ref z2, ref z3);
            swap = kt;

            var a = Mod(x2 + z2);
            var aa = Mod(a * a);
            var b = Mod(x2 - z2);
            var bb = Mod(b * b);
            var e = Mod(aa - bb);
            var c = Mod(x3 + z3);
            var d = Mod(x3 - z3);
            var da = Mod(d * a);
            var cb = Mod(c * b);
            x3 = Mod((da + cb) * (da + cb));
            // The new z3 is scaled by the original u, because the difference of the two ladder
            // points is always the input point.
            z3 = Mod(uInt * Mod((da - cb) * (da - cb)));
            x2 = Mod(aa * bb);
            // A24 is (486662 - 2) / 4 = 121665, the curve constant the RFC 7748 ladder formula
            // uses.
            z2 = Mod(e * (aa + A24 * e));
        }

        // This undoes any swap still pending after bit 0, so x2/z2 hold k·u.
        ConditionalSwap(swap, ref x2, ref x3);
        ConditionalSwap(swap, ref z2, ref z3);

        // The inverse is z2^(p-2), since p is prime. When z2 is 0, ModPow gives 0, so the result
        // is all zeros.
        var result = Mod(x2 * BigInteger.ModPow(z2, P - 2, P)); // modular inverse via Fermat
        return ToLittleEndian32(result);
    }

    /// <summary>Clamping per RFC 7748: clear the low 3 bits, clear bit 255, set bit 254.</summary>
    private static void Clamp(byte[] key)
    {
        key[0] &= 0xF8;
        key[31] &= 0x7F;
        key[31] |= 0x40;
    }

    private static byte[] DecodeKey(string key, string parameterName)
    {
        if (!IsValidKey(key))
            throw new ArgumentException("A WireGuard key is 32 bytes encoded as base64 (44 characters).", parameterName);
        return Convert.FromBase64String(key.Trim());
    }

    private static void ConditionalSwap(int swap, ref BigInteger a, ref BigInteger b)
    {
        if (swap == 1)
        {
            var tmp = b;
            b = a;
            a = tmp;
        }
    }

    private static BigInteger Mod(BigInteger value)
    {
        var r = value % P;
        // The C# % operator keeps the sign of the dividend, so a negative difference such as x2 -
        // z2 is moved back into the range [0, p).
        return r.Sign < 0 ? r + P : r;
    }

    private static BigInteger ToBigInteger(byte[] littleEndian) => new(littleEndian, isUnsigned: true, isBigEndian: false);

    private static byte[] ToLittleEndian32(BigInteger value)
    {
        var raw = value.ToByteArray(isUnsigned: true, isBigEndian: false);
        var output = new byte[32];
        // The result is below p, which is less than 2^255, so it fits in 32 bytes; shorter arrays
        // are padded with zeros at the high end.
        Array.Copy(raw, output, Math.Min(32, raw.Length));
        return output;
    }
}
