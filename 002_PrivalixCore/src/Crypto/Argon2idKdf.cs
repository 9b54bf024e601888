/*
 * Turns a secret string into a 32-byte key with Argon2id, from the UTF-8 bytes of the secret, a
 * caller-supplied salt and a cost record. Argon2Params holds memory in KiB, passes and lanes,
 * offers preset costs and a settable floor, and Stronger merges two records field by field. Derive
 * validates the record first, so a bad record throws before any hashing.
 */
using System.Text;
using Konscious.Security.Cryptography;

namespace Privalix.Core.Crypto;

/// <summary>
/// Argon2id parametreleri: bellek (KiB), iterasyon, paralellik.
/// </summary>
public sealed record Argon2Params(int MemoryKiB, int Iterations, int Parallelism)
{
    /// <summary>
    /// 128 * 1024 = 131072 KiB (128 MiB), 4 passes, 2 lanes; Stronger(Default, Fast) returns these
    /// same values, since every field of Default is the larger.
    /// </summary>
    public static Argon2Params Default { get; } = new(MemoryKiB: 128 * 1024, Iterations: 4, Parallelism: 2);

    /// <summary>
    /// Wrap-slot Argon2 parametre zemini; varsayılanı <see cref="Default"/>tur
    /// ve değiştirilebilir.
    /// </summary>
    public static Argon2Params WrapFloor { get; set; } = Default;

    public static Argon2Params Fast { get; } = new(MemoryKiB: 8 * 1024, Iterations: 2, Parallelism: 1);

    /// <summary>
    /// Her parametrede iki değerden büyük olanı alır.
    /// </summary>
    public static Argon2Params Stronger(Argon2Params a, Argon2Params b) => new(
        Math.Max(a.MemoryKiB, b.MemoryKiB),
        Math.Max(a.Iterations, b.Iterations),
        Math.Max(a.Parallelism, b.Parallelism));

    /// <summary>Parametreleri doğrular; geçersizse <see cref="InvalidDataException"/> atar.</summary>
    public void Validate()
    {
        // 1024 KiB is the lowest accepted memory cost: Fast's 8192 KiB passes, 512 would throw.
        if (MemoryKiB < 1024)
        {
            throw new InvalidDataException("Argon2 bellek parametresi geçersiz.");
        }

        if (Iterations < 1)
        {
            throw new InvalidDataException("Argon2 iterasyon parametresi geçersiz.");
        }

        if (Parallelism < 1)
        {
            throw new InvalidDataException("Argon2 paralellik parametresi geçersiz.");
        }
    }
}

public static class Argon2idKdf
{
    public static byte[] Derive(string secret, byte[] salt, Argon2Params p)
    {
        ArgumentNullException.ThrowIfNull(secret);
        ArgumentNullException.ThrowIfNull(salt);
        p.Validate();

        using var argon = new Argon2id(System.Text.Encoding.UTF8.GetBytes(secret))
        {
            Salt = salt,
            MemorySize = p.MemoryKiB,
            Iterations = p.Iterations,
            DegreeOfParallelism = p.Parallelism
        };
        // The output length is fixed at 32 bytes whatever the cost record.
        return argon.GetBytes(32);
    }
}
