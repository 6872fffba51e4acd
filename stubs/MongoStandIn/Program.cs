// Stand-in for a MongoDB server, for the example and the tests: no MongoDB server can be had on
// these machines. It speaks the wire protocol that MongoDB.Driver 3.14 uses (OP_QUERY for the first
// hello, OP_MSG after it) on a loopback port and keeps every document in memory, per database and
// collection. Sessions are accepted and their writes applied at once: there are no transactions.
// Usage: dotnet run --project stubs/MongoStandIn -- <port>
using System.Net;

var port = args.Length > 0 ? int.Parse(args[0]) : 27018;
var server = new MongoStandIn.Server(IPAddress.Loopback, port);
server.Start();
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
