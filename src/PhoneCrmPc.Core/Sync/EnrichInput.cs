namespace PhoneCrmPc.Core.Sync;

// Saisie utilisateur consolidée (identité + numéro d'affichage).
public sealed record EnrichInput(string Name, string Company, string Number, string Email, string Role);
