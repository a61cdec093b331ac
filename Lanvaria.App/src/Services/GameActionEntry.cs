namespace Lanvaria.App.Services;

/// <summary>Ce que l'historique détient d'une tentative de désinstallation de jeu.</summary>
public sealed record GameActionEntry(
    string Title,
    string Path,
    long SizeBytes,
    string Action,
    bool Success,
    string? Error);
