/*
 * Runs the setup subcommands through a CliSite and checks both their previews and what their
 * --execute runs leave on disk. For generate, the test checks the file count, the user cap, the
 * files written under -o and the count saved into the local site file. The second test covers
 * firewall rules, shortcuts and keygen, and ends by breaking validation on purpose. Ok asserts a
 * zero exit and shows both output streams when it fails.
 */
namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>setup generate|wizard|validate|firewall|ports|config|shortcuts|keygen, run against a stand-in site.</summary>
[Collection("SiteState")]
public sealed class SetupJobTests : IDisposable
{
    private readonly CliSite _site = new();

    public void Dispose() => _site.Dispose();

    private static void Ok(CliResult r) => Assert.True(r.Exit == 0, r.All);

    [Fact]
    public void Generate_previews_writes_the_site_files_and_saves_the_user_count_within_the_cap()
    {
        var preview = _site.Run("setup", "generate");
        Ok(preview);
        Assert.Contains("Would generate 10 files", preview.Out);
        // Without --execute nothing is written, so setup/live must not yet exist under the site
        // root.
        Assert.False(Directory.Exists(Path.Combine(_site.Root, "setup", "live")));

        var tooMany = _site.Run("setup", "generate", "--users", "99");
        Assert.Equal(1, tooMany.Exit);
        Assert.Contains("above the licensed maximum of 65", tooMany.Out);

        var output = Path.Combine(_site.Root, "out");
        // --save is expected to write the user count into the file at SiteFileAside.Path, which
        // the assert below reads.
        var run = _site.Run("setup", "generate", "--execute", "-o", output, "--users", "40", "--save");
        Ok(run);
        Assert.Contains("User count (40)", run.Out);
        Assert.Contains("\"users\": 40", File.ReadAllText(SiteFileAside.Path));
        Ok(_site.Run("setup", "validate"));
        var live = Path.Combine(output, "setup", "live");
        // The inc 4GL port is PortBase + 1, so with a PortBase of 24000 the generated profile must
        // name port 24001.
        Assert.Contains($"-db inc -H 127.0.0.1 -S {_site.PortBase + 1} -N TCP", File.ReadAllText(Path.Combine(live, "prodev.pf")));
        Assert.Contains("dalrofen-dba\" start --execute", File.ReadAllText(Path.Combine(live, "startall.bat")));
        Assert.True(File.Exists(Path.Combine(output, "setup", "dalrofen.ini")));
    }

    [Fact]
    public void Wizard_firewall_ports_config_shortcuts_keygen_and_validate()
    {
        var wizard = _site.Run("setup", "wizard");
        Assert.Equal(1, wizard.Exit);
        Assert.Contains("needs an interactive terminal", wizard.Out);

        // Rules as netsh keeps them: only the Dalrofen DBA one is listed.
        var rules = Path.Combine(_site.State, "netsh", "firewall");
        // The rule files go under state/netsh, the folder that CliSite passes as NETSH_STUB_DIR.
        // The second, foreign rule lets the test show that list leaves it out.
        Directory.CreateDirectory(rules);
        File.WriteAllText(Path.Combine(rules, "Dalrofen DBA inc 4GL.rule"), $"name=Dalrofen DBA inc 4GL\ndir=in\naction=allow\nprotocol=TCP\nlocalport={_site.PortBase + 1}\n");
        File.WriteAllText(Path.Combine(rules, "Other app.rule"), "name=Other app\ndir=in\naction=allow\nprotocol=TCP\nlocalport=8080\n");
        var list = _site.Run("setup", "firewall", "list");
        Ok(list);
        Assert.Contains($"Dalrofen DBA inc 4GL │ {_site.PortBase + 1}", list.Out);
        Assert.DoesNotContain("Other app", list.Out);
        // Twelve matches the twelve ports that FreePortBase checks for the site.
        Assert.Contains("Would add 12 inbound TCP rules", _site.Run("setup", "firewall", "add").Out);
        Assert.Contains("requires Administrator", _site.Run("setup", "firewall", "add", "--execute").Out);

        var ports = _site.Run("setup", "ports");
        Ok(ports);
        Assert.Contains("Port reservation is a Windows feature", ports.Out);

        var show = _site.Run("setup", "config", "show");
        Ok(show);
        Assert.Contains($"\"fourGLPort\": {_site.PortBase + 1}", show.Out);
        Assert.Contains("Local overlay:", _site.Run("setup", "config", "path").Out);

        var shortcuts = Path.Combine(_site.Root, "shortcuts");
        Assert.Contains("Unknown --only value", _site.Run("setup", "shortcuts", "-o", shortcuts, "--only", "nobody").Out);
        Ok(_site.Run("setup", "shortcuts", "-o", shortcuts, "--icons", "shipped", "--execute"));
        Assert.Contains("start --execute", File.ReadAllText(Path.Combine(shortcuts, "Database", "Start Dalrofen Databases.bat")));
        Assert.Contains("dalrofen.pf", File.ReadAllText(Path.Combine(shortcuts, "GUI", "DALROFEN.bat")));

        Assert.Contains("Would generate and compile key.p", _site.Run("setup", "keygen").Out);
        var keygen = _site.Run("setup", "keygen", "--execute");
        Assert.Equal(1, keygen.Exit);
        Assert.Contains("no licence key generator", keygen.Out);
        Assert.Empty(Directory.GetFiles(_site.Root, "key.r", SearchOption.AllDirectories));

        Assert.Contains("Configuration is valid", _site.Run("setup", "validate").Out);
        // Deleting setup/dalrofen.ini under the site root makes validate stop recognizing the
        // root, so it must exit 1.
        File.Delete(Path.Combine(_site.Root, "setup", "dalrofen.ini"));
        var invalid = _site.Run("setup", "validate");
        Assert.Equal(1, invalid.Exit);
        Assert.Contains("Dalrofen root not recognized", invalid.Out);
    }
}
