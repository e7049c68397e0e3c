// Stand-in for the game "O Resgate dos Oblevex" (the real game can't be had here). stubs/site.py builds it
// with mcs into the package as GameExe. Started, it records that it ran, its working directory and the
// SHA-256 of the GamePck beside it, printed and appended to jogo-stand-in.log in its working directory.
using System;
using System.IO;
using System.Security.Cryptography;

class Game {
    static void Main() {
        string pck = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "O Resgate dos Oblevex.pck"), sha;
        using (FileStream f = File.OpenRead(pck)) using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        string line = "jogo iniciado; pasta: " + Environment.CurrentDirectory + "; pck: " + sha;
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "jogo-stand-in.log"), line + Environment.NewLine);
    }
}
