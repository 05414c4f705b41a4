using System;
using System.IO;
using HostGreatWizard.Example;

// The start: loads the plugin into the stand-in world as BepInEx would and plays the host's part from typed commands.
string config = args.Length == 2 && args[0] == "--config" ? args[1] : Path.Combine(AppContext.BaseDirectory, "config");
var session = new Session(new World(config), Console.Out);
Console.WriteLine("HostGreatWizard start: config " + Path.Combine(config, HostGreatWizard.Plugin.Id + ".cfg") + "; type help for the commands.");
Console.WriteLine(session.State());
string line;
while ((line = Console.ReadLine()) != null) {
    // A command whose name or number fits nothing in the world is reported, and the session goes on.
    try { if (!session.Run(line)) break; }
    catch (Exception error) when (error is InvalidOperationException || error is ArgumentException || error is FormatException) { Console.WriteLine("cannot run " + line.Trim() + ": " + error.Message); }
}
