using Privalix.Core.Sync;
using Privalix.Core.Vault;

namespace Privalix.Client;

/// <summary>
/// Privalix Bulut ile arka planda eşzamanlama: başlarken bir tur, sonra her <see cref="Interval"/>'da
/// bir ve her değişiklikten <see cref="AfterEditDelay"/> sonra. Aynı anda tek tur çalışır.
/// </summary>
public sealed class SyncScheduler : IDisposable
{
    public static TimeSpan Interval { get; } = TimeSpan.FromMinutes(5);

    public static TimeSpan AfterEditDelay { get; } = TimeSpan.FromSeconds(10);

    private readonly PrivalixVault _vault;
    private readonly AppSettings _settings;
    private readonly SemaphoreSlim _onePass = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Timer _periodic;
    private readonly Timer _afterEdit;
    private bool _disposed;

    public SyncScheduler(PrivalixVault vault, AppSettings settings)
    {
        _vault = vault;
        _settings = settings;
        _periodic = new Timer(_ => _ = RunAsync("zamanlı"));
        _afterEdit = new Timer(_ => _ = RunAsync("değişiklik"));
    }

    /// <summary>Ayarlardan canlı okunur: bulut kapatılınca turlar bir şey yapmadan döner.</summary>
    public bool IsEnabled => _settings.CloudActive;

    /// <summary>Durum metni; arayüz iş parçacığı dışından da gelebilir.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Hemen bir tur, sonra her <see cref="Interval"/>'da bir.</summary>
    public void Start()
    {
        if (!_disposed) _periodic.Change(TimeSpan.Zero, Interval);
    }

    /// <summary>Son değişiklikten <see cref="AfterEditDelay"/> sonra bir tur; her çağrı bekleyişi baştan başlatır.</summary>
    public void NoteChanged()
    {
        if (!_disposed) _afterEdit.Change(AfterEditDelay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Bir eşzamanlama turu; süren bir tur varsa onun bitmesini bekler. Hata fırlatmaz.</summary>
    public async Task RunAsync(string reason)
    {
        if (_disposed || !IsEnabled) return;
        try
        {
            await _onePass.WaitAsync(_stop.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            string server = _settings.SyncServerUrl;
            using var client = new SyncClient(server, SyncProtocol.AuthToken(_vault.Keys.MasterKey));
            SyncReport report = await new SyncAgent(_vault, client, server).SynchroniseAsync(_stop.Token);
            if (report.Message == null)
            {
                _settings.LastSyncUtc = DateTimeOffset.UtcNow;
                _settings.Save();
            }
            StatusChanged?.Invoke(report.Summary);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Eşzamanlama ({reason}) başarısız: " + ex.Message);
        }
        finally
        {
            _onePass.Release();
        }
    }

    /// <summary>
    /// Kilitlenirken ve kapanırken son gönderim: en çok <paramref name="timeout"/> bekler. Tur bir
    /// işçi iş parçacığında döner, arayüz iş parçacığında beklemek kilitlenmeye yol açmaz.
    /// </summary>
    public void RunFinalPush(TimeSpan timeout)
    {
        if (_disposed || !IsEnabled) return;
        _afterEdit.Change(Timeout.Infinite, Timeout.Infinite);
        Task.Run(() => RunAsync("kapanış")).Wait(timeout);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _periodic.Dispose();
        _afterEdit.Dispose();
        _stop.Cancel();
    }
}
