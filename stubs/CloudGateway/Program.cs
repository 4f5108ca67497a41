// Stand-in cloud gateway for test machines: dotnet run --project stubs/CloudGateway -- http://127.0.0.1:8787/api/v1/vpn/
using System;
using CloudGateway;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8787/api/v1/vpn/";
using var server = new GatewayServer(prefix);
server.Start();
Console.WriteLine($"Cloud gateway stand-in on {prefix} (Enter to stop)");
// Without a console (started in the background) it runs until killed
if (Console.ReadLine() == null)
    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
