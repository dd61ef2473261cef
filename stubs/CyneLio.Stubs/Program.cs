// STAND-IN program: the servers CyneLio talks to that are not in this repository, on loopback only.
//   --relay-port N            UDP relay (default 40000)
//   --pair client.json exit.json   a pair the relay knows from the two agents' plain configurations (repeatable)
using CyneLio.Stubs;
using PritaLio.Agent;

var relayPort = 40000;
var pairs = new List<(string, string)>();
for (var index = 0; index < args.Length; index++)
{
    switch (args[index])
    {
        case "--relay-port": relayPort = int.Parse(args[++index]); break;
        case "--pair": pairs.Add((args[++index], args[++index])); break;
        default: Console.Error.WriteLine($"unknown option {args[index]}"); return 2;
    }
}

await using var relay = new RelayStub(relayPort, Console.WriteLine);
foreach (var (first, second) in pairs)
    relay.AddPair(AgentOptions.Parse(File.ReadAllBytes(first)), AgentOptions.Parse(File.ReadAllBytes(second)));
Console.WriteLine($"relay stand-in on 127.0.0.1:{relay.Port} with {pairs.Count} pair(s); Ctrl+C stops");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
