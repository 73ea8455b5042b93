/*
 * The example host: run it from an instance folder whose app/ folder holds the application's
 * files, and give it one command a line on standard input. It exits at the end of the input.
 */
using System;
using System.IO;
using Example;

var host = new ExampleHost(Directory.GetCurrentDirectory());
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0)
        continue;
    Console.WriteLine("> " + line);
    await host.Execute(line);
}
