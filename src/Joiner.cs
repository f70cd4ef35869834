using System;
using System.Collections.Generic;
using System.IO;

internal static class Joiner
{
    public static int Run(string[] args)
    {
        // Valeurs par défaut (tu peux les changer si besoin)
        var name = "Sand'Rush";
        var host = "203.0.113.10";
        var port = 25565;
        var version = "1.21.11";

        // Si lancé via URL protocole
        if (args.Length >= 1 && args[0] != null && args[0].StartsWith("sr-mc://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(args[0]);
            if (!uri.Scheme.Equals("sr-mc", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Schéma invalide (attendu sr-mc).");

            if (!uri.Host.Equals("join", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Commande invalide (attendu sr-mc://join).");

            var q = ParseQuery(uri.Query);
            if (q.ContainsKey("name")) name = q["name"];
            if (q.ContainsKey("host")) host = q["host"];
            // A port that does not parse, such as "abc", leaves the default in place.
            if (q.ContainsKey("port") && int.TryParse(q["port"], out var p)) port = p;
            if (q.ContainsKey("version")) version = q["version"];
        }

        var mcDir = MinecraftDir.PickBest();
        // With host=a.b and port=1234 this gives "a.b:1234", which is the string ServerList
        // matches existing entries on.
        var ip = $"{host}:{port}";

        ServerList.AddOrUpdate(mcDir, name, ip);

        // Log minimal (trace)
        try
        {
            // Failures while logging are swallowed, so a successful add never becomes exit code 1.
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelreVioJoiner");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "logs.txt"),
                $"{DateTime.Now:u} Added {name} -> {ip} | mcDir={mcDir} | version={version}{Environment.NewLine}");
        }
        catch
        {
        }

        Console.WriteLine("✅ Serveur ajouté avec succès.");
        Console.WriteLine($"- Dossier utilisé : {mcDir}");
        Console.WriteLine($"- Serveur         : {name} ({ip})");
        Console.WriteLine("Ouvre Minecraft → Multiplayer → serveur ajouté → Join.");
        return 0;
    }

    /// <summary>
    /// Keys compare case-insensitively and a later duplicate wins, so "?Name=A&amp;name=B" gives
    /// name="B". A part without "=" maps to an empty string.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        // query commence souvent par "?"
        if (query.StartsWith("?")) query = query[1..];
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            var k = Uri.UnescapeDataString(kv[0]);
            var v = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            dict[k] = v;
        }
        return dict;
    }
}
