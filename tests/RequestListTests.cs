/*
 * Checks how FssDocs turns rows queued at the gateway into documents, and how a single document is
 * processed and written out. The first test queues three rows on the shared Servers fixture and
 * reloads the list. The second builds the fixed test set with no gateway call, then processes one
 * document with a certificate and one without. Both depend on the static Program.certUpd, whose
 * cert is set by hand right before each Process call.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml;
using FssAgent;
using Xunit;

namespace FssAgent.Tests
{
    public class RequestListTests : IClassFixture<Servers>
    {
        readonly Servers servers;

        public RequestListTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public async Task ReloadGivesReadyRequestsAndLoadErrors()
        {
            // Queue numbers rows from the current queue length, so on the fixture's fresh state
            // file these three get ids 1, 2 and 3, which the first assertion expects.
            servers.Queue(
                Servers.Row("getNewLNNumRange", new JsonObject { ["ogrn"] = "1027700000001", ["cntLnNumbers"] = 5 }),
                Servers.Row("getNewLNNum", JsonValue.Create("[1, 2]")),
                Servers.Row("getLNList", new JsonObject()));
            var docs = new FssDocs();
            await docs.Reload();

            Assert.Equal(new[] { "1", "2", "3" }, docs.items.Select(d => d.id));
            Assert.Equal(FssDocStatus.ready, docs.items[0].status);
            Assert.Equal("Получить новые номера ЭЛН (5шт)", docs.items[0].fssRequest.GetName());
            Assert.Contains("getNewLNNumRangeRequest", docs.items[0].fssRequest.request.OuterXml);
            // Rows that fail to load stay in the list with status loadError, and responseJson
            // holds the exception's type name and message.
            Assert.All(docs.items.Skip(1), d => Assert.Equal(FssDocStatus.loadError, d.status));
            Assert.Equal("InvalidOperationException", (string)docs.items[1].responseJson["exception"]);
            Assert.Equal("Invalid request name: getLNList", (string)docs.items[2].responseJson["message"]);
        }

        [Fact]
        public async Task TestRequestsAreBuiltSignedAndWrittenOut()
        {
            var docs = new FssDocs();
            // ReloadTest builds eight documents locally. In each id, the text before the first
            // underscore names the request, so the SOAP body's first element must be that name
            // plus "Request".
            docs.ReloadTest();
            Assert.Equal(8, docs.items.Count);
            Assert.All(docs.items, d => Assert.Equal(d.id.Split('_')[0] + "Request", d.fssRequest.request.SelectSingleNode("//*[local-name()='Body']/*").LocalName));
            Assert.Contains("<mo:getNewLNNumRequest", docs.items[0].fssRequest.request.OuterXml);
            Assert.Equal("Открытие(продление) ЭЛН Иванов", docs.items[7].fssRequest.GetName());

            var doc = docs.items[6];
            // Process signs with whatever is in Program.certUpd.cert. The updater's timer was
            // stopped in TestSupport, so this value is not cleared before the call.
            Program.certUpd.cert = TestSupport.userCert;
            await doc.Process();
            Assert.Equal(FssDocStatus.done, doc.status);
            doc.WriteTestOut();
            var written = new XmlDocument();
            // WriteTestOut puts the processed XML under data/test-out, named after the document
            // id. Two Signature elements in FSSRequest.dsNS are expected.
            written.Load("data/test-out/prParseFilelnlpu_1_1.xml");
            Assert.Equal(2, written.GetElementsByTagName("Signature", FSSRequest.dsNS).Count);

            // With no certificate, Process does not throw. It sets status error and records the
            // exception's type name in lastException.
            Program.certUpd.cert = null;
            await docs.items[0].Process();
            Assert.Equal(FssDocStatus.error, docs.items[0].status);
            Assert.Equal("FssSignException", docs.items[0].lastException);
        }
    }
}
