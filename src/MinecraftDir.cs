using System;
using System.IO;

internal static class MinecraftDir
{
    // Retourne le dossier Minecraft "actif" si le joueur utilise CurseForge (instances),
    // sinon le .minecraft officiel.
    public static string PickBest()
    {
        // Priorité CurseForge (instances)
        var cf = TryFindCurseForgeInstanceMinecraftDir();
        // A CurseForge instance always takes priority over the vanilla folder, even when the
        // vanilla folder exists.
        if (!string.IsNullOrEmpty(cf)) return cf;

        // Fallback vanilla
        var vanilla = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        // The folder is created so servers.dat can be written before the game has ever run.
        if (!Directory.Exists(vanilla)) Directory.CreateDirectory(vanilla);
        return vanilla;
    }

    private static string? TryFindCurseForgeInstanceMinecraftDir()
    {
        // C:\Users\USER\curseforge\minecraft\Instances\<InstanceName>\.minecraft  (ou "minecraft")
        var instancesRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "curseforge", "minecraft", "Instances"
        );

        if (!Directory.Exists(instancesRoot))
            return null;

        // The first instance that matches wins. Enumeration order decides which one that is, not
        // how recently the instance was used.
        foreach (var instanceDir in SafeEnumerateDirectories(instancesRoot))
        {
            // cas classique
            var dotMinecraft = Path.Combine(instanceDir, ".minecraft");
            if (Directory.Exists(dotMinecraft)) return dotMinecraft;

            // parfois l'instance utilise directement "minecraft"
            var minecraft = Path.Combine(instanceDir, "minecraft");
            if (Directory.Exists(minecraft)) return minecraft;

            // si l'instance EST un dossier .minecraft minimal (mods + config)
            if (Directory.Exists(Path.Combine(instanceDir, "mods")) ||
                Directory.Exists(Path.Combine(instanceDir, "config")) ||
                File.Exists(Path.Combine(instanceDir, "manifest.json")))
            {
                return instanceDir;
            }
        }

        return null;
    }

    private static System.Collections.Generic.IEnumerable<string> SafeEnumerateDirectories(string path)
    {
        // An error here is treated as "no instances", which leads to the vanilla fallback.
        try { return Directory.EnumerateDirectories(path); }
        catch { return Array.Empty<string>(); }
    }
}
