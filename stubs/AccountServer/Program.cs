// Starts the stand-in for the AcMonitor account, licence, trial and sign-in server (AccountServer.cs) on 127.0.0.1:
// dotnet run --project stubs/AccountServer -- 5077
// Then start AcMonitor with ACMONITOR_SERVER=http://127.0.0.1:5077. Ctrl+C stops the stand-in.
using AcMonitor.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 5077;
using var server = new AccountServer(port).Start();
Console.WriteLine($"AcMonitor account stand-in on {server.Url}: set ACMONITOR_SERVER={server.Url}. Ctrl+C stops it.");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();
