// Stand-in for the GSM modem: starts GsmModemStub from the command line and prints the serial port
// (pseudo-terminal) to give to Sms:ModemPortName, then each SMS it receives.
// dotnet run --project stubs/gsm-modem -- [--pin 1234]
namespace SelvoMex.Stubs.GsmModem;

/// <summary>Demarre le modem et attend Ctrl-C.</summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        var index = Array.IndexOf(args, "--pin");
        using var modem = GsmModemStub.Start(index >= 0 && index + 1 < args.Length ? args[index + 1] : null);
        modem.Received += sms => Console.WriteLine("SMS to " + sms.Number + " (" + sms.Pdus.Count + " PDU): " + sms.Text);
        Console.WriteLine("GSM modem ready; Sms:ModemPortName = " + modem.PortName);

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
    }
}
