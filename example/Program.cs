using System;
using System.Collections.Generic;
using System.IO;
using BabySpecExample;

// The start: boots the stand-in game with the plug-in, then reads commands from standard input.
// Options: --config <folder> (where the .cfg files go), --with cosmetics, --with poltergeist.
string configFolder = Path.Combine(Directory.GetCurrentDirectory(), "config");
var mods = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--config") configFolder = args[i + 1];
    else if (args[i] == "--with") mods.Add(args[i + 1]);
    else { Console.WriteLine($"Unknown option '{args[i]}'."); return 1; }
}

var host = new Host(configFolder, mods);
string? line;
while ((line = Console.ReadLine()) != null)
    foreach (string answer in host.Run(line))
        Console.WriteLine(answer);
return 0;
