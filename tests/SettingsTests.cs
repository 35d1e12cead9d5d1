/*
 * Exercises Settings reading and writing data/config.json, and the text the certificate updater
 * reports. Load spreads values over the static Program.gwApi and Program.certUpd as well as the
 * Settings instance, so the test checks all three. Saving and loading into a new instance must
 * keep edited values. A missing or unparsable file must leave json empty, and CheckSettings must
 * then report each unset field in a fixed order.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using FssAgent;
using Xunit;

namespace FssAgent.Tests
{
    public class SettingsTests
    {
        const string configPath = "data/config.json";

        public SettingsTests()
        {
            // Init has an empty body; calling it runs TestSupport's static constructor, which sets
            // the working directory that the relative configPath resolves against.
            TestSupport.Init();
        }

        [Fact]
        public void SettingsLoadSaveAndCheck()
        {
            // The thumbprint under "fssCert" is matched against CryptoFSS.fssCerts, so the
            // certificate is added there before Load resolves curFssCert.
            CryptoFSS.fssCerts.Add(TestSupport.fssCert);
            File.WriteAllText(configPath, new JsonObject
            {
                ["address"] = "http://127.0.0.1:8080", ["project"] = "eln", ["token"] = "t1", ["fssAddress"] = "http://127.0.0.1:8081/",
                ["fssCrypto"] = true, ["fssCert"] = TestSupport.fssCert.Thumbprint, ["login"] = "врач", ["autoProcess"] = true, ["cert"] = "ABC"
            }.ToJsonString());
            var settings = new Settings();
            settings.Load();
            Assert.Equal(("http://127.0.0.1:8080", "eln", "t1"), (Program.gwApi.address, Program.gwApi.project, Program.gwApi.token));
            Assert.Equal(("http://127.0.0.1:8081/", true, "врач", true), (settings.fssAddress, settings.useCrypto, settings.login, settings.autoProcess));
            Assert.Equal("ABC", Program.certUpd.thumbprint);
            Assert.Equal(TestSupport.fssCert.Thumbprint, settings.curFssCert.Thumbprint);
            Assert.Empty(settings.CheckSettings());

            settings.login = "другой";
            settings.useCrypto = false;
            settings.Save();
            var again = new Settings();
            again.Load();
            Assert.Equal(("другой", false, true), (again.login, again.useCrypto, again.autoProcess));
            Assert.Equal(TestSupport.fssCert.Thumbprint, again.curFssCert.Thumbprint);

            // A null entry stands for a deleted file and "{ broken" for invalid JSON; both must
            // end the same way.
            foreach (var content in new[] { null, "{ broken" })
            {
                if (content == null)
                    File.Delete(configPath);
                else
                    File.WriteAllText(configPath, content);
                var empty = new Settings();
                empty.Load();
                Assert.Empty(empty.json);
                // The gateway address and project live on the shared Program.gwApi, so they are
                // blanked here to make CheckSettings see them unset whatever Load left in them.
                Program.gwApi.address = Program.gwApi.project = "";
                Assert.Equal(new[] { "Выберите сертификат ФСС", "Не введен адрес Welranix", "Не введен проект Welranix", "Не введен адрес ФСС" }, empty.CheckSettings());
                empty.Save();
                // Save writes "address" even when it is empty, as "" rather than leaving the key
                // out.
                Assert.Equal("", (string)JsonNode.Parse(File.ReadAllText(configPath))["address"]);
            }
            File.Delete(configPath);
        }

        [Fact]
        public void CertificateStatusFollowsReload()
        {
            var updater = Program.certUpd;
            int changed = 0;
            // The handler counts OnCertChanged raises. Reload with an empty thumbprint drops the
            // held certificate and raises the event exactly once.
            updater.OnCertChanged += () => changed++;
            updater.thumbprint = "";
            updater.cert = TestSupport.userCert;
            updater.Reload();
            Assert.Equal(1, changed);
            Assert.Null(updater.cert);
            Assert.Equal("Сертификат не выбран!", updater.GetStr());
            updater.thumbprint = TestSupport.userCert.Thumbprint;
            // A thumbprint is set, but the certificate is not held, so the status text changes
            // from "not selected" to "not found".
            Assert.StartsWith("Сертификат не найден", updater.GetStr());
            Assert.Equal("Нет сертификата", new CBCert(null).ToString());
            Assert.StartsWith(TestSupport.userCert.Subject, new CBCert(TestSupport.userCert).ToString());
            // Program.certUpd is shared with the other tests, so its thumbprint is cleared again.
            // The counting handler stays attached.
            updater.thumbprint = "";
        }
    }
}
