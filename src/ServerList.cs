/*
 * Reads servers.dat as uncompressed NBT, or starts from an empty unnamed root compound. It then
 * updates the first compound entry whose ip matches case-insensitively, or appends a new one, and
 * writes the whole file back. The previous file is first copied to servers.dat.bak, and other tags
 * on a matched entry are kept.
 */
using System;
using System.IO;
using fNbt;

internal static class ServerList
{
    public static void AddOrUpdate(string mcDir, string name, string ip)
    {
        var serversDat = Path.Combine(mcDir, "servers.dat");
        Directory.CreateDirectory(mcDir);

        // backup
        if (File.Exists(serversDat))
            File.Copy(serversDat, serversDat + ".bak", overwrite: true);

        NbtFile file;
        if (File.Exists(serversDat))
        {
            file = new NbtFile();
            file.LoadFromFile(serversDat, NbtCompression.None, null);
        }
        else
        {
            file = new NbtFile(new NbtCompound(""));
        }

        var root = file.RootTag;
        if (root is null) throw new Exception("NBT root invalide.");

        NbtList? servers = root.Get<NbtList>("servers");
        if (servers is null)
        {
            // The list is typed as a compound list so that the compound entries added below fit
            // its element type.
            servers = new NbtList("servers", NbtTagType.Compound);
            root.Add(servers);
        }

        // Update si l'IP existe déjà
        NbtCompound? target = null;
        foreach (var t in servers)
        {
            if (t is NbtCompound entry)
            {
                // An entry without an ip tag counts as "", so it never matches a non-empty
                // address.
                var entryIp = entry.Get<NbtString>("ip")?.Value ?? "";
                if (string.Equals(entryIp, ip, StringComparison.OrdinalIgnoreCase))
                {
                    target = entry;
                    break;
                }
            }
        }

        if (target is null)
        {
            target = new NbtCompound();
            servers.Add(target);
        }

        Upsert(target, "name", name);
        // Because matching ignores case, rewriting ip replaces a stored "A.B:1" with the new
        // spelling "a.b:1".
        Upsert(target, "ip", ip);

        // Option utile : évite un prompt texture/resource pack côté client (dépend de version)
        if (target.Get<NbtByte>("acceptTextures") is null)
            target.Add(new NbtByte("acceptTextures", 0));

        file.SaveToFile(serversDat, NbtCompression.None);
    }

    private static void Upsert(NbtCompound c, string key, string value)
    {
        var cur = c.Get<NbtString>(key);
        if (cur is null) c.Add(new NbtString(key, value));
        else cur.Value = value;
    }
}
