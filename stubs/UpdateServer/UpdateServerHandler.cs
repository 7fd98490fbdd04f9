// Stand-in for the vendor's software update server (the HTTPS gateway SoftwareUpdates reads), which
// can't be had here. An HttpMessageHandler, the form SoftwareUpdates accepts beside its configuration
// dictionary. It serves GET /download/cdr-software-v2.json: a release manifest built from the installer
// file (version, size, sha256, installerPath) and signed with the RSA key the caller hands it, in the
// envelope SoftwareUpdates checks ({keyId, payload, signature}); and GET /download/CdrSpotOutline-Setup-
// <version>.exe: the installer file's bytes. Anything else is 404. The manifest is rebuilt from the file
// on every request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CdrSpotOutline.Stubs
{
    public sealed class UpdateServerHandler : HttpMessageHandler
    {
        readonly RSA key;
        readonly string installer, version, product, channel, notes;

        public UpdateServerHandler(RSA signingKey, string installerFile, string releaseVersion, string releaseNotes = "修复问题并改进稳定性。", string releaseProduct = "CdrSpotOutline", string releaseChannel = "stable")
        {
            key = signingKey; installer = installerFile; version = releaseVersion; notes = releaseNotes; product = releaseProduct; channel = releaseChannel;
        }

        /// <summary>Paths the client asked for, in order.</summary>
        public List<string> Requests { get; } = new List<string>();

        string InstallerPath => "download/CdrSpotOutline-Setup-" + version + ".exe";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string path = request.RequestUri.AbsolutePath.TrimStart('/');
            lock (Requests) Requests.Add(path);
            var response = new HttpResponseMessage(HttpStatusCode.NotFound);
            if (request.Method == HttpMethod.Get && path == "download/cdr-software-v2.json")
            {
                byte[] file = File.ReadAllBytes(installer);
                string sha256;
                using (var sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                var json = new JavaScriptSerializer();
                byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object>
                {
                    ["purpose"] = "software-release-v1", ["product"] = product, ["channel"] = channel, ["version"] = version, ["notes"] = notes,
                    ["sha256"] = sha256, ["size"] = file.LongLength, ["issuedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["installerPath"] = InstallerPath
                }));
                byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                response = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(json.Serialize(new { keyId = "cdr-software-v2", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }), Encoding.UTF8, "application/json")
                };
            }
            else if (request.Method == HttpMethod.Get && path == InstallerPath)
                response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(installer)) };
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }
}
