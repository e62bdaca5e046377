/*
 * Pairs this client with a receiver by sending its id, name and six-digit PIN over one control
 * connection, then reading back a single reply. All input is checked before any connection opens.
 * An "error" reply surfaces the TV's message. Any other reply must have type "paired", a token
 * accepted by Protocol.IsToken, and a receiver id matching the advertised one.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ScreenShare.Windows.Transport;

/// <summary>Raised when a stored token no longer authenticates.</summary>
public sealed class PairingRequiredException : InvalidOperationException
{
    public PairingRequiredException(string message) : base(message)
    {
    }
}

/// <summary>Exchanges the TV PIN for a bearer token.</summary>
public static class PairingClient
{
    public static async Task<PairResult> PairAsync(
        ReceiverInfo receiver,
        string clientId,
        string clientName,
        string pin,
        CancellationToken cancellationToken)
    {
        Protocol.ValidateIdentity(clientId);
        // The range check accepts only ASCII '0' to '9', so "12a456" or a five-digit "12345" is
        // rejected.
        if (pin.Length != 6 || pin.Any(static c => c is < '0' or > '9'))
            throw new ArgumentException("Enter the six-digit PIN shown on the TV.", nameof(pin));
        if (string.IsNullOrWhiteSpace(clientName) || clientName.Length > 64 || clientName.Any(char.IsControl))
            throw new ArgumentException("Client name must contain 1–64 printable characters.", nameof(clientName));

        using var connection = await Protocol.ConnectAsync(receiver, cancellationToken).ConfigureAwait(false);
        await Protocol.WriteControlAsync(connection.Stream, new
        {
            type = "pair",
            clientId,
            clientName,
            pin
        }, cancellationToken).ConfigureAwait(false);

        using var response = await Protocol.ReadControlAsync(connection.Stream, cancellationToken).ConfigureAwait(false);
        var root = response.RootElement;
        var type = Protocol.GetString(root, "type");
        if (type == "error")
            throw new InvalidOperationException(Protocol.GetString(root, "message") ?? "Pairing was rejected by the TV.");

        var token = Protocol.GetString(root, "token");
        var receiverId = Protocol.GetString(root, "receiverId");
        // Both ids are parsed as Guids and compared as values, so differences in case or braces
        // between the two strings still match. An advertised Id that is not a Guid makes pairing
        // fail.
        if (type != "paired" || !Protocol.IsToken(token) || !Guid.TryParse(receiverId, out var returnedReceiverId) ||
            !Guid.TryParse(receiver.Id, out var advertisedReceiverId) || returnedReceiverId != advertisedReceiverId)
        {
            throw new InvalidDataException("The TV returned an invalid pairing response.");
        }

        // The id is returned in Guid's default lowercase hyphenated form, not as the raw string
        // the TV sent.
        return new PairResult(token!, returnedReceiverId.ToString());
    }
}
