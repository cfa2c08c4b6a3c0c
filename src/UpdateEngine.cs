/*
 * Keeps an extension folder under a root directory in step with a JSON release feed that lists
 * SHA-256 digests for each file. CheckOnce holds an exclusive lock file for the whole run. It
 * fetches and checks the feed, then takes one of two paths. If the installed files already match,
 * it only re-validates them and records the result. Otherwise it downloads the zip, verifies every
 * entry in a fresh staging folder, backs up the current files, and commits the new ones one by
 * one, rolling back if any write fails. Each success rewrites installed-state.json, which
 * LoadableDirectory later re-checks under the same lock before returning the extension folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Outcome of CheckOnce; the shown code sets Status only to "current" or "updated", together with
/// the resulting version and a user-facing message.
/// </summary>
public sealed class UpdateResult {
    public string Status;
    public string Version;
    public string Message;
    public UpdateResult(string status, string version, string message) { Status = status; Version = version; Message = message; }
}

public sealed class UpdateEngine {
    public const string Origin = "https://updates.example";
    /// <summary>
    /// CompanyUri accepts a download URL only if its path starts with this prefix, so the feed and
    /// the zip must both live under it.
    /// </summary>
    public const string AssetPath = "/dt-workbench-ASSET_TOKEN_PLACEHOLDER/assets/";
    public const string FeedUrl = Origin + AssetPath + "huitun-ai-library-update.json";
    /// <summary>
    /// Compared against the feed's min_helper_version and sent in the User-Agent header.
    /// </summary>
    public const string HelperVersion = "1.0.6";
    /// <summary>
    /// Every feed, and every state used by LoadableDirectory, must list all eight of these names;
    /// eight fits within the 6 to 64 file-count range checked elsewhere.
    /// </summary>
    private static readonly string[] RequiredFiles = new string[] {"manifest.json", "background.js", "collector.js", "reader.js", "workbench.js", "auto-update.js", "update-guard.js", "update-version.json"};
    public readonly string Root;
    public readonly string ExtensionDir;
    /// <summary>
    /// Defaults to Download; a fetcher supplied by the caller skips Download's status and 8 MB
    /// streaming checks, but CheckOnce still passes it only CompanyUri results and checks sizes
    /// again itself.
    /// </summary>
    private readonly Func<Uri, byte[]> fetch;
    private readonly Action<string> log;
    /// <summary>
    /// The 1 MB limit applies to every JSON file and feed deserialized through this instance.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
    /// <summary>
    /// Called with each file name just before that file is written; an exception thrown here aborts
    /// the commit and triggers the rollback in CheckOnce.
    /// </summary>
    public Action<string> BeforeCommitFile;

    public UpdateEngine(string root, Func<Uri, byte[]> fetcher = null, Action<string> logger = null) {
        Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // Rejects a bare drive root ("C:\" trims to "C:", which equals its trimmed path root) and
        // any path shorter than 8 characters, so an update can never target a drive root.
        if (Root.Length < 8 || Root == Path.GetPathRoot(Root).TrimEnd(Path.DirectorySeparatorChar)) throw new ArgumentException("更新目录无效");
        ExtensionDir = Path.Combine(Root, "extension");
        fetch = fetcher ?? Download;
        log = logger ?? delegate(string message) { };
    }

    /// <summary>
    /// Returns "" for a missing key or a null value, so a missing version reaches ParseVersion as
    /// "" and is rejected there.
    /// </summary>
    public static string Text(IDictionary<string, object> value, string key) {
        object item; return value.TryGetValue(key, out item) && item != null ? Convert.ToString(item) : "";
    }
    public static Version ParseVersion(string text) {
        if (!Regex.IsMatch(text ?? "", @"^\d{1,5}(\.\d{1,5}){1,3}$")) throw new InvalidDataException("版本格式无效");
        List<int> parts = text.Split('.').Select(int.Parse).ToList();
        // Five digits allow up to 99999, but Version components are checked here against 65535, so
        // "1.70000" is rejected.
        if (parts.Any(delegate(int n) { return n > 65535; })) throw new InvalidDataException("版本超出范围");
        while (parts.Count < 4) parts.Add(0);
        return new Version(parts[0], parts[1], parts[2], parts[3]);
    }
    public static string Sha(byte[] bytes) {
        // Produces 64 lowercase hex characters, the same form the feed's digests must match by
        // regex before any comparison.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    public static Uri CompanyUri(string raw) {
        Uri uri;
        // Requires https, the exact host, the default port (443), no user info, the asset path
        // prefix, and no query or fragment.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "updates.example" ||
            !uri.IsDefaultPort || uri.UserInfo != "" || !uri.AbsolutePath.StartsWith(AssetPath, StringComparison.Ordinal) ||
            uri.Query != "" || uri.Fragment != "") throw new InvalidDataException("更新地址不是公司固定HTTPS来源");
        return uri;
    }
    private static byte[] Download(Uri uri) {
        // Download checks the URL again here, so it also holds when called with a URI that did not
        // come from CompanyUri.
        CompanyUri(uri.AbsoluteUri);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        // With redirects disabled, a 3xx response reaches the status check below and fails, rather
        // than being followed to another host.
        request.AllowAutoRedirect = false;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        request.UserAgent = "SampleCo-Updater/" + HelperVersion;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("更新服务器返回 " + (int)response.StatusCode);
            using (Stream input = response.GetResponseStream()) using (MemoryStream output = new MemoryStream()) {
                byte[] buffer = new byte[16384]; int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                    // The size cap is checked before each write; a body of exactly 8 MB passes,
                    // and one byte more throws.
                    if (output.Length + n > 8L * 1024 * 1024) throw new InvalidDataException("更新包超过8MB");
                    output.Write(buffer, 0, n);
                }
                return output.ToArray();
            }
        }
    }

    /// <summary>
    /// Returns the higher of the versions in the extension manifest and in installed-state.json,
    /// starting from "0.0.0". For example, manifest 1.2.0 and state 1.3.0 give "1.3.0". An
    /// unreadable or malformed file is logged and skipped, not thrown.
    /// </summary>
    public string InstalledVersion() {
        var best = "0.0.0";
        foreach (var f in new[] {Path.Combine(ExtensionDir, "manifest.json"), Path.Combine(Root, "installed-state.json")}) {
            if (!File.Exists(f)) continue;
            try {
                var value = Text(ReadObject(f), "version");
                if (ParseVersion(value) > ParseVersion(best)) best = value;
            } catch (ArgumentException) { log("本地版本信息损坏，将重新校验并修复"); }
              catch (InvalidDataException) { log("本地版本格式损坏，将重新校验并修复"); }
        }
        return best;
    }
    /// <summary>
    /// Turns the serializer's ArgumentException and InvalidOperationException, and a null result,
    /// into InvalidDataException so that callers handle a single type; file I/O errors pass through
    /// unchanged.
    /// </summary>
    private Dictionary<string, object> ReadObject(string file) {
        try {
            var value = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
            if (value == null) throw new InvalidDataException("插件清单无法读取，请点击“安装 / 修复插件”");
            return value;
        } catch (ArgumentException ex) { throw new InvalidDataException("插件清单已损坏，请点击“安装 / 修复插件”", ex); }
          catch (InvalidOperationException ex) { throw new InvalidDataException("插件清单格式错误，请点击“安装 / 修复插件”", ex); }
    }
    private void RequireReference(object raw, IDictionary<string, object> files) {
        var name = ValidateFileName(Convert.ToString(raw));
        if (!files.ContainsKey(name)) throw new InvalidDataException("清单引用的文件缺失：" + name);
    }
    /// <summary>
    /// First checks the required file list, then checks that every file the manifest points to
    /// appears in the digest list. That covers the service worker, content-script js and css, the
    /// options page, and web-accessible resources.
    /// </summary>
    private void ValidateReferences(Dictionary<string, object> manifest, IDictionary<string, object> files) {
        foreach (string required in RequiredFiles) if (!files.ContainsKey(required)) throw new InvalidDataException("插件文件缺失：" + required);
        object raw;
        if (manifest.TryGetValue("background", out raw)) RequireReference(Text((Dictionary<string, object>)raw, "service_worker"), files);
        if (manifest.TryGetValue("content_scripts", out raw)) foreach (Dictionary<string, object> entry in (IEnumerable)raw) {
            foreach (string field in new[] {"js", "css"}) if (entry.TryGetValue(field, out raw)) foreach (object item in (IEnumerable)raw) RequireReference(item, files);
        }
        if (manifest.TryGetValue("options_ui", out raw)) RequireReference(Text((Dictionary<string, object>)raw, "page"), files);
        if (manifest.TryGetValue("web_accessible_resources", out raw)) foreach (Dictionary<string, object> entry in (IEnumerable)raw) foreach (object item in (IEnumerable)entry["resources"]) RequireReference(item, files);
    }
    /// <summary>
    /// An empty backup string marks a verification that committed nothing; the state is written
    /// atomically so readers never see a half-written file.
    /// </summary>
    private void RecordVerifiedFiles(string version, Dictionary<string, object> files, string backup) {
        var state = json.Serialize(new { version, verified_at = DateTime.UtcNow.ToString("o"), backup, files });
        AtomicWrite(Path.Combine(Root, "installed-state.json"), Encoding.UTF8.GetBytes(state));
    }
    /// <summary>
    /// Takes the same lock as CheckOnce, so it cannot observe a commit in progress. It returns the
    /// folder only when the manifest version, the recorded state version and update-version.json
    /// all agree and every recorded digest matches the file on disk.
    /// </summary>
    public string LoadableDirectory() {
        if (!Directory.Exists(Root) || !Directory.Exists(ExtensionDir)) throw new InvalidDataException("插件还未安装，请先点击“安装 / 修复插件”");
        NoLinks(Root); NoLinks(ExtensionDir);
        using (new FileStream(Path.Combine(Root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            var manifestPath = Path.Combine(ExtensionDir, "manifest.json");
            if (!File.Exists(manifestPath)) throw new InvalidDataException("插件清单缺失，请点击“安装 / 修复插件”");
            var manifest = ReadObject(manifestPath);
            var version = Text(manifest, "version"); ParseVersion(version); ValidateManifest(manifest, version);
            var statePath = Path.Combine(Root, "installed-state.json");
            if (!File.Exists(statePath)) throw new InvalidDataException("插件尚未校验，请先点击“安装 / 修复插件”");
            var state = ReadObject(statePath);
            object rawFiles;
            if (Text(state, "version") != version || !state.TryGetValue("files", out rawFiles)) throw new InvalidDataException("请点击“安装 / 修复插件”，完成文件校验后再复制目录");
            var files = (Dictionary<string, object>)rawFiles;
            // Uses the same 6 to 64 bounds that CheckOnce applies to the feed, so a state that was
            // written correctly always passes.
            if (files.Count < 6 || files.Count > 64) throw new InvalidDataException("插件文件清单异常，请重新修复");
            ValidateReferences(manifest, files);
            foreach (var pair in files) {
                var path = Child(ExtensionDir, ValidateFileName(pair.Key)); NoLinks(path);
                if (!File.Exists(path) || Sha(File.ReadAllBytes(path)) != Convert.ToString(pair.Value)) throw new InvalidDataException("插件文件缺失或损坏：" + pair.Key + "；请点击“安装 / 修复插件”");
            }
            // The version marker is written last during a commit, so checking it last confirms
            // that the commit finished.
            var marker = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(ExtensionDir, "update-version.json"), Encoding.UTF8));
            if (Text(marker, "version") != version) throw new InvalidDataException("插件版本未完整提交，请重新修复");
            return ExtensionDir;
        }
    }
    /// <summary>
    /// Allows only a bare file name with a js, json, css, txt or html extension whose first
    /// character is a letter, digit, underscore, hyphen or CJK character. For example, "a.js"
    /// passes, while ".x.js", "a/b.js" and "a.exe" fail. One reserved name is refused first with
    /// its own message.
    /// </summary>
    private static string ValidateFileName(string name) {
        if (string.Equals(name, "youmi-binding.json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("私有设备绑定不能进入公开更新包");
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name.Contains("..") ||
            name.IndexOfAny(new[] {'/', '\\', ':'}) >= 0 || !Regex.IsMatch(name, @"^[A-Za-z0-9_\-\u4e00-\u9fff][A-Za-z0-9_.\-\u4e00-\u9fff]*\.(js|json|css|txt|html)$")) throw new InvalidDataException("更新包文件路径无效：" + name);
        return name;
    }
    private string Child(string parent, string name) {
        // Resolves the combined path fully, so a name such as "..\x.js" under "C:\r\extension"
        // becomes "C:\r\x.js" and fails the prefix check below.
        string full = Path.GetFullPath(Path.Combine(parent, name));
        // Adding the separator stops a sibling folder such as "extension2" from passing as being
        // inside "extension".
        string boundary = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("路径越界");
        return full;
    }
    public void SafeDeleteStaging(string path) {
        string full = Path.GetFullPath(path);
        string staging = Path.GetFullPath(Path.Combine(Root, "staging")) + Path.DirectorySeparatorChar;
        // Only paths strictly inside the staging folder are allowed; the length check refuses the
        // staging folder itself.
        if (!full.StartsWith(staging, StringComparison.OrdinalIgnoreCase) || full.Length <= staging.Length) throw new InvalidDataException("拒绝删除非暂存目录");
        NoLinks(full);
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }
    private static void NoLinks(string path) {
        // Walks from the path up to the drive root, checking each existing entry for a reparse
        // point; segments that do not exist yet are skipped.
        for (string cur = Path.GetFullPath(path); !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
            if ((Directory.Exists(cur) || File.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("更新目录不能使用链接或重定向目录");
    }
    private static void AtomicWrite(string file, byte[] bytes) {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The temporary file sits next to the target, so Replace or Move is a rename on the same
        // volume.
        string temp = file + ".new-" + Guid.NewGuid().ToString("N");
        try {
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private void ValidateManifest(Dictionary<string, object> manifest, string expected) {
        // Requires manifest version 3 and the exact expected version string.
        if (Text(manifest, "version") != expected || Convert.ToInt32(manifest["manifest_version"]) != 3) throw new InvalidDataException("更新包清单版本不一致");
        var allowedPerms = new HashSet<string>(new[] {"storage", "alarms", "downloads"});
        foreach (object p in (IEnumerable)manifest["permissions"]) if (!allowedPerms.Contains(Convert.ToString(p))) throw new InvalidDataException("新版请求了未允许的插件权限");
        // Host permissions must match these patterns exactly; any extra or changed pattern rejects
        // the release.
        var allowedHosts = new HashSet<string>(new[] {"https://cc.huitun.com/*", "https://dy.huitun.com/*", "https://updates.example/*", "https://console.youshu.youcloud.com/*", "https://www.douyin.com/*", "https://douyin.com/*", "https://www.iesdouyin.com/*", "https://www.xiaohongshu.com/*", "https://xiaohongshu.com/*"});
        foreach (object h in (IEnumerable)manifest["host_permissions"]) if (!allowedHosts.Contains(Convert.ToString(h))) throw new InvalidDataException("新版请求了新的站点权限");
    }

    public UpdateResult CheckOnce() {
        // Link checks run before CreateDirectory, so no path the updater will write through can be
        // redirected.
        NoLinks(Root); NoLinks(ExtensionDir); NoLinks(Path.Combine(Root, "staging")); NoLinks(Path.Combine(Root, "backups"));
        Directory.CreateDirectory(Root);
        // FileShare.None makes a second concurrent CheckOnce or LoadableDirectory fail to open the
        // lock, instead of interleaving with this one.
        using (var lockFile = new FileStream(Path.Combine(Root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
        byte[] feedBytes = fetch(CompanyUri(FeedUrl));
        if (feedBytes.Length > 256 * 1024) throw new InvalidDataException("版本信息过大");
        var feed = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(feedBytes));
        if (Convert.ToInt32(feed["schema_version"]) != 1) throw new InvalidDataException("更新协议不支持");
        var latest = Text(feed, "version"); var installed = InstalledVersion();
        // An equal version is allowed through, so a same-version feed can repair damaged files;
        // only a lower version is refused.
        if (ParseVersion(latest) < ParseVersion(installed)) throw new InvalidDataException("拒绝自动回退插件版本");
        if (ParseVersion(Text(feed, "min_helper_version")) > ParseVersion(HelperVersion)) throw new InvalidDataException("更新助手需要升级，请联系管理员");
        var files = (Dictionary<string, object>)feed["files"];
        if (files.Count < 6 || files.Count > 64) throw new InvalidDataException("文件清单数量异常");
        foreach (var item in files) { ValidateFileName(item.Key); if (!Regex.IsMatch(Convert.ToString(item.Value), @"^[0-9a-f]{64}$")) throw new InvalidDataException("文件摘要无效"); }
        // Checks each destination path for links before any file is written.
        foreach (var item in files) NoLinks(Child(ExtensionDir, item.Key));
        foreach (string required in RequiredFiles) if (!files.ContainsKey(required)) throw new InvalidDataException("更新包缺少必要文件：" + required);
        // Takes the no-download path only when the versions are equal and every listed file
        // already hashes to its feed digest. A single missing or changed file leads to a full
        // download of the same version.
        if (ParseVersion(latest) == ParseVersion(installed) && files.All(delegate(KeyValuePair<string, object> pair) {
            var path = Child(ExtensionDir, pair.Key);
            return File.Exists(path) && Sha(File.ReadAllBytes(path)) == Convert.ToString(pair.Value);
        })) {
            var currentManifest = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(ExtensionDir, "manifest.json"), Encoding.UTF8));
            ValidateManifest(currentManifest, latest);
            ValidateReferences(currentManifest, files);
            // Rewrites the state even when nothing changed, so LoadableDirectory can succeed after
            // a repair run that found nothing to replace.
            RecordVerifiedFiles(latest, files, "");
            return new UpdateResult("current", installed, "插件文件完整，当前版本 " + installed);
        }
        Uri zipUri = CompanyUri(Text(feed, "zip_url"));
        string expected = Text(feed, "sha256");
        if (!Regex.IsMatch(expected, @"^[0-9a-f]{64}$")) throw new InvalidDataException("更新包摘要无效");
        log("正在下载插件 " + latest);
        byte[] zip = fetch(zipUri);
        // The digest of the whole zip is checked before it is opened, so entries from an
        // unverified archive are never read.
        if (zip.Length > 8 * 1024 * 1024 || Sha(zip) != expected) throw new InvalidDataException("更新包摘要校验失败");
        // A fresh random folder keeps separate runs from sharing staging files.
        string stage = Child(Path.Combine(Root, "staging"), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        try {
        // The comparer is case-insensitive, so "A.js" and "a.js" count as duplicates, matching the
        // case-insensitive file system.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read)) foreach (var entry in archive.Entries) {
            var name = ValidateFileName(entry.FullName);
            if (!seen.Add(name) || !files.ContainsKey(name)) throw new InvalidDataException("压缩包包含重复或未列明文件");
            // The upper 16 bits of ExternalAttributes hold the Unix mode; a file type of 0xA000
            // marks a symbolic link.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("压缩包不能包含符号链接");
            // The declared sizes are checked before reading: 4 MB per entry and 16 MB in total.
            // The next line then confirms that the actual bytes match the declared length.
            total += entry.Length; if (entry.Length > 4L * 1024 * 1024 || total > 16L * 1024 * 1024) throw new InvalidDataException("解压大小异常");
            using (Stream input = entry.Open()) using (var output = new MemoryStream()) { input.CopyTo(output); var bytes = output.ToArray(); if (bytes.LongLength != entry.Length || Sha(bytes) != Convert.ToString(files[name])) throw new InvalidDataException("文件摘要校验失败：" + name); File.WriteAllBytes(Child(stage, name), bytes); }
        }
        // Combined with the earlier check that each entry is listed, this means the zip holds
        // exactly the listed file set.
        if (seen.Count != files.Count) throw new InvalidDataException("压缩包文件不完整");
        var manifest = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Child(stage, "manifest.json"), Encoding.UTF8)); ValidateManifest(manifest, latest);
        ValidateReferences(manifest, files);
        var marker = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Child(stage, "update-version.json"), Encoding.UTF8)); if (Text(marker, "version") != latest) throw new InvalidDataException("本地版本标记不一致");
        Directory.CreateDirectory(ExtensionDir);
        // The timestamp plus six random hex characters keeps two backups made in the same second
        // apart.
        string backup = Child(Path.Combine(Root, "backups"), DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6)); Directory.CreateDirectory(backup);
        var backupBytes = new Dictionary<string, byte[]>();
        // Keeps the old bytes in memory for rollback as well as on disk. An existing file whose
        // name fails validation throws here, before anything is committed.
        foreach (string oldPath in Directory.GetFiles(ExtensionDir)) { if (string.Equals(Path.GetFileName(oldPath), "youmi-binding.json", StringComparison.OrdinalIgnoreCase)) continue; string name = ValidateFileName(Path.GetFileName(oldPath)); backupBytes[name] = File.ReadAllBytes(oldPath); File.WriteAllBytes(Child(backup, name), backupBytes[name]); }
        var committed = new List<string>();
        try {
            // Other files are written in alphabetical order, then manifest.json, with
            // update-version.json last. The version marker therefore changes only after everything
            // else is in place.
            foreach (string name in seen.Where(delegate(string n) { return n != "manifest.json" && n != "update-version.json"; }).OrderBy(delegate(string n) { return n; }).Concat(new[] {"manifest.json", "update-version.json"})) {
                // Calls the hook before each write, so an exception thrown for a file leaves that
                // file unwritten.
                if (BeforeCommitFile != null) BeforeCommitFile(name);
                AtomicWrite(Child(ExtensionDir, name), File.ReadAllBytes(Child(stage, name))); committed.Add(name);
            }
        } catch { foreach (string name in committed.AsEnumerable().Reverse()) { byte[] old; if (backupBytes.TryGetValue(name, out old)) AtomicWrite(Child(ExtensionDir, name), old); else { string oldPath = Child(ExtensionDir, name); if (File.Exists(oldPath)) File.Delete(oldPath); } } throw; }
        RecordVerifiedFiles(latest, files, backup);
        // The finally block that follows always tries to delete the staging folder, including
        // after a failed update; I/O and access errors there are logged rather than thrown.
        log("已更新插件至 " + latest); return new UpdateResult("updated", latest, "已更新至 " + latest + "，插件空闲时会自动应用");
        } finally { try { SafeDeleteStaging(stage); } catch (IOException ex) { log("插件提交后暂存清理暂缓：" + ex.Message); } catch (UnauthorizedAccessException ex) { log("暂存清理暂缓：" + ex.Message); } }
        }
    }
}
