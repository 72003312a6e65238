/*
 * Wraps the git command-line tool and fetches GitHub-hosted package manifests through an on-disk
 * response cache. RunAsync and Run launch git as a hidden child process. GetInstalledVersion
 * parses `git --version` output, and InstallGit downloads the Windows installer to the temp folder
 * and then runs it silently. For manifests, GetRawUrlForGitHubManifestUri turns a repository URL
 * into a contents-API URL, and GetJsonForGitHubUrl either serves a cached body younger than an
 * hour or fetches and stores a fresh one. The cache is one static dictionary keyed by URL; it is
 * loaded lazily from a JSON file and rewritten whole on every update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using Debug = System.Diagnostics.Debug;

namespace VRC.CreatorCompanion.Core;


public class GitHelper
{
    
    
    /// <summary>
    /// Used as the working directory for git runs that don't name one, so such commands start in
    /// the Program Files Git folder.
    /// </summary>
    private static readonly string winDefaultGitDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git");


    private static readonly string _gitSetupFilename = "Git-2.36.1-64-bit.exe";
    private static readonly string _gitDownloadUrl = "https://github.com/git-for-windows/git/releases/download/v2.36.1.windows.1/" + _gitSetupFilename;
    /// <summary>
    /// DownloadGit writes the installer to this temp path, and InstallGit checks for it and
    /// executes it from the same path.
    /// </summary>
    private static readonly string _gitLocalDownloadLocation = Path.Combine(Path.GetTempPath(), _gitSetupFilename);

    /// <summary>
    /// Passed to the installer's /LOG switch so the setup log can be read after a silent install.
    /// </summary>
    private static readonly string _gitInstallLogLocation = Path.Combine(Path.GetTempPath(), "git-install-log.txt");

    
    
    // caching of github responses because they rate limit a bunch:
    private static string
        _pathToGitHubResponseLookupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldaRiaCreatorCompanion-Beta", "Cache");

    private static string _pathToGitHubResponseLookupFile = Path.Combine(_pathToGitHubResponseLookupDir, "githubLookup.json");
    /// <summary>
    /// GetCachedJson ignores entries older than this, which sends the caller back to the network.
    /// </summary>
    private static readonly TimeSpan MAX_GITHUB_LOOKUP_AGE = TimeSpan.FromMinutes(60);

    // storing the CCCs entries and lastUpdated into a json sheet, wholesale: [entries:{url:{responseContent, lastUpdated}, url:..., ...}
    public class CachedGitHubResponseLookup { 
        /// <summary>
        /// Keyed by request URL; each value carries the response body and the time it was stored.
        /// </summary>
        public Dictionary<string, CachedGitHubResponse> entries = new();

        /// <summary>
        /// Serializes the whole lookup into one file, so each save rewrites every entry. The
        /// directory must already exist, which the Lookup getter ensures on first use.
        /// </summary>
        public void Save() {
            File.WriteAllText(_pathToGitHubResponseLookupFile, JsonConvert.SerializeObject(this, Settings.JsonWriteOptions));
        }
    }

    /// <summary>
    /// One cached response body; id holds the same URL that is used as its dictionary key.
    /// </summary>
    public class CachedGitHubResponse {
        public string id;
        public string content;
        public DateTime lastUpdate;
        
        /// <summary>
        /// The parameterless constructor lets Json.NET create instances when it reads the cache
        /// file.
        /// </summary>
        public CachedGitHubResponse(){}

        public CachedGitHubResponse(string id, string content) {
            this.id = id;
            this.content = content;
            // Local time, which GetCachedJson compares against DateTime.Now.
            this.lastUpdate = DateTime.Now;
        }
    }
    
    /// <summary>
    /// Loaded once per process and shared by every cache read and write.
    /// </summary>
    private static CachedGitHubResponseLookup _lookup;
    private static CachedGitHubResponseLookup Lookup {
        get { // opens, otherwise creates, and then loads
            if (_lookup != null) {
                return _lookup;
            }
            // On first run this creates the directory and an empty file, which is then read back
            // below like any existing cache.
            if (!File.Exists(_pathToGitHubResponseLookupFile)) {
                Directory.CreateDirectory(_pathToGitHubResponseLookupDir);
                _lookup = new CachedGitHubResponseLookup();
                _lookup.Save();
            }
            
            _lookup = JsonConvert.DeserializeObject<CachedGitHubResponseLookup>(File.ReadAllText(_pathToGitHubResponseLookupFile), Settings.JsonReadOptions);
           return _lookup;
        }
    }

    /// <summary>
    /// Refreshes the timestamp of an existing entry or adds a new one, then saves at once so the
    /// file on disk matches memory after each fetch.
    /// </summary>
    private static void UpdateCache(string url, string content) {
        if (Lookup.entries.ContainsKey(url)) { // exists, update content:
            Lookup.entries[url].content = content;
            Lookup.entries[url].lastUpdate = DateTime.Now;
        } else {
            Lookup.entries.Add(url, new CachedGitHubResponse(url, content));
        }

        Lookup.Save();
    }

    /// <summary>
    /// Returns the cached body only if it was stored less than an hour ago. For example, an entry
    /// stored at 10:00 is returned for a read at 10:59, but a read at 11:00 gets null. Stale
    /// entries stay in the dictionary until UpdateCache overwrites them.
    /// </summary>
    private static string GetCachedJson(string url) {
        if (Lookup.entries.TryGetValue(url, out CachedGitHubResponse entry)) { // entry exists:
            if (DateTime.Now - entry.lastUpdate < MAX_GITHUB_LOOKUP_AGE) { // and is up-to-date:
                return  entry.content;
            }
            // else it will return null at bottom of function
        }
        return null;
    }
    
    /// <summary>
    /// Starts git with stdout and stderr redirected and no window. If the call throws
    /// synchronously, a completed task with exit code 1 is returned instead, so callers only need
    /// to check ExitCode.
    /// </summary>
    public static Task<ProcessAsyncHelper.Result> RunAsync(string args = "", string workingDirectory = null) {
        try {
           return ProcessAsyncHelper.RunAsync(new ProcessStartInfo {
                    FileName = "git",
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WorkingDirectory = workingDirectory ?? winDefaultGitDir,
                    CreateNoWindow = true,
                }
            );
        } catch (Exception) {
            return Task.FromResult(new ProcessAsyncHelper.Result {ExitCode = 1});
        }
    }

    public static ProcessAsyncHelper.Result Run(string args = "", string workingDirectory = null) {
        try {
            // .Result blocks the calling thread until git exits. An exception from the task
            // arrives wrapped in an AggregateException and is reported below as exit code 1.
            return RunAsync(args, workingDirectory).Result;
        } catch (Exception) {
            return new ProcessAsyncHelper.Result { ExitCode = 1 };
        }
    }

    /// <summary>
    /// Saves the installer to the temp path, replacing any earlier copy. Returns false on any
    /// download error, or if the file is 10000 bytes or smaller.
    /// </summary>
    public static bool DownloadGit() {
        using var client = new WebClient();
        try {
            client.DownloadFile(_gitDownloadUrl, _gitLocalDownloadLocation);
            FileInfo f = new FileInfo(_gitLocalDownloadLocation);
            return f.Exists && f.Length > 10000; // should be many megabytes, but this is arbitrary
        } catch (Exception) {
            return false;
        }
    }
    
    /// <summary>
    /// GetInstalledVersion returns null when git can't start and an empty string when no version
    /// line was parsed; both count as not installed.
    /// </summary>
    public static bool GitIsInstalled() {
        return !string.IsNullOrWhiteSpace(GetInstalledVersion());
    }

    /// <summary>
    /// Runs `git --version` with git resolved from PATH and keeps the text after the marker's
    /// length from the first line containing it, so a line "git version X" yields "X". Returns an
    /// empty string if no line matched and null if the process could not be started.
    /// </summary>
    public static string GetInstalledVersion() {
        ProcessStartInfo processStartInfo = new ProcessStartInfo {
            FileName = "git",
            Arguments = "--version",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true };
        string version = "";
        process.OutputDataReceived += (sender, eventArgs) => {
            if (!string.IsNullOrWhiteSpace(version)) return; // already found it, skip the rest.
            if (string.IsNullOrWhiteSpace(eventArgs.Data)) return;

            string gitVersion = eventArgs.Data;

            string versionMarker = $"git version ";
            if (!gitVersion.Contains(versionMarker)) return; // unknown version, really?
            string sub = gitVersion.Substring(versionMarker.Length).Trim();
            if (string.IsNullOrWhiteSpace(sub)) return; 
            
            // else, found the version:
            version = sub;
        };
        try {
            process.Start();
            // Output lines arrive through the handler above on a background thread, and reading
            // may only begin after Start. WaitForExit with no timeout also waits for the
            // redirected output to drain, so version is final when it is returned.
            process.BeginOutputReadLine();
            process.WaitForExit();
            return version;
        } catch (Exception) {
            VRCLibLogger.LogWarning("Could not find git.");
            return null;
        }
    }
    
    
    /// <summary>
    /// Downloads the installer and then runs it silently with the listed components, waiting for it
    /// to finish. Its stdout and stderr go to the given callbacks or, when none are given, to the
    /// library logger.
    /// </summary>
    public static async Task<bool> InstallGit(Action<object, CustomDataReceivedEventArgs>  stdOutCallback = null, Action<object, CustomDataReceivedEventArgs> stdErrCallback = null) {
        if (!DownloadGit()) return false; // need to get the file locally first:
        if (!File.Exists(_gitLocalDownloadLocation)) {
            VRCLibLogger.LogError("Could not find git after downloading.");
            return false;
        }
        // theoretically file exists, so we can perform this action now
        // see Inno Setup command-line parameters: https://jrsoftware.org/ishelp/index.php?topic=setupcmdline

        string args = $"/SILENT /NORESTART /NOCANCEL /SP- /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /LOG=\"{_gitInstallLogLocation}\" /COMPONENTS=\"gitlfs,icons,assoc\"";
            
        var result = await ProcessAsyncHelper.RunAsync(new ProcessStartInfo {
                FileName = _gitLocalDownloadLocation,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }, stdOutCallback  ?? VRCLibLogger.StdOut, stdErrCallback  ?? VRCLibLogger.StdErr);
            
        // Only the installer's exit code decides success; the file at the /LOG path holds the
        // details.
        return result.ExitCode == 0;
    }
    
    public static string GetRawUrlForGitHubManifestUri(Uri source) {
        string host = source.Host;
        if (host.CompareTo("github.com") != 0 ) {
            VRCLibLogger.LogError("Cannot resolve manifest for non-github host " + host);
            return null;    // !
        }
            
        string path = source.LocalPath.EndsWith(".git") ? source.LocalPath.Remove(source.LocalPath.Length - 4) : source.LocalPath;
        string rootpath = source.Query.Replace("?path=", "");
        if (rootpath.StartsWith( "/")) {
            rootpath = rootpath.Substring(1);
        }

        string refStr = "";
        if (source.Fragment.Length > 0 && source.Fragment.StartsWith("#")) {   // is there a specified branch?
            refStr = "?ref=" + source.Fragment.Substring(1);
        }

        return $"https://api.{host}/repos{path}/contents/{rootpath}/package.json{refStr}"; 
    }

    /// <summary>
    /// Unless skipCache is set, a cached body under an hour old is returned without a request.
    /// Otherwise this does a blocking GET and, when caching is on, stores the fresh body. With
    /// skipCache true the cache is neither read nor written. Errors thrown by GetResponse are not
    /// caught here and reach the caller.
    /// </summary>
    public static string GetJsonForGitHubUrl(string url, bool skipCache = false) {
        if (!skipCache) {
            string cachedString = GetCachedJson(url);
            if (!string.IsNullOrWhiteSpace(cachedString)) {
                return cachedString;
            }
        }
        
        Uri uri = new Uri(url);
        
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.UserAgent = UserAgentDefault;
        // This Accept value asks GitHub's API for the file's raw content rather than a JSON
        // description of it, so the returned and cached string is the manifest itself.
        request.Accept = GitHubRawAcceptHeader;
        
        var stream = request.GetResponse().GetResponseStream();
        try {
            var reader = new StreamReader(stream, Encoding.UTF8);
            string content = reader.ReadToEnd();
            if (!skipCache) {
                UpdateCache(url, content);
            }
            return content;
        }
        finally {
            stream?.Dispose();
        }
    }

    
    const string GitHubRawAcceptHeader = "application/vnd.github.v3.raw+json";
    const string UserAgentDefault = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
}
