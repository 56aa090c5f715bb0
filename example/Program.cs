// The start: reads host commands, one a line, from the script file given as the argument or from
// standard input, and prints what each shows. The game instances and the relay come with stubs/Host.
using System;
using System.IO;

var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
for (string line; (line = input.ReadLine()) != null;)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
    Console.WriteLine($"> {line}");
    Console.WriteLine("  the host is not written yet");
}
