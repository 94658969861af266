using System.Text;
using System.Xml.Linq;
using Xunit;

namespace zalnotor.Tests;

/// <summary>The rules that a conversion rests on, each run through the whole program.</summary>
public class ConversionRuleTests
{
    private const string Ts = Backup.Ts;
    private const string Phosting = Backup.Domain + "/phosting/";

    private static string Base64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void HostingContentIsSplitIntoOneArchivePerFolder()
    {
        // Limits before the content must not hide that the content is the phosting's, and a cid
        // that is not split must not keep the next cid from being split.
        string errorDocs = "<content><cid><content-file><errordocs file=\"example.com/error_docs.tgz\"/></content-file></cid>";
        string domain = "<phosting><limits><limit name=\"disk_space\">100</limit></limits>" + Backup.Content("example.com").Replace("<content>", errorDocs) + "</phosting>"
            + "<subdomain name=\"blog\">" + Backup.Content("example.com") + "</subdomain>"
            + "<anonftp>" + Backup.Content("example.com") + "</anonftp>";
        string[] folders = { "httpdocs", "httpsdocs", "cgi-bin", "private", "statistics/anon_ftpstat", "statistics/ftpstat", "statistics/webstat", "anon_ftp/pub", "anon_ftp/incoming" };
        Backup backup = new Backup(Backup.Dump(domain), folders.Select(f => $"example.com/{f}/a.txt").Append("example.com/subdomains/blog/httpdocs/b.txt").ToArray());
        Assert.Equal(0, backup.Convert().Code);

        string[] types = { "docroot", "docroot_ssl", "cgi", "private", "anon_ftpstat", "ftp_stat", "webstat" };
        foreach (string type in types)
        {
            Assert.Equal(new[] { "a.txt" }, backup.Entries($"{Phosting}converted_{type}_{Ts}.zip"));
            Assert.True(File.Exists(Path.Combine(backup.Out, $"{Backup.Domain}/subdomains/blog/converted_blog_{type}_{Ts}.zip")));
        }
        Assert.Equal(new[] { "b.txt" }, backup.Entries($"{Backup.Domain}/subdomains/blog/converted_blog_docroot_{Ts}.zip"));
        Assert.Equal(new[] { "a.txt" }, backup.Entries($"{Backup.Domain}/converted_example.com_ftp_pub_{Ts}.zip"));
        Assert.Equal(new[] { "a.txt" }, backup.Entries($"{Backup.Domain}/converted_example.com_ftp_incoming_{Ts}.zip"));
        Assert.Equal(types.Prepend("error_docs").Concat(types).Append("ftp_pub").Append("ftp_incoming"),
                     backup.DomainXml().Descendants("cid").Select(c => (string)c.Attribute("type")));
    }

    [Fact]
    public void ApplicationAndWebUserContentGetArchivesOfTheirOwn()
    {
        string domain = "<phosting>"
            + "<webapp><content><cid app-name=\"shop\"><content-file><dump arcname=\"webapps/shop.dat\"/></content-file></cid></content></webapp>"
            + "<webuser name=\"bob\"><password>p</password></webuser>"
            + "<sapp-installed><sapp-prefix>blog</sapp-prefix></sapp-installed></phosting>";
        Backup backup = new Backup(Backup.Dump(domain), "webapps/shop.dat", "example.com/web_users/bob/index.html", "example.com/vault_scripts/blog/wp.php");
        Assert.Equal(0, backup.Convert().Code);

        Assert.Equal(new[] { "webapps/shop.war" }, backup.Entries($"{Phosting}converted_web-app_{Ts}.zip"));
        Assert.Equal(new[] { "index.html" }, backup.Entries($"{Phosting}converted_webuser_home_0_{Ts}.zip"));
        Assert.Equal(new[] { "wp.php" }, backup.Entries($"{Phosting}converted_sapp-scripts_blog_{Ts}.zip"));
        XElement phosting = backup.DomainXml().Descendants("phosting").Single();
        XElement webuserCid = phosting.Element("webuser").Element("content").Element("cid");
        Assert.Equal("webuser_home", (string)webuserCid.Attribute("type"));
        Assert.Equal($"converted_webuser_home_0_{Ts}.zip", webuserCid.Value);
        Assert.Equal($"converted_sapp-scripts_blog_{Ts}.zip", phosting.Element("sapp-installed").Element("content").Value);
    }

