using System.Net.Http.Headers;
using System.Text.Json;

namespace PhoneCrmPc.Core.Sync;

/// <summary>
/// Pousse des ordres vers le poste de l'opératrice ou vers son téléphone.
/// Les applications sur place continuent de tirer elles-mêmes `GET /api/commands` ; ce côté PC
/// se contente d'écrire, donc aucun acquittement n'est requis de notre part.
/// </summary>
public sealed class CommandsClient : ApiClientBase
{
    /// <summary>
    /// A short 10-second timeout, since these commands are fire-and-forget and a failed send only
    /// shows a warning.
    /// </summary>
    public CommandsClient(string baseUrl, string secret, HttpClient? http = null)
        : base(baseUrl, secret, http, TimeSpan.FromSeconds(10)) { }

    public Task<bool> DialAsync(string number, CancellationToken ct = default)
        => SendAsync(new { type = "dial", to = number }, ct);

    public Task<bool> SmsAsync(string number, string body, CancellationToken ct = default)
        => SendAsync(new { type = "sms", to = number, body }, ct);

    /// <summary>
    /// The speaker flag is sent as the string "1", and it is left out when false rather than being
    /// sent as "0".
    /// </summary>
    public Task<bool> AnswerAsync(bool speaker = true, CancellationToken ct = default)
        => SendAsync(speaker
            ? new { type = "answer", speaker = "1" }
            : new { type = "answer" }, ct);

    public Task<bool> HangupAsync(CancellationToken ct = default)
        => SendAsync(new { type = "hangup" }, ct);

    /// <summary>
    /// A blank SMS body counts as none, so a plain reject is sent instead of a reject with an empty
    /// message.
    /// </summary>
    public Task<bool> RejectAsync(string? smsBody = null, CancellationToken ct = default)
        => SendAsync(string.IsNullOrWhiteSpace(smsBody)
            ? new { type = "reject" }
            : new { type = "reject", smsBody }, ct);

    /// <summary>
    /// Affiche la fiche d'un numéro SUR LE POSTE de l'opératrice. Vaut aussi bien pour un client
    /// déjà fiché que pour un inconnu.
    /// </summary>
    public Task<bool> OpenContactAsync(
        string number, string title, string note, CancellationToken ct = default)
        => SendAsync(new { type = "open_contact", to = number, title, note }, ct);

    /// <summary>
    /// Demande au téléphone de relire sa boîte SMS pour ce numéro, maintenant, afin que le contenu
    /// manquant arrive au serveur pour se verser dans le thread.
    /// </summary>
    public Task<bool> PullSmsThreadAsync(string number, CancellationToken ct = default)
        => SendAsync(new { type = "sms_thread_pull", to = number }, ct);

    /// <summary>
    /// `false` si la commande n'a pas pu partir : le poste est injoignable ou le relais refuse.
    /// L'appelant peut alors afficher un avertissement ; la suite de l'opération (par exemple
    /// l'écriture dans le CRM) n'est pas interrompue.
    /// </summary>
    private async Task<bool> SendAsync(object body, CancellationToken ct)
    {
        try
        {
            using var req = JsonPost("/api/commands", body);
            using var resp = await Http.SendAsync(req, ct);
            // The subscription state is noted from every reply, failing ones included, before the
            // status is checked.
            await NoteSubscriptionAsync(resp, ct);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
