/*
 * Exercises the extension update engine against an in-memory fake update server, with each test
 * working in its own temporary folder. Files builds a version's extension files, and Publish turns
 * them into a fetcher that serves a feed and a zip, optionally with a tampered feed or extra zip
 * entries. Install runs one check with a new engine. AssertRefused requires that a failed check
 * throws and leaves the installed extension folder exactly as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public sealed class UpdateTests : IDisposable {
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh, unique root, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "galtanex-test-" + Guid.NewGuid().ToString("N"));
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    /// <summary>
    /// The script contents embed the version, so files from two versions differ and hash
    /// differently. The manifest declares exactly one permission and one host pattern, which the
    /// refusal tests swap out.
    /// </summary>
    private static Dictionary<string, string> Files(string version, string permission = "storage", string host = "https://updates.example/*") {
        var files = new Dictionary<string, string> {
            {"manifest.json", "{\"manifest_version\":3,\"version\":\"" + version + "\",\"permissions\":[\"" + permission + "\"],\"host_permissions\":[\"" + host + "\"],\"background\":{\"service_worker\":\"background.js\"}}"},
            {"update-version.json", "{\"version\":\"" + version + "\"}"}
        };
        foreach (var name in new[] {"background.js", "collector.js", "reader.js", "workbench.js", "auto-update.js", "update-guard.js"}) files[name] = "// " + name + " " + version;
        return files;
    }

    // What the update server publishes for these files: the feed and the zip, answered by URL. tamper edits the feed; unlisted entries go into the zip only.
    private static Func<Uri, byte[]> Publish(Dictionary<string, string> files, Action<Dictionary<string, object>> tamper = null, params string[] unlisted) {
        // leaveOpen is true so the MemoryStream stays readable after disposing the archive, which
        // is what writes the zip's central directory. Unlisted names get placeholder content.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var name in files.Keys.Concat(unlisted))
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(files.ContainsKey(name) ? files[name] : "// unlisted");
        var zipUrl = UpdateEngine.Origin + UpdateEngine.AssetPath + "package.zip";
        // The feed's file hashes cover only the listed files, so unlisted zip entries have no
        // hash. The whole-zip hash is taken after the archive is closed.
        var feed = new Dictionary<string, object> {
            {"schema_version", 1}, {"version", Json.Deserialize<Dictionary<string, object>>(files["manifest.json"])["version"]}, {"min_helper_version", "1.0.0"},
            {"files", files.ToDictionary(pair => pair.Key, pair => UpdateEngine.Sha(Encoding.UTF8.GetBytes(pair.Value)))},
            {"zip_url", zipUrl}, {"sha256", UpdateEngine.Sha(zip.ToArray())}
        };
        // tamper runs after every hash is computed and before serialization, so it can make the
        // feed disagree with the zip. It can also cast "files" back to its concrete dictionary
        // type.
        if (tamper != null) tamper(feed);
        var feedBytes = Encoding.UTF8.GetBytes(Json.Serialize(feed));
        // Any URL other than the feed or zip URL throws an IOException, so a request to an
        // unexpected address makes the check fail.
        return uri => uri.AbsoluteUri == UpdateEngine.FeedUrl ? feedBytes : uri.AbsoluteUri == zipUrl ? zip.ToArray() : throw new IOException("404 " + uri);
    }

    private UpdateResult Install(Func<Uri, byte[]> fetcher) { return new UpdateEngine(root, fetcher).CheckOnce(); }

    /// <summary>
    /// Snapshots only the top-level files of root/extension as name to content. It throws if the
    /// folder does not exist yet, so refusal checks need an earlier install.
    /// </summary>
    private Dictionary<string, string> Extension() {
        return Directory.GetFiles(Path.Combine(root, "extension")).ToDictionary(Path.GetFileName, path => File.ReadAllText(path));
    }

    /// <summary>
    /// Assert.Throws demands the exact exception type. The before and after snapshots prove that a
    /// refused update changes no installed file.
    /// </summary>
    private void AssertRefused<T>(Func<Uri, byte[]> fetcher, Action<UpdateEngine> arrange = null) where T : Exception {
        var before = Extension();
        var engine = new UpdateEngine(root, fetcher);
        if (arrange != null) arrange(engine);
        Assert.Throws<T>(() => engine.CheckOnce());
        Assert.Equal(before, Extension());
    }

    [Fact]
    public void InstallsFromTheUpdateServerAndTheWindowShowsTheFolder() {
        // Walks up from the test binaries until it finds a stubs/extension folder, whose manifest
        // gives the expected version.
        var stubs = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "extension"))) stubs = Path.GetDirectoryName(stubs);
        stubs = Path.Combine(stubs, "stubs", "extension");
        var version = Convert.ToString(Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(stubs, "manifest.json")))["version"]);

        var result = new UpdateEngine(root, null, null).CheckOnce();
        Assert.Equal("updated", result.Status);
        Assert.Equal(version, result.Version);
        Assert.Equal(Directory.GetFiles(stubs).ToDictionary(Path.GetFileName, path => File.ReadAllText(path)), Extension());
        // A second check with nothing newer reports "current" rather than reinstalling.
        Assert.Equal("current", new UpdateEngine(root, null, null).CheckOnce().Status);
        using (var form = new InstallerForm(root)) {
            Assert.True(form.DirectoryReady);
            Assert.Equal(Path.Combine(root, "extension"), form.DisplayedDirectory);
        }
    }

    [Fact]
    public void UpdatesAnOlderInstallAndKeepsItsBackup() {
        Install(Publish(Files("1.0.0")));
        var result = Install(Publish(Files("2.0.0")));
        Assert.Equal("updated", result.Status);
        Assert.Equal(Files("2.0.0"), Extension());
        // installed-state.json records the backup folder path, which must still hold the 1.0.0
        // files after the 2.0.0 update.
        var backup = Convert.ToString(Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "installed-state.json")))["backup"]);
        Assert.Equal(Files("1.0.0"), Directory.GetFiles(backup).ToDictionary(Path.GetFileName, path => File.ReadAllText(path)));
        Assert.Equal("2.0.0", new UpdateEngine(root).InstalledVersion());
    }

    [Fact]
    public void DragPayloadCarriesOnlyTheVerifiedFolder() {
        // With nothing installed, creating the drag payload is refused. After an install, it
        // carries exactly one path, the extension folder.
        Assert.Throws<InvalidDataException>(() => DragInstallPayload.Create(root));
        Install(Publish(Files("1.0.0")));
        Assert.Equal(new[] {Path.Combine(root, "extension")}, (string[])DragInstallPayload.Create(root).GetData(DataFormats.FileDrop));
    }

    [Fact]
    public void RefusesRollbackAndANewerHelper() {
        Install(Publish(Files("2.0.0")));
        AssertRefused<InvalidDataException>(Publish(Files("1.0.0")));
        // The version is newer, but the feed demands a helper version above 1.0.0, so the update
        // is still refused.
        AssertRefused<InvalidDataException>(Publish(Files("3.0.0"), feed => feed["min_helper_version"] = "1.0.7"));
    }

    [Fact]
    public void RefusesPackagesThatDoNotMatchTheFeed() {
        Install(Publish(Files("1.0.0")));
        AssertRefused<InvalidDataException>(Publish(Files("2.0.0"), feed => feed["sha256"] = UpdateEngine.Sha(new byte[1])));
        // Only one file's hash is changed, so the whole-zip hash still matches and the per-file
        // check must catch it.
        AssertRefused<InvalidDataException>(Publish(Files("2.0.0"), feed => ((Dictionary<string, string>)feed["files"])["reader.js"] = UpdateEngine.Sha(new byte[1])));
        AssertRefused<InvalidDataException>(Publish(Files("2.0.0"), null, "extra.js"));
        // These entries are added to both the feed and the zip with matching hashes, so they are
        // refused by name alone.
        foreach (var entry in new[] {"../x.js", "youmi-binding.json"}) {
            var files = Files("2.0.0"); files[entry] = "{}";
            AssertRefused<InvalidDataException>(Publish(files));
        }
    }

    [Fact]
    public void RefusesPermissionsAndHostsOutsideTheAllowedLists() {
        Install(Publish(Files("1.0.0")));
        AssertRefused<InvalidDataException>(Publish(Files("2.0.0", permission: "tabs")));
        AssertRefused<InvalidDataException>(Publish(Files("2.0.0", host: "https://evil.example/*")));
    }

    [Fact]
    public void RollsBackCommittedFilesWhenTheCommitFails() {
        Install(Publish(Files("1.0.0")));
        int count = 0;
        // The hook throws on the third file committed. The unchanged snapshot shows the first two
        // were restored, and a count of 3 shows no later file was attempted.
        AssertRefused<IOException>(Publish(Files("2.0.0")), engine => engine.BeforeCommitFile = name => { if (++count == 3) throw new IOException("disk full"); });
        Assert.Equal(3, count);
    }

    [Fact]
    public void LoadableDirectoryRefusesChangedOrUnverifiedFiles() {
        Install(Publish(Files("1.0.0")));
        // Editing an installed file after verification must make the folder unloadable.
        File.WriteAllText(Path.Combine(root, "extension", "reader.js"), "// changed");
        Assert.Throws<InvalidDataException>(() => new UpdateEngine(root).LoadableDirectory());
        Install(Publish(Files("1.0.0")));
        // A second install runs before the state file is deleted, and without that file the folder
        // counts as unverified.
        File.Delete(Path.Combine(root, "installed-state.json"));
        Assert.Throws<InvalidDataException>(() => new UpdateEngine(root).LoadableDirectory());
    }

    [Fact]
    public void CompanyUriAndVersionRules() {
        // These are refused in turn: plain http, another host, a non-default port, a query string
        // on the feed URL, and a path outside AssetPath.
        foreach (var raw in new[] {"http://updates.example" + UpdateEngine.AssetPath + "a.zip", "https://other.example" + UpdateEngine.AssetPath + "a.zip",
                                   "https://updates.example:8443" + UpdateEngine.AssetPath + "a.zip", UpdateEngine.FeedUrl + "?x=1", "https://updates.example/other/a.zip"})
            Assert.Throws<InvalidDataException>(() => UpdateEngine.CompanyUri(raw));
        // Missing version components are filled with zero, so "1.2" becomes 1.2.0.0. Non-numeric
        // parts and the oversized 70000 component are refused.
        Assert.Equal(new Version(1, 2, 0, 0), UpdateEngine.ParseVersion("1.2"));
        Assert.Throws<InvalidDataException>(() => UpdateEngine.ParseVersion("1.x"));
        Assert.Throws<InvalidDataException>(() => UpdateEngine.ParseVersion("70000.1"));
    }
}
