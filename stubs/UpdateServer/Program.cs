// Starts the stand-in update server: UpdateServer <folder> <port>.
using BrhLauncher;

using var server = new UpdateServer(args[0], int.Parse(args[1]));
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on http://127.0.0.1:{args[1]}/; Enter stops.");
Console.ReadLine();
