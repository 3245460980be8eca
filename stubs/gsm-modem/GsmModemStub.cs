// Stand-in for the GSM modem (a device) that GsmModemProvider (007_SelvoMexSms) drives over a serial
// port: it opens a pseudo-terminal (libc posix_openpt/grantpt/unlockpt/ptsname_r), whose slave path
// is the port to give to Sms:ModemPortName, and answers there the AT commands of a modem in PDU mode
// (AT, ATE0/ATE1, ATZ, AT+CPIN?, AT+CPIN="...", AT+CMGF, AT+CMGS with its "> " prompt and Ctrl-Z).
// It keeps every PDU it is sent, reads it as the network would, and joins concatenated segments.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace SelvoMex.Stubs.GsmModem;

/// <summary>
/// Le modem GSM sur un pseudo-terminal : il repond aux commandes AT, garde les PDU recus et les SMS qu'ils
/// forment. Avec un code PIN, la carte SIM reste verrouillee jusqu'a <c>AT+CPIN="code"</c>.
/// </summary>
public sealed partial class GsmModemStub : IDisposable
{
    private const int ReadWrite = 0x2;
    private const int NoControllingTerminal = 0x100;
    private const short PollIn = 0x1;
    private const byte CtrlZ = 0x1A;
    private const byte Escape = 0x1B;

    private readonly Lock _lock = new();
    private readonly List<string> _pdus = [];
    private readonly List<ReceivedSms> _messages = [];
    private readonly Dictionary<(string Number, int Reference), SortedDictionary<int, (SubmitPdu Part, string Pdu)>> _partial = [];
    private readonly StringBuilder _input = new();
    private readonly string? _pin;
    private readonly int _master;
    private readonly Thread _thread;
    private volatile bool _stopping;
    private bool _echo = true;
    private bool _simLocked;
    private int _format;
    private int? _pduLength;
    private int _messageReference;

    private GsmModemStub(string? pin)
    {
        _pin = string.IsNullOrEmpty(pin) ? null : pin;
        _simLocked = _pin is not null;
        _master = posix_openpt(ReadWrite | NoControllingTerminal);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
        {
            throw new IOException("Cannot open a pseudo-terminal (errno " + Marshal.GetLastPInvokeError() + ").");
        }

        var name = new byte[128];
        if (ptsname_r(_master, name, (nuint)name.Length) != 0)
        {
            throw new IOException("Cannot name the pseudo-terminal (errno " + Marshal.GetLastPInvokeError() + ").");
        }

        PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        _thread = new Thread(Run) { IsBackground = true, Name = "gsm-modem " + PortName };
        _thread.Start();
    }

    /// <summary>Le port serie du modem (le cote esclave du pseudo-terminal), pour <c>Sms:ModemPortName</c>.</summary>
    public string PortName { get; }

    /// <summary>Les PDU recus par <c>AT+CMGS</c>, en hexadecimal, dans l'ordre.</summary>
    public IReadOnlyList<string> Pdus
    {
        get
        {
            lock (_lock)
            {
                return [.. _pdus];
            }
        }
    }

    /// <summary>Les SMS complets recus (segments concatenes reunis), dans l'ordre.</summary>
    public IReadOnlyList<ReceivedSms> Messages
    {
        get
        {
            lock (_lock)
            {
                return [.. _messages];
            }
        }
    }

    /// <summary>Signale chaque SMS complet recu.</summary>
    public event Action<ReceivedSms>? Received;

    /// <summary>Ouvre le pseudo-terminal et commence a repondre ; <paramref name="pin"/> verrouille la carte SIM.</summary>
    public static GsmModemStub Start(string? pin = null) => new(pin);

    /// <inheritdoc />
    public void Dispose()
    {
        _stopping = true;
        _thread.Join();
        close(_master);
    }

    private void Run()
    {
        var buffer = new byte[4096];
        var poll = new PollFd { Fd = _master, Events = PollIn };
        while (!_stopping)
        {
            poll.Revents = 0;
            if (Poll(ref poll, 1, 100) <= 0)
            {
                continue;
            }

            if ((poll.Revents & PollIn) == 0)
            {
                // Aucun programme n'a ouvert le port : on attend qu'il le soit.
                Thread.Sleep(50);
                continue;
            }

            var count = (int)read(_master, buffer, (nuint)buffer.Length);
            if (count <= 0)
            {
                Thread.Sleep(50);
                continue;
            }

            foreach (var character in Encoding.ASCII.GetString(buffer, 0, count))
            {
                Feed(character);
            }
        }
    }

