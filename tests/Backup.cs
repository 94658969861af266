using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace zalnotor.Tests;

/// <summary>
/// A backup zip in a temporary folder of its own, and the built program run on it with the
/// host stand-in's settings, as a user runs it.
/// </summary>
internal sealed class Backup
{
    public const string Ts = "2401011200";
    public const string Domain = "clients/jdoe/domains/example.com";

    private static readonly string s_stubs = FindStubs(AppContext.BaseDirectory);
    private static readonly string s_root = CreateRoot();

    public readonly string Dir = Directory.CreateDirectory(Path.Combine(s_root, Guid.NewGuid().ToString("N"))).FullName;
    public string Zip => Path.Combine(Dir, "backup.zip");
    public string Out => Path.Combine(Dir, "out");

    /// <summary>The description with a server, a client jdoe and its domain example.com around domainXml.</summary>
    public static string Dump(string domainXml, string version = "psaversion=\"8.6.0\"")
    {
        return $"<psadump {version}><server><ip>127.0.0.1</ip></server><client name=\"jdoe\" id=\"1\"><domain name=\"example.com\" id=\"1\">{domainXml}</domain></client></psadump>";
    }

    /// <summary>A content element whose one cid, with these attributes, holds the backup folder arcname.</summary>
    public static string Content(string arcname, string attributes = "")
    {
        return $"<content><cid {attributes}><content-file><dump arcname=\"{arcname}\" type=\"directory\"/></content-file></cid></content>";
    }

    public Backup(string infoXml, params string[] files)
    {
        using ZipArchive zip = ZipFile.Open(Zip, ZipArchiveMode.Create);
        Write(zip, "info.xml", infoXml);
        foreach (string file in files)
        {
            Write(zip, file, "data of " + file);
        }
    }

    private static void Write(ZipArchive zip, string name, string data)
    {
        using Stream stream = zip.CreateEntry(name).Open();
        stream.Write(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>Adds the entry as stored bytes, then marks it deflated, so that its data does not inflate.</summary>
    public void Corrupt(string name)
    {
        using (ZipArchive zip = ZipFile.Open(Zip, ZipArchiveMode.Update))
        {
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
            using Stream stream = entry.Open();
            stream.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        }
        byte[] bytes = File.ReadAllBytes(Zip);
        byte[] pattern = Encoding.ASCII.GetBytes(name);
        for (int at = 30; at < bytes.Length - pattern.Length; at++)
        {
            if (bytes.AsSpan(at, pattern.Length).SequenceEqual(pattern))
            {
                // The method field stands 22 bytes before the name in a local header, 36 in a central record.
                bytes[BitConverter.ToUInt32(bytes, at - 30) == 0x04034b50 ? at - 22 : at - 36] = 8;
            }
        }
        File.WriteAllBytes(Zip, bytes);
    }

    /// <summary>Converts the backup into Out with the timestamp Ts and the extra options.</summary>
    public (int Code, string Output) Convert(params string[] options)
    {
        return Run(new[] { "--source=" + Zip, "--destination=" + Out, "--dumptimestamp=" + Ts }.Concat(options).ToArray());
    }

    public (int Code, string Output) Run(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(Converter).Assembly.Location);
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["PRODUCT_ROOT_D"] = s_stubs;
        start.Environment["PRODUCT_VERSION"] = "10.0";
        start.Environment["DumpTempDir"] = Path.Combine(Dir, "tmp");
        using Process process = Process.Start(start);
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + errors.Result);
    }

    public XDocument Xml(string path)
    {
        return XDocument.Load(Path.Combine(Out, path));
    }

    /// <summary>The converted description of example.com.</summary>
    public XDocument DomainXml()
    {
        return Xml($"{Domain}/converted_example.com_info_{Ts}.xml");
    }

    public string[] Entries(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(Path.Combine(Out, path));
        return zip.Entries.Select(e => e.FullName).ToArray();
    }

    /// <summary>One folder for the backups of this run, removed when the run ends.</summary>
    private static string CreateRoot()
    {
        string root = Directory.CreateTempSubdirectory("pre9-tests-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (sender, args) => Directory.Delete(root, true);
        return root;
    }

    private static string FindStubs(string dir)
    {
        while (!Directory.Exists(Path.Combine(dir, "stubs", "PMM")))
        {
            dir = Path.GetDirectoryName(dir);
        }
        return Path.Combine(dir, "stubs");
    }
}
