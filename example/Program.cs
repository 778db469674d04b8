// Plays the host for the plug-in: reads commands from standard input, one a line (README.md lists them).
using System;

Example.Host host = new Example.Host();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!host.Execute(line))
    {
        return;
    }
}

host.Execute("quit");
