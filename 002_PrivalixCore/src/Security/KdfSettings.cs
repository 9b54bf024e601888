/*
 * Stores Argon2 memory, iteration and parallelism values as settable properties so they can be
 * saved to the key file. From copies them in, and ToParams rebuilds them.
 */
using Privalix.Core.Crypto;

namespace Privalix.Core.Security;

/// <summary>Anahtar dosyasına yazılan Argon2id parametreleri.</summary>
public sealed class KdfSettings
{
    public int MemoryKiB { get; set; }
    public int Iterations { get; set; }
    public int Parallelism { get; set; }

    public static KdfSettings From(Argon2Params p) => new()
    {
        MemoryKiB = p.MemoryKiB,
        Iterations = p.Iterations,
        Parallelism = p.Parallelism,
    };

    public Argon2Params ToParams() => new(MemoryKiB, Iterations, Parallelism);
}