    /// <summary>Un caractere recu : une ligne de commande jusqu'a CR, ou un PDU jusqu'a Ctrl-Z.</summary>
    private void Feed(char character)
    {
        if (_echo)
        {
            Send(character.ToString());
        }

        if (_pduLength is { } length)
        {
            if (character == CtrlZ)
            {
                _pduLength = null;
                Submit(_input.ToString().Trim(), length);
                _input.Clear();
            }
            else if (character == Escape)
            {
                _pduLength = null;
                _input.Clear();
                Send("\r\nOK\r\n");
            }
            else
            {
                _input.Append(character);
            }

            return;
        }

        if (character == '\r')
        {
            var line = _input.ToString().Trim();
            _input.Clear();
            if (line.Length > 0)
            {
                Execute(line);
            }
        }
        else if (character != '\n')
        {
            _input.Append(character);
        }
    }

    private void Execute(string line)
    {
        var command = line.ToUpperInvariant();
        switch (command)
        {
            case "AT":
                Ok();
                return;
            case "ATE0" or "ATE":
                _echo = false;
                Ok();
                return;
            case "ATE1":
                _echo = true;
                Ok();
                return;
            case "ATZ":
                (_echo, _format) = (true, 0);
                Ok();
                return;
            case "AT+CPIN?":
                Send("\r\n+CPIN: " + (_simLocked ? "SIM PIN" : "READY") + "\r\n");
                Ok();
                return;
            case "AT+CMGF=0" or "AT+CMGF=1":
                _format = command[^1] - '0';
                Ok();
                return;
            case "AT+CMGF?":
                Send("\r\n+CMGF: " + _format.ToString(CultureInfo.InvariantCulture) + "\r\n");
                Ok();
                return;
        }

        if (command.StartsWith("AT+CPIN=", StringComparison.Ordinal))
        {
            var pin = line["AT+CPIN=".Length..].Trim('"');
            if (_pin is not null && pin == _pin)
            {
                _simLocked = false;
                Ok();
            }
            else
            {
                Send("\r\n+CME ERROR: 16\r\n"); // incorrect password
            }

            return;
        }

        if (command.StartsWith("AT+CMGS=", StringComparison.Ordinal))
        {
            if (_simLocked)
            {
                Send("\r\n+CMS ERROR: 311\r\n"); // SIM PIN required
            }
            else if (_format != 0)
            {
                Send("\r\n+CMS ERROR: 302\r\n"); // text mode: not supported by this modem
            }
            else if (!int.TryParse(command["AT+CMGS=".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                || length is < 7 or > 164)
            {
                Send("\r\n+CMS ERROR: 304\r\n"); // invalid PDU mode parameter
            }
            else
            {
                _pduLength = length;
                Send("\r\n> ");
            }

            return;
        }

        Send("\r\nERROR\r\n");
    }

    /// <summary>Un PDU termine par Ctrl-Z : lu, garde, et le SMS qu'il complete est reconstitue.</summary>
    private void Submit(string pdu, int length)
    {
        SubmitPdu part;
        try
        {
            part = SubmitPdu.Parse(pdu, length);
        }
        catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException)
        {
            Send("\r\n+CMS ERROR: 304\r\n");
            return;
        }

        ReceivedSms? complete = null;
        lock (_lock)
        {
            _pdus.Add(pdu);
            if (part.Total <= 1)
            {
                complete = new ReceivedSms(part.Number, part.Text, [pdu]);
            }
            else
            {
                var key = (part.Number, part.Reference);
                if (!_partial.TryGetValue(key, out var parts))
                {
                    _partial[key] = parts = [];
                }

                parts[part.Index] = (part, pdu);
                if (parts.Count == part.Total)
                {
                    _partial.Remove(key);
                    complete = new ReceivedSms(
                        part.Number,
                        string.Concat(parts.Values.Select(p => p.Part.Text)),
                        parts.Values.Select(p => p.Pdu).ToList());
                }
            }

            if (complete is not null)
            {
                _messages.Add(complete);
            }
        }

        _messageReference = (_messageReference + 1) % 256;
        Send("\r\n+CMGS: " + _messageReference.ToString(CultureInfo.InvariantCulture) + "\r\n");
        Ok();
        if (complete is not null)
        {
            Received?.Invoke(complete);
        }
    }

    private void Ok() => Send("\r\nOK\r\n");

    private void Send(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        write(_master, bytes, (nuint)bytes.Length);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [LibraryImport("libc", SetLastError = true)]
    private static partial int posix_openpt(int flags);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int grantpt(int fd);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int unlockpt(int fd);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int ptsname_r(int fd, [Out] byte[] buffer, nuint length);

    [LibraryImport("libc", EntryPoint = "poll", SetLastError = true)]
    private static partial int Poll(ref PollFd fds, nuint count, int timeout);

    [LibraryImport("libc", SetLastError = true)]
    private static partial nint read(int fd, [Out] byte[] buffer, nuint count);

    [LibraryImport("libc", SetLastError = true)]
    private static partial nint write(int fd, byte[] buffer, nuint count);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int close(int fd);
}
