namespace MelvoVex.Communications.Pzp.Services;

/// <summary>
/// Výsledek rozhodnutí, kterou datovou službu doopravdy použít.
/// MS <c>podatelna-client</c> konfigurační parametr; tady odvozujeme z XML root elementu/namespace.
/// </summary>
public readonly record struct PzpSluzbaResolution(string Sluzba, bool AutoSwitchedToXmlV2);
