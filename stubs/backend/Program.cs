/*
 * Stand-in for the product's backend and sign-in service, which are not available here.
 * Usage: GalraVio.Backend <port> [vpn-server-address]. Serves http://127.0.0.1:<port>/api/v1/
 * until stopped; point the window at it with GALRAVIO_API_URL.
 */
using GalraVio.Backend;

var port = int.Parse(args[0]);
using var server = new BackendServer(port, args.Length > 1 ? args[1] : "127.0.0.1");
server.Start();
Console.WriteLine($"backend stand-in on {server.BaseUrl}");
await Task.Delay(Timeout.Infinite);
