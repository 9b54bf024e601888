using System;

namespace Privalix.Client;

/// <summary>Arayüz iş parçacığında çalışan, başlatılıp durdurulabilen bir zamanlayıcı.</summary>
public interface IUiTimer
{
    /// <summary>
    /// Interval is settable, so callers can change the tick rate without creating a new timer.
    /// </summary>
    TimeSpan Interval { get; set; }
    void Start();
    void Stop();
}
