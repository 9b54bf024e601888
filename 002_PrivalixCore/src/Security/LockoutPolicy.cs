namespace Privalix.Core.Security;

/// <summary>
/// Art arda hatalı açma denemelerinden sonra beklenecek süre. İlk
/// <see cref="FreeAttempts"/> hata beklemesizdir; sonrasında bekleme her hatada ikiye katlanır.
/// </summary>
public static class LockoutPolicy
{
    public const int FreeAttempts = 5;
    public static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(30);

    /// <summary>Son hatadan bu yana geçen süre düşülmüş kalan bekleme; yoksa sıfır.</summary>
    public static TimeSpan Remaining(int failedAttempts, DateTimeOffset lastFailureUtc, DateTimeOffset nowUtc)
    {
        if (failedAttempts < FreeAttempts)
            return TimeSpan.Zero;
        int doublings = Math.Min(failedAttempts - FreeAttempts, 10);
        TimeSpan wait = TimeSpan.FromTicks(Math.Min(FirstWait.Ticks << doublings, MaxWait.Ticks));
        TimeSpan remaining = wait - (nowUtc - lastFailureUtc);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
