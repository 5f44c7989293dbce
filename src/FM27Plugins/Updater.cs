using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;

namespace FM27Plugins;

/// <summary>Keeps a plugin up to date: after a delay it asks its update server — https by default, or UpdateUrl —
/// for latest.json, and when a newer signed build exists it downloads it, verifies the signature and the SHA-256,
/// and puts it in place next to the old file. The old file keeps loading until the game is restarted.
/// Best-effort to the point of silence: no server, a bad signature, a full disk or a busy file
/// all just leave the installed version in place and say why in the log.</summary>
public static class Updater
{
    /// <summary>The version an update installed during this session, if any.</summary>
    public static volatile string? Installed;

    /// <summary>
    /// Fields bind case-insensitively, so both "sha256" and "Sha256" are accepted.
    /// </summary>
    private sealed class Manifest
    {
        public string? Version { get; set; }
        public string? Sha256 { get; set; }
        public long Size { get; set; }
        public string? Signature { get; set; }
    }

    /// <summary>The release pipeline's public key, DER, base64: what latest.json's signature is checked with.</summary>
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfIrgGUrFrNOSqRhKNxcRmJNxEM0at/DCUM4ZFUsOUT3WZ7Zkt1zi7SKfcP0ZyyaLjqcfJbnVDE+QmLxq59CNDw==";

    private static readonly string Name = typeof(Updater).Assembly.GetName().Name!;
    /// <summary>
    /// 20 MiB is 20,971,520 bytes.
    /// </summary>
    private const long MaxSize = 20L << 20;      // a plugin DLL is far smaller; anything bigger is wrong
    /// <summary>
    /// 16 KiB is 16,384 bytes.
    /// </summary>
    private const long MaxManifestSize = 16L << 10;  // latest.json is small; a JSON doc streamed from an untrusted/hijacked server must still be bounded
    // Updates wait a while after startup; a server that stalls mid-write gets cut off.
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan Deadline = TimeSpan.FromMinutes(3);
    /// <summary>
    /// This is empty when the assembly was loaded from bytes rather than a file, which is why Run
    /// checks it.
    /// </summary>
    private static readonly string Dll = typeof(Updater).Assembly.Location;

    /// <summary>Removes a previous update's leftovers, then (unless disabled, or on a URL that isn't a server — https, or plain http on 127.0.0.1/localhost for a test server) starts checking in the background.</summary>
    public static void Run(ConfigFile config, string version, string page)
    {
        var hosted = $"https://zenratec.com/tools/{page}/fm{FM27Plugin.Game}/";
        var auto = config.Bind("Update", "AutoUpdate", true, "Download and install new versions of the plugin (signed by ZenraTec); they take effect when the game is restarted").Value;
        var url = config.Bind("Update", "UpdateUrl", "",
            $"Where updates come from (latest.json and {Name}-{{version}}.dll); empty = {hosted}. https, or http on 127.0.0.1 / localhost for a local test server. Updates have to be signed either way").Value;

        if (string.IsNullOrEmpty(Dll)) { PluginLog.Warn("update: the plugin's DLL path is unknown; not checking for updates"); return; }

        // Leftovers are removed even when AutoUpdate is off. That is how the .old left by the last
        // swap disappears on the next launch.
        Delete(Dll + ".old");
        Delete(Dll + ".new");
        if (!auto) return;

        var baseUrl = string.IsNullOrWhiteSpace(url) ? hosted : url.Trim();
        // The trailing slash matters for relative URIs: ".../fm27" + "latest.json" would resolve
        // to ".../latest.json" and drop "fm27".
        if (!baseUrl.EndsWith('/')) baseUrl += "/";

        // The URL comes from the config file, so only ever https — or plain http on loopback for a local test server.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
        { PluginLog.Warn($"update: UpdateUrl {baseUrl} has to be https (or http on 127.0.0.1 / localhost); not checking for updates"); return; }

        // This is fire-and-forget. Check catches every exception itself, so the task never faults
        // unobserved.
        _ = Check(uri, version);
    }

