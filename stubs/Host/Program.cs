/* The game stand-in's start: loads the plug-in into the world of World.cs and runs the commands
   read from standard input, one a line, echoing each. */
string dir = "game";
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--dir") dir = args[i + 1];

var world = new Host.World(dir);
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    if (!world.Run(line)) break;
}
