/*
 * Tests the update client against an in-memory HTTP handler that serves a release manifest signed
 * with a test RSA key, plus an installer file. Client builds each instance from an endpoint and
 * the public half of the trusted key, with the handler passed in, so no real network is touched.
 * The tests cover finding and downloading a newer version, treating the current version as up to
 * date, and rejecting a manifest signed by another key or naming another product or channel. They
 * also reject an installer whose bytes changed in transit and check that a client built without
 * settings reports itself unconfigured. The constructor and Dispose create and delete a
 * per-instance temp folder that holds the installer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CdrSpotOutline.Stubs;
using Rensarel.ParametricDieline;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>更新: SoftwareUpdates, which PluginUpdateNotifier drives, against the update-server stand-in.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// A Guid in the folder name gives each test instance its own directory, so tests cannot
        /// see each other's files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "cdr-update-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Signs the served manifests. Its public half is what Client trusts unless another key is
        /// passed in.
        /// </summary>
        readonly RSA key = RSA.Create();
        readonly string installer;

        public UpdateTests()
        {
            Directory.CreateDirectory(folder);
            installer = Path.Combine(folder, "setup.exe");
            // The fixed seed 7 makes the installer content identical on every run, so byte
            // comparisons are repeatable.
            var bytes = new byte[300000]; new Random(7).NextBytes(bytes); File.WriteAllBytes(installer, bytes);
        }

        public void Dispose() { key.Dispose(); Directory.Delete(folder, true); }

        /// <summary>
        /// ToXmlString(false) exports only the public parameters. Passing a different trusted key
        /// makes signature checks fail.
        /// </summary>
        SoftwareUpdates Client(HttpMessageHandler server, RSA trusted = null) => new SoftwareUpdates(new Dictionary<string, object>
        {
            ["endpoint"] = "https://updates.cdr.local/",
            ["softwareUpdateKey"] = (trusted ?? key).ToXmlString(false)
        }, server);

        /// <summary>
        /// Status fields are read by reflection. A misspelled name makes GetProperty return null,
        /// and the call then throws NullReferenceException.
        /// </summary>
        static T Field<T>(object status, string name) => (T)status.GetType().GetProperty(name).GetValue(status);

        [Fact]
        public async Task FindsANewerVersionAndDownloadsTheVerifiedInstaller()
        {
            var server = new UpdateServerHandler(key, installer, "1.51.0");
            using (var updates = Client(server))
            {
                var status = await updates.CheckAsync();
                Assert.True(Field<bool>(status, "available"));
                Assert.Equal("1.51.0", Field<string>(status, "latestVersion"));
                string file = await updates.DownloadInstallerAsync(folder);
                // The saved file name is built from the manifest's version, not from the
                // server-side file name.
                Assert.Equal("CdrSpotOutline-Setup-1.51.0.exe", Path.GetFileName(file));
                Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(file));
                // The handler records request paths, which proves the versioned download path was
                // the one fetched.
                Assert.Contains("download/CdrSpotOutline-Setup-1.51.0.exe", server.Requests);
            }
        }

        [Fact]
        public async Task SameVersionIsUpToDateAndNotDownloaded()
        {
            using (var updates = Client(new UpdateServerHandler(key, installer, SoftwareUpdates.CurrentVersion)))
            {
                Assert.False(Field<bool>(await updates.CheckAsync(), "available"));
                // When nothing is newer, downloading is refused outright rather than fetching the
                // current installer again.
                await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadInstallerAsync(folder));
            }
        }

        [Fact]
        public async Task RefusesForeignSignatureProductOrChannel()
        {
            // The manifest is signed by a key the client does not trust, so the check must fail
            // even though the content is valid.
            using (var stranger = RSA.Create())
            using (var forged = Client(new UpdateServerHandler(stranger, installer, "1.51.0")))
                await Assert.ThrowsAsync<InvalidOperationException>(() => forged.CheckAsync());
            using (var product = Client(new UpdateServerHandler(key, installer, "1.51.0", releaseProduct: "OtherTool")))
                await Assert.ThrowsAsync<InvalidOperationException>(() => product.CheckAsync());
            using (var channel = Client(new UpdateServerHandler(key, installer, "1.51.0", releaseChannel: "beta")))
                await Assert.ThrowsAsync<InvalidOperationException>(() => channel.CheckAsync());
        }

        /// <summary>Alters the installer on its way from the server, as a broken proxy or download would.</summary>
        sealed class Tampering : DelegatingHandler
        {
            public Tampering(HttpMessageHandler inner) : base(inner) { }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                var response = await base.SendAsync(request, token);
                // Only installer responses are altered, so the manifest passes its signature check
                // and only the installer's content differs.
                if (!request.RequestUri.AbsolutePath.EndsWith(".exe")) return response;
                // XOR with 0xFF flips every bit of byte 1000, so the file's content, and therefore
                // its hash, no longer matches the manifest.
                var bytes = await response.Content.ReadAsByteArrayAsync(); bytes[1000] ^= 0xFF;
                response.Content = new ByteArrayContent(bytes);
                return response;
            }
        }

        [Fact]
        public async Task RefusesAnInstallerWhoseHashDiffersFromTheManifest()
        {
            using (var updates = Client(new Tampering(new UpdateServerHandler(key, installer, "1.51.0"))))
            {
                string target = Path.Combine(folder, "downloads");
                await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadInstallerAsync(target));
                // The target directory must exist yet be empty, so a rejected download leaves no
                // file behind.
                Assert.Empty(Directory.GetFileSystemEntries(target));
            }
        }

        [Fact]
        public async Task ShippedAddInReportsUpdatesAsNotConfigured()
        {
            using (var updates = new SoftwareUpdates())
            {
                // A client created with no settings reports both unconfigured and no update
                // available, instead of throwing.
                var status = await updates.CheckAsync(true);
                Assert.False(Field<bool>(status, "configured"));
                Assert.False(Field<bool>(status, "available"));
            }
        }
    }
}