    private static async Task Check(Uri baseUri, string version)
    {
        try
        {
            await Task.Delay(StartDelay).ConfigureAwait(false);
            // The deadline starts after the start delay and covers both downloads together.
            using var deadline = new CancellationTokenSource(Deadline);
            // HttpClient's own timeout is switched off, so only the deadline token cuts a request
            // short.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"{Name}/{version}");

            var manifestJson = await Download(http, new Uri(baseUri, "latest.json"), MaxManifestSize, deadline.Token).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<Manifest>(manifestJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A missing or unparsable version means no update and no log line.
            if (!Version.TryParse(manifest?.Version, out var fetched)) return;
            // An equal or older version is ignored. A malformed own version throws here and is
            // logged by the catch.
            if (fetched <= Version.Parse(version)) return;

            // The signed string is name|version|sha. A hash signed for one plugin or version
            // therefore can't be reused for another. Size is not signed, but it is bounded by
            // MaxSize, and the bytes must still match the hash.
            var sha = manifest!.Sha256 ?? "";
            // A signature that isn't base64 throws FormatException. It then ends up in the general
            // catch instead of this warning.
            if (manifest.Size <= 0 || manifest.Size > MaxSize || !SignatureValid(manifest.Version!, sha, manifest.Signature))
            { PluginLog.Warn($"update: {manifest.Version} ignored, its manifest isn't signed or doesn't add up"); return; }

            PluginLog.Info($"update: downloading {manifest.Version}");
            // The manifest's Size caps this download, so a larger body is cut off mid-read.
            var dll = await Download(http, new Uri(baseUri, $"{Name}-{manifest.Version}.dll"), manifest.Size, deadline.Token).ConfigureAwait(false);
            // The signed hash is compared as lowercase hex, so any other casing never matches.
            if (Convert.ToHexString(SHA256.HashData(dll)).ToLowerInvariant() != sha)
                throw new InvalidDataException("the download doesn't match the signed SHA-256");

            Swap(dll);
            // This is set only after Swap succeeded.
            Installed = manifest.Version;
            PluginLog.Info($"update: {manifest.Version} installed, it takes effect when the game is restarted");
        }
        catch (OperationCanceledException) { PluginLog.Warn($"update: not updated (the server didn't answer within {Deadline.TotalMinutes} minutes)"); }
        catch (Exception e) { PluginLog.Warn("update: not updated (" + e.Message + ")"); }
    }

    private static bool SignatureValid(string version, string sha, string? signature)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The message looks like "{Name}|1.2.0|<hex hash>", signed with ECDSA over SHA-256 in DER
        // form.
        return key.VerifyData(Encoding.UTF8.GetBytes($"{Name}|{version}|{sha}"), Convert.FromBase64String(signature ?? ""), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    private static async Task<byte[]> Download(HttpClient http, Uri uri, long max, CancellationToken cancel)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var data = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
        {
            // The cap is checked before writing, so no more than max bytes are ever buffered. The
            // stream is read to its end regardless of the declared length.
            if (data.Length + read > max) throw new InvalidDataException($"{uri} is bigger than {max} bytes");
            data.Write(buffer, 0, read);
        }
        return data.ToArray();
    }

    /// <summary>Puts the new DLL in place without touching the bytes already loaded: the running file is moved aside (not overwritten), the new one put in its place; the aside copy is deleted by the next launch.</summary>
    private static void Swap(byte[] data)
    {
        // .new is written beside the DLL so File.Replace works within one folder.
        File.WriteAllBytes(Dll + ".new", data);
        try { File.Replace(Dll + ".new", Dll, Dll + ".old"); }
        catch { if (!File.Exists(Dll) && File.Exists(Dll + ".old")) File.Move(Dll + ".old", Dll); throw; }
    }

    private static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) { PluginLog.Warn($"update: couldn't delete {path}: {e.Message}"); }
    }
}
