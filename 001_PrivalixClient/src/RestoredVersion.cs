namespace Privalix.Client;

/// <summary>Geçmiş penceresinde geri yüklenmek üzere seçilen sürüm; başlığı olmayan sürümde Title null.</summary>
public sealed record RestoredVersion(string Body, string? Title);
