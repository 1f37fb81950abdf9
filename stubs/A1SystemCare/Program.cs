// Stand-in for the installed A1 SystemCare application: setup puts it in payload.zip and launches
// it. It only shows where it runs from and the arguments it was given.
using System;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("A1 SystemCare (stand-in)");
        Console.WriteLine("Folder:    " + AppDomain.CurrentDomain.BaseDirectory);
        Console.WriteLine("Arguments: " + string.Join(" ", args));
        Console.WriteLine("Press Enter to close.");
        Console.ReadLine();
    }
}
