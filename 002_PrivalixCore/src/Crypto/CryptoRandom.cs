using System.Security.Cryptography;

namespace Privalix.Core.Crypto;

public static class CryptoRandom
{
    /// <summary>İşletim sistemi CSPRNG'si; düşük entropili üretme yolu yoktur.</summary>
    public static byte[] Bytes(int count)
    {
        var bytes = new byte[count];
        RandomNumberGenerator.Fill(bytes);
        return bytes;
    }

    /// <summary>[0, exclusiveUpperBound) aralığında düzgün dağılımlı rastgele sayı.</summary>
    public static int Next(int exclusiveUpperBound)
    {
        // An upper bound below 1 leaves no possible value, so it throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(exclusiveUpperBound, 1);
        return RandomNumberGenerator.GetInt32(exclusiveUpperBound);
    }
}
