// Stand-in for Wow.exe, the World of Warcraft 3.3.5a game client, which can't be had here.
// It prints the folder it was started in and the lines of each realmlist.wtf under that
// folder's Data/, so a launch shows which realm the client would log in to.
using System;
using System.IO;

namespace BrariLia.Stubs;

public static class Wow
{
    public static void Main()
    {
        string folder = Environment.CurrentDirectory;
        Console.WriteLine("Wow.exe started in " + folder);
        string data = Path.Combine(folder, "Data");
        if (!Directory.Exists(data)) return;
        foreach (string file in Directory.GetFiles(data, "realmlist.wtf", SearchOption.AllDirectories))
            foreach (string line in File.ReadAllLines(file))
                Console.WriteLine(file.Substring(folder.Length + 1) + ": " + line);
    }
}
