// Stand-in for Java 17's java.exe and the game it runs (not the real thing): it cannot run the
// mod loader's installer (-jar) and records the game's command line in logs/latest.log.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "-jar") >= 0)
        {
            Console.Error.WriteLine("Заглушка Java не может запустить установщик Forge.");
            return 1;
        }
        Directory.CreateDirectory("logs");
        File.WriteAllLines(Path.Combine("logs", "latest.log"), args);
        return 0;
    }
}