    [Fact]
    public void MailboxAndAutoresponderContentJoinTheMailsystemArchives()
    {
        string domain = "<mailsystem>" + Backup.Content("mail/example.com", "type=\"mailmsg\"") + Backup.Content("attach/example.com", "type=\"attaches\"")
            + "<mailuser name=\"info\"><mailbox>" + Backup.Content("mail/example.com/info", "type=\"mailmsg\"") + "</mailbox>"
            + "<autoresponders>" + Backup.Content("attach/example.com/info", "type=\"attaches\"") + "</autoresponders></mailuser></mailsystem>";
        Backup backup = new Backup(Backup.Dump(domain), "mail/example.com/info/cur/1.eml", "attach/example.com/info/a.bin", "MailContent/MailMigrator.xml");
        Assert.Equal(0, backup.Convert().Code);

        string mail = $"converted_example.com_mailmsg_{Ts}.zip", attaches = $"converted_example.com_attaches_{Ts}.zip";
        Assert.Equal(new[] { "info@example.com/cur/1.eml", "MailMigrator.xml" }, backup.Entries($"{Backup.Domain}/{mail}"));
        Assert.Equal(new[] { "info@example.com/a.bin" }, backup.Entries($"{Backup.Domain}/{attaches}"));
        Assert.Equal(new[] { mail, attaches, mail, attaches }, backup.DomainXml().Descendants("content-file").Select(f => f.Value));
    }

    [Fact]
    public void ElementsAreRewritten()
    {
        string encrypted = "$enc$" + Convert.ToBase64String(Encoding.Unicode.GetBytes("s3cret"));
        string domain = "<limit name=\"expiration\">86400</limit><limit name=\"expiration\">-1</limit><limit name=\"max_box\">5</limit>"
            + "<cron>cron/jdoe.txt</cron>"
            + $"<phosting><vdirs file=\"vdirs.xml\"/><sysuser name=\"a\"><password>{encrypted}</password></sysuser><sysuser name=\"b\"><password>$1$hash</password></sysuser>"
            + "<certificate><certificate-data>a%2Bb%3D</certificate-data><private-key>k%20y</private-key></certificate></phosting>"
            + "<mailsystem><mailuser name=\"info\"><autoresponders><autoresponder subject=\"Away\"><text>Back soon</text></autoresponder></autoresponders></mailuser></mailsystem>";
        Backup backup = new Backup(Backup.Dump(domain), "cron/jdoe.txt", "vdirs.xml");
        Assert.Equal(0, backup.Convert().Code);

        XElement root = backup.DomainXml().Root.Element("domain");
        Assert.Equal(new[] { "expiration=1970-01-02", "max_box=5" }, root.Elements("limit").Select(l => l.Attribute("name").Value + "=" + l.Value));
        Assert.Equal(Base64("data of cron/jdoe.txt"), root.Element("cron").Value);
        XElement phosting = root.Element("phosting");
        Assert.Equal("vdirs.xml", (string)phosting.Element("virtual-directories").Element("vdirs").Attribute("file"));
        Assert.Equal(new[] { "s3cret", "$1$hash" }, phosting.Descendants("password").Select(p => p.Value));
        Assert.Equal("a+b=", phosting.Descendants("certificate-data").Single().Value);
        Assert.Equal("k y", phosting.Descendants("private-key").Single().Value);
        XElement autoresponder = root.Descendants("autoresponder").Single();
        Assert.Equal(Base64("Away"), (string)autoresponder.Attribute("subject"));
        Assert.Equal(Base64("Back soon"), autoresponder.Element("text").Value);
    }

    [Fact]
    public void ObjectNamesBecomeSafeFolderNames()
    {
        string clients = "<client name=\"averyveryverylongclientname\" id=\"12\"/><client name=\"müller\" id=\"2\"/><client name=\"a b&amp;c:d\" id=\"3\"/>";
        Backup backup = new Backup("<psadump psaversion=\"8.6.0\">" + clients + "</psadump>");
        Assert.Equal(0, backup.Convert().Code);

        foreach (string folder in new[] { "averyveryverylongclien_12", "xn--mller-kva", "a_b-and-c-d" })
        {
            Assert.True(File.Exists(Path.Combine(backup.Out, "clients", folder, $"converted_{folder}_info_{Ts}.xml")), folder);
        }
    }
}
