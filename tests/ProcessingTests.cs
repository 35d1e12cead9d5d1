/*
 * Runs requests end to end against the gateway and FSS test servers of the Servers fixture, which
 * xUnit creates once and shares across every test in this class. Servers.Queue puts rows into the
 * gateway's queue and returns their IDs. ProcessQueued runs the agent over them with a given
 * certificate, and servers.Request(id) reads back what the agent reported for a row. The tests
 * share the static Program state, so settings changed in one test carry over to the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FssAgent;
using WelveNor;
using Xunit;

namespace FssAgent.Tests
{
    public class ProcessingTests : IClassFixture<Servers>
    {
        const string ogrn = "1027700000001";
        readonly Servers servers;

        public ProcessingTests(Servers servers)
        {
            this.servers = servers;
            // Resets encryption before each test, because FailuresReachGatewayAsErrors switches it
            // on and leaves it on.
            Program.settings.useCrypto = false;
        }

        /// <summary>
        /// For example, Ogrn("cntLnNumbers", 2) gives {"ogrn": "1027700000001", "cntLnNumbers": 2}.
        /// </summary>
        static JsonObject Ogrn(string key = null, JsonNode value = null)
        {
            var json = new JsonObject { ["ogrn"] = ogrn };
            if (key != null)
                json[key] = value;
            return json;
        }

        JsonNode Response(int id)
        {
            // The row's "response" field holds JSON as text; it is parsed and its "result" is
            // returned.
            return JsonNode.Parse((string)servers.Request(id)["response"])["result"];
        }

        static JsonObject TestParams(string file, string lnCode)
        {
            // A JsonNode can have only one parent, so the params are cloned before being reused,
            // and the lnCode is replaced so that each test works on a number it was issued.
            var json = JsonNode.Parse(File.ReadAllText($"data/test-req/{file}.json"))["params"].DeepClone().AsObject();
            json["pXmlFile"]["lnCode"] = lnCode;
            return json;
        }

        [Fact]
        public async Task ProcessingSendsResultOrSignedXml()
        {
            // The second row, queued with "0", is expected to come back with signed XML and no
            // response.
            var ids = servers.Queue(Servers.Row("getNewLNNum", Ogrn()), Servers.Row("getNewLNNum", Ogrn(), "0"));
            var docs = await Servers.ProcessQueued(ids, TestSupport.userCert);

            Assert.All(docs, d => Assert.Equal(FssDocStatus.done, d.status));
            Assert.Matches("^[0-9]{12}$", (string)Response(ids[0]));
            Assert.Contains("SignatureValue", (string)servers.Request(ids[1])["signedXml"]);
            Assert.Null(servers.Request(ids[1])["response"]);
        }

        [Fact]
        public async Task FssOperationsOnOneCertificate()
        {
            var first = servers.Queue(Servers.Row("getNewLNNum", Ogrn()));
            await Servers.ProcessQueued(first, TestSupport.userCert);
            // Every later row in this test works on this freshly issued number.
            string lnCode = (string)Response(first[0]);
            var closing = TestParams("prParseFilelnlpu_1_2", lnCode);
            closing["pXmlFile"]["lnResult"] = new JsonObject { ["returnDateLpu"] = "2026-12-11" };
            closing["pXmlFile"]["reason1"] = 1;
            var byCode = new JsonObject { ["ogrn"] = ogrn, ["lnCode"] = lnCode, ["snils"] = "12345678901" };

            // The assertions rely on these rows being handled in queue order. The three
            // prParseFilelnlpu rows take the sheet through states 010, 020 and 030, and disableLn
            // comes before the final SNILS query, so that query reports state 090.
            var ids = servers.Queue(
                Servers.Row("getNewLNNumRange", Ogrn("cntLnNumbers", 2)),
                Servers.Row("getExistingLNNumRange", Ogrn()),
                Servers.Row("prParseFilelnlpu", TestParams("prParseFilelnlpu_1_1", lnCode), sign: "TreatPeriod_1,Eln"),
                Servers.Row("prParseFilelnlpu", TestParams("prParseFilelnlpu_1_2", lnCode), sign: "TreatPeriod_2,Eln"),
                Servers.Row("prParseFilelnlpu", closing, sign: "lnResult,Eln"),
                Servers.Row("getLNListBySnils", Ogrn("snils", "123-456-789 01")),
                Servers.Row("getLNListByDate", Ogrn("date", "2026-12-01")),
                Servers.Row("getLNData", byCode),
                Servers.Row("disableLn", byCode.DeepClone()),
                Servers.Row("getLNListBySnils", Ogrn("snils", "12345678901")));
            var docs = await Servers.ProcessQueued(ids, TestSupport.userCert);
            // The exception message of the failed request becomes the assertion's failure text.
            Assert.All(docs, d => Assert.True(d.status == FssDocStatus.done, d.lastExceptionMessage));

            var range = Response(ids[0]).AsArray().Select(n => (string)n).ToArray();
            Assert.Equal(2, range.Length);
            // The existing range must hold the two new numbers plus the one issued at the start of
            // the test, compared regardless of order.
            Assert.Equal(range.Prepend(lnCode).OrderBy(n => n), Response(ids[1]).AsArray().Select(n => (string)n).OrderBy(n => n));
            var states = ids.Skip(2).Take(3).Select(id => JsonNode.Parse((string)servers.Request(id)["response"]));
            Assert.Equal(new[] { "010", "020", "030" }, states.Select(s => (string)s["lnState"]));
            Assert.All(states, s => Assert.Equal(lnCode, (string)s["lnCode"]));
            Assert.All(states, s => Assert.Matches("^[0-9a-f]{32}$", (string)s["lnHash"]));
            // The SNILS was queued with dashes and a space, yet the list comes back for the sheet
            // stored with the plain 11 digits.
            Assert.Equal($"[{{\"lnCode\":\"{lnCode}\",\"lnDate\":\"2026-12-01\",\"lnState\":\"030\",\"lpuOgrn\":\"{ogrn}\"}}]", Response(ids[5]).ToJsonString());
            Assert.Equal($"[{{\"lnCode\":\"{lnCode}\",\"lnState\":\"030\",\"snils\":\"12345678901\"}}]", Response(ids[6]).ToJsonString());
            var data = Response(ids[7]);
            Assert.Equal(("Иванов", "2026-12-11", "1"), ((string)data["surname"], (string)data["lnResult"]["returnDateLpu"], (string)data["reason1"]));
            Assert.Equal(new[] { "2026-12-05", "2026-12-10" }, data["treatPeriods"].AsArray().Select(p => (string)p["treatPeriod"]["treatDt2"]));
            Assert.Equal("OK", (string)Response(ids[8]));
            Assert.Equal("090", (string)Response(ids[9])[0]["lnState"]);
        }

        [Fact]
        public async Task FailuresReachGatewayAsErrors()
        {
            // The first row asks for a sheet number that was never issued; the second files a
            // sheet under a number the server never gave out.
            var ids = servers.Queue(
                Servers.Row("getLNData", new JsonObject { ["ogrn"] = ogrn, ["lnCode"] = "000000000000", ["snils"] = "12345678901" }),
                Servers.Row("prParseFilelnlpu", TestParams("prParseFilelnlpu_1_1", "000000000001"), sign: "Eln"));
            await Servers.ProcessQueued(ids, TestSupport.userCert);
            var noCert = servers.Queue(Servers.Row("getNewLNNum", Ogrn()));
            // A null certificate must fail while signing, before anything is sent to FSS.
            await Servers.ProcessQueued(noCert, null);
            Program.settings.useCrypto = true;
            Program.settings.curFssCert = TestSupport.fssCert;
            var encrypted = servers.Queue(Servers.Row("getNewLNNum", Ogrn()));
            await Servers.ProcessQueued(encrypted, TestSupport.userCert);

            // Rows are collected in the order queued: the two server rejections, the unsigned
            // request, then the encrypted request, whose reply the server sends back unencrypted.
            var errors = ids.Concat(noCert).Concat(encrypted).Select(servers.Request).ToArray();
            Assert.Equal(new[] { "ResponseSOAPException", "ResponseSOAPException", "FssSignException", "ResponseSOAPException" },
                errors.Select(e => (string)e["ERROR_TYPE"]));
            Assert.Contains("не найден", (string)errors[0]["ERROR_MESSAGE"]);
            Assert.Contains("не выдавался", (string)errors[1]["ERROR_MESSAGE"]);
            Assert.Contains("незашифрованные", (string)errors[3]["ERROR_MESSAGE"]);
            Assert.Contains("getLNDataRequest", (string)errors[0]["reqXml"]);
            Assert.Contains("status>0<", (string)errors[0]["respXml"]);
            Assert.All(errors, e => Assert.Null(e["response"]));
        }

        [Fact]
        public async Task LoginAndVersionCheck()
        {
            var wrong = await Assert.ThrowsAsync<WelranixServerException>(() => Program.gwApi.Auth("agent", "wrong"));
            Assert.StartsWith("InvalidLogin", wrong.Message);
            Assert.Equal("", Program.gwApi.token);

            int invalid = 0;
            Program.gwApi.OnInvalidToken += () => invalid++;
            Program.gwApi.token = "stale";
            // A stale token must make the reload fail and raise OnInvalidToken exactly once.
            await Assert.ThrowsAsync<WelranixServerException>(() => new FssDocs().Reload());
            Assert.Equal(1, invalid);

            await Program.gwApi.Auth("agent", "secret");
            var checker = new VersionChecker();
            await checker.Check();
            Assert.Equal("http://127.0.0.1/new.exe", checker.updateUrl);

            string address = Program.gwApi.address, token = Program.gwApi.token;
            var state = Path.GetTempFileName();
            File.WriteAllText(state, "{}");
            // A second gateway with its own empty state file, reporting version 1.0.1, for which
            // the checker is expected to find no update.
            var same = Servers.Start("gateway.py", state + " --password secret --version 1.0.1", out int port);
            try
            {
                Program.gwApi.address = "http://127.0.0.1:" + port;
                await Program.gwApi.Auth("agent", "secret");
                await checker.Check();
                Assert.Null(checker.updateUrl);
            }
            finally
            {
                // The address and token are restored so the remaining tests go on talking to the
                // fixture's gateway.
                same.Kill();
                (Program.gwApi.address, Program.gwApi.token) = (address, token);
            }
        }

        /// <summary>
        /// The program itself, started as the README says with a saved login and auto-processing
        /// on: under Mono it has no own certificate, so the queued request comes back to the
        /// gateway as FssSignException.
        /// </summary>
        [Fact]
        public void StartedProgramAutoProcessesQueue()
        {
            // The saved token from the earlier login lets the started program work without signing
            // in, and autoProcess makes its ten-second timer pick up the queued row.
            File.WriteAllText("data/config.json", new JsonObject
            {
                ["address"] = Program.gwApi.address, ["project"] = "eln", ["token"] = Program.gwApi.token,
                ["fssAddress"] = Program.settings.fssAddress, ["fssCert"] = TestSupport.fssCert.Thumbprint, ["autoProcess"] = true
            }.ToJsonString());
            var id = servers.Queue(Servers.Row("getNewLNNum", Ogrn()))[0];

            var program = Process.Start(new ProcessStartInfo("mono", "FssAgent.exe") { UseShellExecute = false, WorkingDirectory = TestSupport.dir });
            try
            {
                // Polls for up to 60 s, stopping as soon as the gateway has recorded an error type
                // for the row.
                for (int i = 0; i < 60 && servers.Request(id)["ERROR_TYPE"] == null; i++)
                    Thread.Sleep(1000);
                Assert.False(program.HasExited, "the program ended");
                Assert.Equal("FssSignException", (string)servers.Request(id)["ERROR_TYPE"]);
            }
            finally
            {
                // The process is killed and the config file removed even if an assertion fails, so
                // neither outlives the test.
                if (!program.HasExited)
                    program.Kill();
                File.Delete("data/config.json");
            }
        }
    }
}
