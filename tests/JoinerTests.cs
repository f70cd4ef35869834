/*
 * Runs Program.Main in-process with a fresh temporary HOME, capturing its exit code and console
 * text, then checks the servers.dat it leaves (read back through the fNbt stub) and its log file.
 * The constructor points HOME at the temporary folder and clears the XDG variables, so every
 * expected path is built under that folder; Dispose puts HOME back and deletes the folder. The
 * tests cover the default entry, link parsing, a port fallback, in-place update with a
 * byte-for-byte check and backup, an empty list, CurseForge instance folders, logging and a
 * rejected command.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using fNbt;
using Xunit;

// Chaque test lance le programme dans un dossier personnel neuf ; une seule classe, donc pas en parallèle.
public class JoinerTests : IDisposable
{
    // servers.dat d'un autre écrivain NBT : le 1er serveur a une balise de chaque type, « Old » est à mc.example.org:25565
    private const string OtherWriterServersDat =
        "0A0000090007736572766572730A000000020800046E616D6500014F080002697000016F08000469636F6E00016901000668696464656E01" +
        "02000173012C03000169000111700400016C0000010000000000050001663FC0000006000164400200000000000007000262610000000301" +
        "02030900026C69030000000200000007000000080A0001630300017800000001000B000269610000000200000001FFFFFFFF0C00026C6100" +
        "0000010000000000000005000800046E616D6500034F6C64080002697000146D632E6578616D706C652E6F72673A323535363501000E6163" +
        "636570745465787475726573010000";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");

    public JoinerTests()
    {
        Directory.CreateDirectory(Path.Combine(_home, ".config"));
        Directory.CreateDirectory(Path.Combine(_home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Directory.Delete(_home, true);
    }

    private string Vanilla => Path.Combine(_home, ".config", ".minecraft");

    private string ServersDat => Path.Combine(Vanilla, "servers.dat");

    /// <summary>
    /// Console writers are swapped and then restored so the asserts can read the program's
    /// messages; the code is Main's return value.
    /// </summary>
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        var code = Program.Main(args);
        Console.SetOut(oldOut);
        Console.SetError(oldErr);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Keeps only the compound entries of the root's servers list, the shape each server entry
    /// takes.
    /// </summary>
    private static NbtCompound[] Servers(string mcDir)
    {
        var file = new NbtFile();
        file.LoadFromFile(Path.Combine(mcDir, "servers.dat"), NbtCompression.None, null);
        return file.RootTag.Get<NbtList>("servers")!.OfType<NbtCompound>().ToArray();
    }

    private static string Text(NbtCompound server, string key) => server.Get<NbtString>(key)!.Value;

    private static string Hex(string text) => Convert.ToHexString(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void NoArgumentWritesTheDefaultServerIntoACreatedDotMinecraft()
    {
        var (code, output, _) = Run();

        Assert.Equal(0, code);
        Assert.Contains("✅ Serveur ajouté avec succès.", output);
        // The trailing newline makes sure the printed folder ends exactly at the vanilla path.
        Assert.Contains($"- Dossier utilisé : {Vanilla}{Environment.NewLine}", output);
        var server = Assert.Single(Servers(Vanilla));
        Assert.Equal("Sand'Rush", Text(server, "name"));
        Assert.Equal("203.0.113.10:25565", Text(server, "ip"));
        // In hex, 01 is the Byte tag type, 000E is the name length 14 for acceptTextures, and the
        // final 00 is the value, so the entry carries that flag set to zero.
        Assert.Contains("01000E" + Hex("acceptTextures") + "00", Convert.ToHexString(File.ReadAllBytes(ServersDat)));
    }

    [Fact]
    public void LinkGivesUnescapedNameAndHostPortWhateverTheCase()
    {
        // Scheme and command in mixed case are still accepted, and %C3%A9 unescapes to é while %20
        // gives a space.
        Assert.Equal(0, Run("SR-MC://Join?name=Caf%C3%A9%20SR&host=mc.example.org&port=25570&version=1.20.1").Code);

        var server = Assert.Single(Servers(Vanilla));
        Assert.Equal("Café SR", Text(server, "name"));
        Assert.Equal("mc.example.org:25570", Text(server, "ip"));
    }

    [Fact]
    public void PortThatIsNotANumberKeeps25565()
    {
        // The exit code is not checked here; only the fallback to port 25565 is.
        Run("sr-mc://join?name=A&host=mc.example.org&port=abc");

        Assert.Equal("mc.example.org:25565", Text(Assert.Single(Servers(Vanilla)), "ip"));
    }

    [Fact]
    public void SameAddressIsUpdatedInPlaceAndEveryOtherByteStays()
    {
        // Only the name and host strings may change, and both keep their length (3 and 14 bytes),
        // so every length prefix and every raw tag the stub kept must come out identical.
        var before = Convert.FromHexString(OtherWriterServersDat);
        Directory.CreateDirectory(Vanilla);
        File.WriteAllBytes(ServersDat, before);

        // The host differs only in case from the stored mc.example.org:25565, yet it must update
        // that entry rather than add one.
        Assert.Equal(0, Run("sr-mc://join?name=New&host=MC.EXAMPLE.ORG&port=25565").Code);

        var expected = OtherWriterServersDat.Replace(Hex("Old"), Hex("New")).Replace(Hex("mc.example.org"), Hex("MC.EXAMPLE.ORG"));
        Assert.Equal(expected, Convert.ToHexString(File.ReadAllBytes(ServersDat)));
        // The backup must hold the file exactly as it was before the run.
        Assert.Equal(before, File.ReadAllBytes(ServersDat + ".bak"));
    }

    [Fact]
    public void EmptyListLeftByMinecraftTakesTheEntry()
    {
        Directory.CreateDirectory(Vanilla);
        // A root compound whose servers list has element type End and zero entries, the form the
        // stub's NbtList.Add retypes on its first tag.
        File.WriteAllBytes(ServersDat, Convert.FromHexString("0A0000" + "090007" + Hex("servers") + "0000000000" + "00"));

        Run();

        Assert.Equal("203.0.113.10:25565", Text(Assert.Single(Servers(Vanilla)), "ip"));
    }

    [Theory]
    [InlineData(".minecraft", ".minecraft")]
    [InlineData("minecraft", "minecraft")]
    [InlineData("mods", "")]
    public void CurseForgeInstanceComesBeforeVanilla(string made, string used)
    {
        // made is the folder created inside the instance and used the one expected; for mods,
        // Path.Combine with an empty string gives the instance folder itself.
        var instance = Path.Combine(_home, "curseforge", "minecraft", "Instances", "Pack");
        Directory.CreateDirectory(Path.Combine(instance, made));
        var mcDir = Path.Combine(instance, used);

        Assert.Contains($"- Dossier utilisé : {mcDir}{Environment.NewLine}", Run().Out);
        Assert.Single(Servers(mcDir));
        // An instance being chosen means the vanilla folder is never created.
        Assert.False(Directory.Exists(Vanilla));
    }

    [Fact]
    public void EachAddAppendsATraceLine()
    {
        Run();
        Run("sr-mc://join?name=B&host=b.example&port=1&version=1.20");

        // Two runs must give exactly two lines, one per added server.
        var lines = File.ReadAllLines(Path.Combine(_home, ".local", "share", "SelreVioJoiner", "logs.txt"));
        Assert.Equal(2, lines.Length);
        // The line starts with a UTC timestamp such as 2024-01-31 12:00:00Z, then the name,
        // address, folder and version of the link.
        Assert.Matches(@"^\d{4}-\d\d-\d\d [\d:]{8}Z " + Regex.Escape($"Added B -> b.example:1 | mcDir={Vanilla} | version=1.20") + "$", lines[1]);
    }

    [Fact]
    public void OtherCommandThanJoinFailsAndWritesNothing()
    {
        var (code, _, error) = Run("sr-mc://open?name=X");

        Assert.Equal(1, code);
        Assert.Equal("❌ Commande invalide (attendu sr-mc://join)." + Environment.NewLine, error);
        // The .config and .local/share folders made by the constructor are empty, so any file
        // found here came from the run.
        Assert.Empty(Directory.GetFiles(_home, "*", SearchOption.AllDirectories));
    }
}
