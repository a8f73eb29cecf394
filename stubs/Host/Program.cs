// The host's start: plays the plug-in loader for Ætheris on a console. Reads one typed command a line
// from standard input and prints what each one gives (see README.md).
using Aetheris.Host;

string? gameState = null, gameData = null, config = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--game": gameState = args[i + 1]; break;
        case "--data": gameData = args[i + 1]; break;
        case "--config": config = args[i + 1]; break;
    }
}

if (gameState is null || config is null)
{
    Console.Error.WriteLine("Usage: Host --game <game state file> --config <config folder> [--data <game data folder>]");
    return 2;
}

using var host = new PluginHost(gameState, gameData, config);
Console.WriteLine("Ætheris loaded. Registered: " + host.Registrations);
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    Console.WriteLine("> " + line);
    var output = host.Execute(line);
    if (output.Length > 0)
        Console.WriteLine(output.TrimEnd());
}

return 0;
