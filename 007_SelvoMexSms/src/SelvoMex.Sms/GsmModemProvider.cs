using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using SelvoMex.Domain.Abstractions;

namespace SelvoMex.Sms;

/// <summary>
/// Envoi des SMS par un modem GSM branche sur un port serie : commandes AT, mode PDU, texte en UCS-2
/// (<see cref="SmsPdu"/>), decoupe en segments concatenes au-dela d'un SMS.
/// </summary>
public sealed class GsmModemProvider : ISmsProvider
{
    /// <summary>Nom du fournisseur dans le reglage <c>Sms.Provider</c>.</summary>
    public const string ProviderName = "GsmModem";

    /// <summary>Fin de saisie d'un PDU apres l'invite <c>&gt;</c> (Ctrl-Z).</summary>
    private const char EndOfPdu = '\u001A';

    /// <summary>Pause entre deux lectures du port quand rien n'est arrive.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);

    private readonly SmsProviderOptions _options;

    /// <summary>Cree le fournisseur sur le port COM et la vitesse configures.</summary>
    public GsmModemProvider(SmsProviderOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    private TimeSpan Timeout => TimeSpan.FromSeconds(_options.ModemTimeoutSeconds);

    /// <inheritdoc />
    public Task SendAsync(string number, string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(number);
        ArgumentNullException.ThrowIfNull(text);

        return Task.Run(() =>
        {
            using var port = Open();
            Prepare(port, cancellationToken);
            Command(port, "AT+CMGF=0", cancellationToken);

            var international = SmsPdu.ToInternational(number);
            var segments = SmsPdu.SplitUcs2(text);
            var reference = (byte)RandomNumberGenerator.GetInt32(256);
            for (var index = 0; index < segments.Count; index++)
            {
                var (pdu, length) = segments.Count == 1
                    ? SmsPdu.BuildSubmit(international, segments[index])
                    : SmsPdu.BuildConcatenatedSubmit(
                        international, segments[index], reference, (byte)segments.Count, (byte)(index + 1));

                port.Write("AT+CMGS=" + length.ToString(CultureInfo.InvariantCulture) + "\r");
                Expect(port, "AT+CMGS", cancellationToken, "> ");
                port.Write(pdu + EndOfPdu);
                Expect(port, "AT+CMGS", cancellationToken, "OK\r\n");
            }
        }, cancellationToken);
    }

    /// <summary>Le modem ne donne pas de solde : la lecture est sans objet.</summary>
    public Task<decimal?> GetBalanceAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<decimal?>(null);

    /// <summary>
    /// Sonde le modem : port ouvrable, reponse a <c>AT</c>, carte SIM prete (code PIN saisi s'il est configure).
    /// </summary>
    /// <returns><c>null</c> si le modem est pret, sinon la raison de l'indisponibilite.</returns>
    public Task<string?> ProbeAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            try
            {
                using var port = Open();
                Prepare(port, cancellationToken);
                return (string?)null;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or TimeoutException
                    or InvalidOperationException or ArgumentException)
            {
                return exception.Message;
            }
        }, cancellationToken);

    /// <summary>Ouvre le port serie configure.</summary>
    private SerialPort Open()
    {
        var port = new SerialPort(_options.ModemPortName!, _options.ModemBaudRate)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\r",
            WriteTimeout = (int)Timeout.TotalMilliseconds,
            ReadTimeout = (int)Timeout.TotalMilliseconds,
        };
        try
        {
            port.Open();
        }
        catch
        {
            port.Dispose();
            throw;
        }

        return port;
    }

    /// <summary>Reveille le modem, coupe l'echo et deverrouille la carte SIM au besoin.</summary>
    private void Prepare(SerialPort port, CancellationToken cancellationToken)
    {
        port.DiscardInBuffer();
        Command(port, "AT", cancellationToken);
        Command(port, "ATE0", cancellationToken);

        var pinState = Command(port, "AT+CPIN?", cancellationToken);
        if (pinState.Contains("READY", StringComparison.Ordinal))
        {
            return;
        }

        if (!pinState.Contains("SIM PIN", StringComparison.Ordinal) || string.IsNullOrEmpty(_options.ModemPin))
        {
            throw new InvalidOperationException("La carte SIM du modem n'est pas prete (" + pinState.Trim() + ").");
        }

        // Le code PIN n'apparait jamais dans un message d'erreur.
        port.Write("AT+CPIN=\"" + _options.ModemPin + "\"\r");
        Expect(port, "AT+CPIN", cancellationToken, "OK\r\n");
    }

    /// <summary>Envoie une commande AT et attend son <c>OK</c>.</summary>
    private string Command(SerialPort port, string command, CancellationToken cancellationToken)
    {
        port.Write(command + "\r");
        return Expect(port, command, cancellationToken, "OK\r\n");
    }

    /// <summary>
    /// Lit la reponse du modem jusqu'a l'une des marques attendues ; une reponse <c>ERROR</c> ou
    /// <c>+CMS ERROR</c> leve une <see cref="IOException"/>, l'absence de reponse une <see cref="TimeoutException"/>.
    /// </summary>
    private string Expect(SerialPort port, string command, CancellationToken cancellationToken, string terminal)
    {
        var response = new StringBuilder();
        var elapsed = Stopwatch.StartNew();
        while (elapsed.Elapsed < Timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = port.ReadExisting();
            if (chunk.Length == 0)
            {
                Thread.Sleep(PollInterval);
                continue;
            }

            response.Append(chunk);
            var text = response.ToString();
            if (text.Contains("ERROR", StringComparison.Ordinal))
            {
                throw new IOException("Le modem a refuse la commande (" + command + " : " + text.Trim() + ").");
            }

            if (text.Contains(terminal, StringComparison.Ordinal))
            {
                return text;
            }
        }

        throw new TimeoutException("Le modem n'a pas repondu (" + command + " : timeout).");
    }
}
