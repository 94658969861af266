/*
 * Drives the converter's command line end to end through the Backup helper: each test builds a
 * dump archive, runs one job with chosen options, then checks the exit code, the printed text and
 * the files left in the output folder. Simple and Phosting supply the common starting dump, so
 * most tests vary only the options or a small XML fragment appended to it. Each test builds its
 * own Backup, so no run sees another's output.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace zalnotor.Tests;

/// <summary>One test a job of the command line.</summary>
public class JobTests
{
    /// <summary>
    /// Domain XML for example.com wrapped in a phosting element; tests append database or mail
    /// elements after it to extend the dump.
    /// </summary>
    private static readonly string Phosting = "<phosting>" + Backup.Content("example.com") + "</phosting>";

    /// <summary>
    /// Builds a fresh Backup on each call; a null argument falls back to Phosting. The second
    /// argument is a content path under example.com/httpdocs, and its file, index.html, is the
    /// single entry the conversion test expects in the docroot zip.
    /// </summary>
    private static Backup Simple(string domainXml = null)
    {
        return new Backup(Backup.Dump(domainXml ?? Phosting), "example.com/httpdocs/index.html");
    }

    [Fact]
    public void UsageWithoutArgumentsAndWithHelp()
    {
        Backup backup = Simple();
        // Runs once with no arguments and once with --help; both must exit with 0 and print the
        // same usage text.
        foreach (string[] args in new[] { new string[0], new[] { "--help" } })
        {
            var (code, output) = backup.Run(args);
            Assert.Equal(0, code);
            Assert.StartsWith("Usage: ", output);
            Assert.Contains("--source=<path>", output);
        }
    }

    [Fact]
    public void GetDumpTimeStamp()
    {
        var (code, output) = Simple().Run("--getdumptimestamp");
        Assert.Equal(0, code);
        // The output must be exactly ten digits and nothing else, the same width as the value
        // passed through --dumptimestamp in the conversion test.
        Assert.Matches(@"^\d{10}$", output);
    }

    [Fact]
    public void ConvertsIntoInfoFilesContentZipsAndMarkers()
    {
        // The appended database element adds a third info file, under databases/shopdb, besides
        // the client and domain ones.
        Backup backup = Simple(Phosting + "<database name=\"shopdb\" id=\"7\" type=\"mysql\"><dbuser name=\"u\"/></database>");
        // An absolute source and a destination with a subfolder.
        var (code, output) = backup.Run("--source=" + backup.Zip, "--destination=out/x", "--dumptimestamp=2401011200.xml");
        Assert.Equal(0, code);
        string dest = Path.Combine(backup.Dir, "out", "x");
        Assert.Contains("The resulting archive's file name is \"converted_info_2401011200.xml\"", output);
        // The printed follow-up command uses the destination as given, a relative path, not the
        // absolute one; Path.Combine keeps the separators native on each platform.
        Assert.Contains($"--convert -source \"{Path.Combine("out", "x", "converted_info_2401011200.xml")}\"", output);

        Assert.NotNull(XDocument.Load(Path.Combine(dest, "converted_info_2401011200.xml")).Root.Element("server"));
        string domain = Path.Combine(dest, Backup.Domain);
        // Each tuple pairs an info file prefix with the one child element its migration-dump root
        // must hold; the suffix _info_2401011200.xml comes from the --dumptimestamp value with its
        // .xml kept.
        foreach (var (info, element) in new[] { ("clients/jdoe/converted_jdoe", "client"), ($"{Backup.Domain}/converted_example.com", "domain"), ($"{Backup.Domain}/databases/shopdb/converted_shopdb", "database") })
        {
            XElement root = XDocument.Load(Path.Combine(dest, info + "_info_2401011200.xml")).Root;
            Assert.Equal("migration-dump", root.Name.LocalName);
            Assert.Equal(element, root.Elements().Single().Name.LocalName);
        }
        using (var zip = ZipFile.OpenRead(Path.Combine(domain, "phosting", "converted_docroot_2401011200.zip")))
        {
            Assert.Equal(new[] { "index.html" }, zip.Entries.Select(e => e.FullName));
        }

        string[] markers = Directory.GetFiles(Path.Combine(domain, ".discovered", "converted_example.com_info_2401011200")).Select(Path.GetFileName).ToArray();
        Assert.Contains("owner_00000000-0000-0000-0000-000000000000", markers);
        Assert.Contains("ownertype_server", markers);
        Assert.Contains("objectid_example.com", markers);
        Assert.Contains(markers, m => Regex.IsMatch(m, "^GUID_[0-9a-f-]{36}$"));
        // The domain's size counts its own info file and the content zips below it.
        long size = Directory.GetFiles(domain, "*", SearchOption.AllDirectories).Where(f => !f.Contains(".discovered") && !f.Contains("databases")).Sum(f => new FileInfo(f).Length);
        Assert.Contains("size_" + size, markers);
    }

    [Fact]
    public void MigrationModePrintsTheDumpNameAndWritesNoMarkers()
    {
        Backup backup = Simple();
        var (code, output) = backup.Convert("--migration-mode");
        Assert.Equal(0, code);
        Assert.Equal($"Created dump:{Environment.NewLine}converted_info_{Backup.Ts}.xml{Environment.NewLine}", output);
        // Searching all directories checks that no .discovered folder exists anywhere below the
        // output.
        Assert.Empty(Directory.GetDirectories(backup.Out, ".discovered", SearchOption.AllDirectories));
    }

    [Fact]
    public void ExcludeServerLeavesTheServerOut()
    {
        Backup backup = Simple();
        Assert.Equal(0, backup.Convert("--exclude-server").Code);
        Assert.Null(backup.Xml($"converted_info_{Backup.Ts}.xml").Root.Element("server"));
    }

    [Fact]
    public void HookRewritesTheDescriptionAndAFailedHookStops()
    {
        Backup backup = Simple();
        // The hook runs as a shell command with $src$ and $dst$ replaced by file paths; renaming
        // jdoe to jsmith in the description must move the client's info file to a jsmith folder
        // and name.
        Assert.Equal(0, backup.Convert("--hook=sed s/jdoe/jsmith/ $src$ > $dst$").Code);
        Assert.True(File.Exists(Path.Combine(backup.Out, "clients", "jsmith", $"converted_jsmith_info_{Backup.Ts}.xml")));

        // A hook that exits with a nonzero code must fail the whole job with a fatal error.
        var (code, output) = Simple().Convert("--hook=exit 3");
        Assert.NotEqual(0, code);
        Assert.Contains("FATAL ERROR", output);
    }

    [Fact]
    public void CorruptContentStopsAndRollsBackUnlessForced()
    {
        Backup backup = Simple();
        backup.Corrupt("example.com/httpdocs/broken.html");
        var (code, output) = backup.Convert();
        // Without --force the job exits with 10 and leaves no files at all in the output folder.
        Assert.Equal(10, code);
        Assert.Contains("Zip error in file example.com/httpdocs/broken.html", output);
        Assert.Empty(Directory.GetFiles(backup.Out, "*", SearchOption.AllDirectories));

        (code, output) = backup.Convert("--force");
        // With --force the same corrupt file only gives a warning, and the good content is still
        // zipped.
        Assert.Equal(0, code);
        Assert.Contains("Warning: Zip error in file example.com/httpdocs/broken.html", output);
        Assert.Contains("index.html", backup.Entries($"{Backup.Domain}/phosting/converted_docroot_{Backup.Ts}.zip"));
    }

    [Fact]
    public void NativeMailContentIsExcludedWithCode115()
    {
        Backup backup = Simple(Phosting + "<mailsystem><mail contentType=\"native\"><dump arcname=\"mail\"/></mail></mailsystem>");
        var (code, output) = backup.Convert();
        Assert.Equal(115, code);
        Assert.Contains("Mail content was excluded from converted backup", output);
        // Code 115 still comes with the main info file written; only the mail content is left out.
        Assert.True(File.Exists(Path.Combine(backup.Out, $"converted_info_{Backup.Ts}.xml")));
    }

    [Fact]
    public void DumpsBelow86AreRefused()
    {
        // A version attribute of 8.5.0 and no version attribute at all must both be refused with
        // 114.
        foreach (string version in new[] { "psaversion=\"8.5.0\"", "" })
        {
            Backup backup = new Backup(Backup.Dump(Phosting, version));
            Assert.Equal(114, backup.Convert().Code);
        }
    }

    [Fact]
    public void ValidateIsNoticedAndPassedOn()
    {
        var (code, output) = Simple().Convert("--validate");
        Assert.Equal(0, code);
        Assert.Contains("The option \"--validate\" you were trying to use is no longer supported", output);
        // The option is still handed on, so the printed follow-up command ends with -validate.
        Assert.EndsWith(" -validate" + Environment.NewLine, output);
    }

    [Fact]
    public void ClientWithoutNameIsAWrongStructure()
    {
        // Dropping the name attribute from the jdoe client must give code 3 and a message naming
        // the attribute and element.
        Backup backup = new Backup(Backup.Dump(Phosting).Replace("name=\"jdoe\" ", ""));
        var (code, output) = backup.Convert();
        Assert.Equal(3, code);
        Assert.Contains("No attribute 'name' on 'client' element", output);
    }
}
