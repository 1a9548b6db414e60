/*
 * Exercises the configuration installer in a throwaway folder. Each test writes a config, runs
 * Install, Disconnect, SelectModel or Uninstall, then checks the rewritten text and the JSON state
 * file that records the model lines install replaced. Install writes CRLF line endings, so the
 * expected text uses \r\n even when the input used \n. Several tests check that a refused change
 * throws InvalidDataException and leaves the file exactly as it was.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace VeldeRex.Tests
{
    public sealed class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// A config with a different provider and a [tools] table. The table must survive install
        /// and uninstall untouched.
        /// </summary>
        const string Other = "model = \"gpt-5\"\nmodel_provider = \"openai\"\n[tools]\nweb_search = true\n";
        /// <summary>
        /// Resolves stubs/codex four directories above the test output folder.
        /// BrowserSignIn.Connect runs this program during the sign-in test.
        /// </summary>
        static readonly string Stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "codex"));
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own empty
        /// folder. Dispose deletes it recursively.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "velderex-" + Guid.NewGuid().ToString("N"))).FullName;
        string ConfigPath => Path.Combine(folder, "config.toml");
        string StatePath => Path.Combine(folder, "configuration-state.json");
        string CatalogPath => Path.Combine(folder, "models.json");

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Writes the config only when text is given. Install() with no argument therefore reruns
        /// install on whatever the file already holds.
        /// </summary>
        InstallState Install(string config = null)
        {
            if (config != null) File.WriteAllText(ConfigPath, config);
            return Configuration.Install(ConfigPath, StatePath, CatalogPath);
        }

        [Fact]
        public async Task ConnectInstallsTheProviderAndSignsInThroughCodex()
        {
            Install(Other);
            string text = File.ReadAllText(ConfigPath);
            // Install puts the model, provider and catalog keys at the top and appends the
            // provider block at the end. The other table keeps its place between them.
            Assert.StartsWith("model = \"ixvelia-code\"\r\nmodel_provider = \"ixvelia-desktop\"\r\nmodel_catalog_json = ", text);
            Assert.Contains("[tools]\r\nweb_search = true\r\n", text);
            Assert.EndsWith(Configuration.ProviderBlock(), text);
            Assert.True(Configuration.IsSelected(ConfigPath));
            // The state keeps each replaced key's whole original line. A key that was absent is
            // stored as null, so restoring it means dropping the key.
            var state = new JavaScriptSerializer().Deserialize<InstallState>(File.ReadAllText(StatePath));
            Assert.Equal("model = \"gpt-5\"", state.Previous["model"]);
            Assert.Equal("model_provider = \"openai\"", state.Previous["model_provider"]);
            Assert.Null(state.Previous["model_catalog_json"]);

            // Connect succeeds while the provider is selected. Once the file is reset to the other
            // provider, the same call must fail with an IOException.
            await BrowserSignIn.Connect(Stub, folder, _ => { });
            File.WriteAllText(ConfigPath, Other);
            var error = await Assert.ThrowsAsync<IOException>(() => BrowserSignIn.Connect(Stub, folder, _ => { }));
            Assert.StartsWith("Codex selected another provider", error.Message);
        }

        [Theory]
        [InlineData(true, "https://ixvelia.com/oauth/codex/authorize?state=1&code_challenge=x")]
        [InlineData(false, "http://ixvelia.com/oauth/codex/authorize")]
        [InlineData(false, "https://www.ixvelia.com/oauth/codex/authorize")]
        [InlineData(false, "https://ixvelia.com/oauth/other")]
        [InlineData(false, "https://ixvelia.com:8443/oauth/codex/authorize")]
        [InlineData(false, "https://user@ixvelia.com/oauth/codex/authorize")]
        public void OnlyTheOfficialSignInAddressIsOpened(bool allowed, string url)
        {
            // Only https on that exact host and path is accepted, with no port, user info or www
            // prefix. A query string is allowed.
            Assert.Equal(allowed, BrowserSignIn.AllowedAuthorizationUrl(url));
        }

        [Fact]
        public void DisconnectRestoresThePreviousProvider()
        {
            Install(Other);
            Configuration.Disconnect(ConfigPath, StatePath);
            string text = File.ReadAllText(ConfigPath);
            // Disconnect puts back the saved lines and drops the catalog key, which had no earlier
            // value.
            Assert.StartsWith("model = \"gpt-5\"\r\nmodel_provider = \"openai\"\r\n", text);
            Assert.DoesNotContain("model_catalog_json", text);
            Assert.False(Configuration.IsSelected(ConfigPath));
        }

        [Fact]
        public void SelectModelChangesTheModelThatUninstallStillRemoves()
        {
            Install(Other);
            // SelectModel accepts this model, but rejects gpt-5 with InvalidDataException and
            // leaves the selection as it was.
            Assert.True(Configuration.SelectModel(ConfigPath, StatePath, "ixvelia-rock"));
            Assert.Equal("ixvelia-rock", Configuration.SelectedModel(ConfigPath));
            Assert.Throws<InvalidDataException>(() => Configuration.SelectModel(ConfigPath, StatePath, "gpt-5"));
            Configuration.Uninstall(ConfigPath, StatePath);
            // After a model change, uninstall still restores the original text, differing only in
            // line endings, and deletes the state file.
            Assert.Equal(Other.Replace("\n", "\r\n"), File.ReadAllText(ConfigPath));
            Assert.False(File.Exists(StatePath));
        }

        [Fact]
        public void ScanSkipsMultilineStringsAndRefusesAnUnfinishedOne()
        {
            // A provider line inside a closed triple-quoted string is text, not a key, so it must
            // not count as selected. An unclosed literal string makes the scan throw instead of
            // guessing.
            File.WriteAllText(ConfigPath, "note = \"\"\"\nmodel_provider = \"ixvelia-desktop\"\n\"\"\"\n");
            Assert.False(Configuration.IsSelected(ConfigPath));
            File.WriteAllText(ConfigPath, "note = '''\nmodel_provider = \"ixvelia-desktop\"\n");
            Assert.Throws<InvalidDataException>(() => Configuration.IsSelected(ConfigPath));
        }

        [Theory]
        [InlineData(true, "client_id = \"YOUR_CLIENT_ID\"", "client_id = \"mine\"")]
        [InlineData(false, "[tools]", "[model_providers.ixvelia-desktop]")]
        public void InstallPreservesAProviderWrittenByHand(bool installFirst, string from, string to)
        {
            if (installFirst) Install(Other);
            else File.WriteAllText(ConfigPath, Other);
            // One case edits the placeholder client id after install; the other renames [tools] to
            // the provider's own table before install. Both mean the provider section was written
            // by hand, so install must refuse and leave the file as it was.
            string before = File.ReadAllText(ConfigPath).Replace(from, to);
            File.WriteAllText(ConfigPath, before);
            Assert.Throws<InvalidDataException>(() => Install());
            Assert.Equal(before, File.ReadAllText(ConfigPath));
        }

        [Theory]
        [InlineData("model = \"a\"\nmodel = \"b\"\n")]
        [InlineData("model = \"\"\"\nlong\n\"\"\"\n")]
        public void InstallRefusesModelSettingsItCannotRestore(string config)
        {
            // Duplicate model keys, or a multiline model value, cannot be saved as one line to
            // restore, so install throws before writing anything.
            Assert.Throws<InvalidDataException>(() => Install(config));
            Assert.Equal(config, File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void ASecondInstallKeepsTheFirstPreviousValues()
        {
            Install(Other);
            // Reinstalling must not replace the saved previous values with the installed ones, or
            // uninstall would restore the installed provider.
            var state = Install();
            Assert.Equal("model_provider = \"openai\"", state.Previous["model_provider"]);
        }

        [Fact]
        public void UninstallKeepsAKeyChangedAfterInstall()
        {
            Install(Other);
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("model = \"ixvelia-code\"", "model = \"mine\""));
            Configuration.Uninstall(ConfigPath, StatePath);
            string text = File.ReadAllText(ConfigPath);
            // The model line edited after install is kept as edited, and the untouched provider
            // line goes back to its old value. The old gpt-5 model is not brought back.
            Assert.StartsWith("model_provider = \"openai\"\r\nmodel = \"mine\"\r\n", text);
            Assert.DoesNotContain("gpt-5", text);
        }
    }
}
