// Stand-in for the online licence server: starts LicenceServerStub from the command line.
// dotnet run --project stubs/licence-server -- [port]   (default 5320, on 127.0.0.1)
// then Licensing:ActivationUrl = http://127.0.0.1:<port>/activate
using System.Globalization;

namespace SelvoMex.Stubs.LicenceServer;

/// <summary>Demarre le serveur de licences de substitution et attend Ctrl-C.</summary>
internal static class Program
{
    private static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5320;
        await using var server = await LicenceServerStub.StartAsync(port);
        Console.WriteLine("Licence server (always refuses); Licensing:ActivationUrl = " + server.ActivationUrl);

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.TrySetResult();
        };
        await stop.Task;
    }
}
