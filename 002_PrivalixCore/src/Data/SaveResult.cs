using Privalix.Core.Model;

namespace Privalix.Core.Data;

/// <summary>
/// Not kaydetme sonucu: sonuç türü, saklanan not ve çakışma varsa diğer sürüm.
/// </summary>
public sealed record SaveResult(SaveOutcome Outcome, Note? Stored, Note? TheirVersion)
{
    /// <summary>Kayıt başarıyla yazıldı mı?</summary>
    public bool Success => Outcome == SaveOutcome.Saved;
}
