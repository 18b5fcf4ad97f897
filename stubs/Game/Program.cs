/*
 * The game stand-in's command line: --dir <game folder> (default ./game), --world <world file>
 * (default the world.txt beside the program), --port <page port> (default 8321).
 */
using GameHost;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];

using var host = new Host();
host.Start(options.GetValueOrDefault("dir", "game"),
    options.GetValueOrDefault("world", Path.Combine(AppContext.BaseDirectory, "world.txt")),
    int.Parse(options.GetValueOrDefault("port", "8321")));
Console.WriteLine("The workbench page is at " + host.Address);

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
host.Run(stop.Token);
