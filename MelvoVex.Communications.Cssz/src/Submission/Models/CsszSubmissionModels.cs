namespace MelvoVex.Communications.Cssz.Submission.Models;

/// <summary>
/// Server režim CSSZ – určuje, kam se podání posílá.
/// </summary>
public enum CsszServerMode
{
    /// <summary>Testovací prostředí ČSSZ.</summary>
    Test,

    /// <summary>Produkční prostředí ČSSZ.</summary>
    Production,
}

/// <summary>
/// Stav zpracování podání u ČSSZ.
/// </summary>
public enum CsszSubmissionState
{
    /// <summary>Podání je čeká na frontu (lokální stav).</summary>
    Pending = 0,

    /// <summary>Podání je ve zpracování u ČSSZ.</summary>
    Processing = 1,

    /// <summary>Podání bylo úspěšně zpracováno.</summary>
    Done = 2,

    /// <summary>Podání bylo odmítnuto (validace selhala).</summary>
    Rejected = 3,

    /// <summary>Technická chyba při komunikaci.</summary>
    Error = 4,

    /// <summary>Timeout – podání nebylo ve správný čas zpracováno.</summary>
    Timeout = 5,
}
