// The start: reads host commands, one a line, from the script file given as the argument or from
// standard input, and prints what each shows. The game instances and the relay are stubs/Host's
// (Host.Runner); its top comment lists the commands. Blank lines and lines starting with # are
// skipped. The run's files go to a temp folder, removed at the end unless KEEP_RUN is set.
using System;
using System.IO;

var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
using var run = new Host.Runner();
Console.WriteLine($"run folder: {run.RunFolder}");
for (string line; (line = input.ReadLine()) != null;)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
    Console.WriteLine($"> {line.Trim()}");
    foreach (var shown in run.Execute(line).Split('\n'))
        Console.WriteLine("  " + shown.TrimEnd('\r'));
}
