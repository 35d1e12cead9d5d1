/*
 * Shared setup for the tests. The static class prepares process-wide state once, and Servers
 * launches two Python scripts from stubs/ as local servers driven through JSON state files.
 * Parallel runs are disabled for the assembly because tests share Program's static objects, the
 * current directory and these files. The Servers constructor logs in through Program.gwApi, so
 * every test using the fixture starts with an authenticated client. Queue appends rows to the
 * gateway's state file, ProcessQueued reloads the list and runs the chosen documents, and Request
 * reads a row back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FssAgent;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FssAgent.Tests
{
    /// <summary>
    /// What the program's start needs: the working directory holding data/, the namespace
    /// manager, and the store My holding the FSS certificate (as the README makes it).
    /// CertUpdater's 5 s timer is stopped, since it clears a certificate that is not in the
    /// store and the tests hand theirs to Program.certUpd.cert directly.
    /// </summary>
    static class TestSupport
    {
        /// <summary>
        /// This is the output folder, which holds both data/ and stubs/.
        /// </summary>
        public static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly X509Certificate2 userCert;
        public static readonly X509Certificate2 fssCert = new X509Certificate2(Path.Combine(dir, "stubs", "fss.cer"));

        static TestSupport()
        {
            // This must come before anything uses relative paths such as data/. The constructor
            // runs once per process, on first use of any member, which is what Init is for.
            Directory.SetCurrentDirectory(dir);
            CryptoFSS.LoadNspMan();
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // ReadWrite is needed for Add. The certificate goes into the current user's personal
            // store.
            store.Open(OpenFlags.ReadWrite);
            store.Add(fssCert);
            store.Close();
            // The private field "tim" is reached by reflection because CertUpdater does not expose
            // the timer.
            var timer = (System.Timers.Timer)typeof(CertUpdater).GetField("tim", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Program.certUpd);
            timer.Stop();
            // userCert gets a key file so that signing in the tests can find its private key.
            userCert = MakeCert("CN=Тестовый врач", true);
        }

        public static void Init()
        {
        }

        /// <summary>
        /// A GOST R 34.10-2012 (256) certificate; with a key, its key goes into the key folder of
        /// the GostCryptography stand-in.
        /// </summary>
        public static X509Certificate2 MakeCert(string subject, bool withKey)
        {
            // This uses the 256-bit tc26 parameter set A, with GOST R 34.11-2012 256-bit as the
            // digest.
            var oid = RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256_paramSetA;
            var parameters = new ECGost3410Parameters(new ECNamedDomainParameters(oid, ECGost3410NamedCurves.GetByOid(oid)),
                oid, RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256, null);
            var generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(parameters, new SecureRandom()));
            var keys = generator.GenerateKeyPair();
            var builder = new X509V3CertificateGenerator();
            // The serial is the current tick count, so two certificates made at different ticks
            // get different serials.
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            // Issuer and subject are the same name and the certificate is signed with its own
            // private key, making it self-signed.
            builder.SetIssuerDN(new X509Name(subject));
            builder.SetSubjectDN(new X509Name(subject));
            // The certificate runs from a day before now to a year after, so it is already valid
            // when made.
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(keys.Public);
            var cert = new X509Certificate2(builder.Generate(
                new Asn1SignatureFactory("GOST3411-2012-256WITHECGOST3410-2012-256", keys.Private)).GetEncoded());
            if (withKey)
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GostCryptography", "keys");
                Directory.CreateDirectory(folder);
                // The key is saved as DER-encoded PKCS#8 PrivateKeyInfo, in a file named by the
                // certificate thumbprint plus ".key".
                File.WriteAllBytes(Path.Combine(folder, cert.Thumbprint + ".key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(keys.Private).GetEncoded());
            }
            return cert;
        }
    }

    /// <summary>
    /// The gateway and FSS stand-ins of stubs/, started on free ports with fresh state files, and
    /// the program pointed at them and logged in.
    /// </summary>
    public class Servers : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates each file empty; the constructor then writes "{}" so both
        /// scripts start from an empty JSON object.
        /// </summary>
        public readonly string gatewayState = Path.GetTempFileName(), fssState = Path.GetTempFileName();
        Process gateway, fss;

        public Servers()
        {
            TestSupport.Init();
            File.WriteAllText(gatewayState, "{}");
            File.WriteAllText(fssState, "{}");
            int port;
            // Start puts the port before these arguments. The password given here matches the Auth
            // call at the end of the constructor.
            gateway = Start("gateway.py", gatewayState + " --password secret --version 1.0.2 --update-url http://127.0.0.1/new.exe", out port);
            Program.gwApi.address = "http://127.0.0.1:" + port;
            Program.gwApi.project = "eln";
            fss = Start("fss.py", fssState, out port);
            Program.settings.fssAddress = "http://127.0.0.1:" + port + "/";
            // A constructor cannot await, so the login task is waited on synchronously.
            Program.gwApi.Auth("agent", "secret").Wait();
        }

        public static Process Start(string script, string args, out int port)
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once so the
            // script can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var process = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(TestSupport.dir, "stubs", script)} {port} {args}")
            {
                UseShellExecute = false, RedirectStandardError = true
            });
            // Standard error is redirected and read asynchronously, so the script's error output
            // cannot fill the pipe and stall it.
            process.BeginErrorReadLine();
            // The port is polled up to 100 times at 100 ms intervals, about ten seconds, before
            // giving up; a successful connect means the script is listening.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return process;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception(script + " did not start");
        }

        /// <summary>
        /// Queues requests by editing the gateway's state file, as the README says.
        /// </summary>
        public int[] Queue(params JsonObject[] requests)
        {
            var state = JsonNode.Parse(File.ReadAllText(gatewayState)).AsObject();
            // A missing or non-array "requests" value is replaced with a new array, which is
            // stored back into the state object.
            var queue = state["requests"] as JsonArray ?? new JsonArray();
            state["requests"] = queue;
            foreach (var request in requests)
            {
                // Ids continue from the queue length: with two rows already queued, the next two
                // get 3 and 4.
                request["ID"] = queue.Count + 1;
                queue.Add(request);
            }
            File.WriteAllText(gatewayState, state.ToJsonString());
            // The assigned ids are returned in argument order, ready for ProcessQueued or Request.
            return requests.Select(r => (int)r["ID"]).ToArray();
        }

        public static JsonObject Row(string name, JsonNode parameters, string send = "1", string sign = null)
        {
            // SEND defaults to "1", SIGN to null, and XML is always null.
            return new JsonObject { ["REQUEST_NAME"] = name, ["SEND"] = send, ["SIGN"] = sign, ["PARAMS"] = parameters, ["XML"] = null };
        }

        /// <summary>
        /// Loads the gateway's list and processes the listed requests, the test certificate set
        /// right before each.
        /// </summary>
        public static async Task<FssDoc[]> ProcessQueued(int[] ids, X509Certificate2 cert)
        {
            var docs = new FssDocs();
            await docs.Reload();
            // Document ids are parsed as integers and matched against the queued ids; other listed
            // documents are skipped.
            var listed = docs.items.Where(d => ids.Contains(int.Parse(d.id))).ToArray();
            foreach (var doc in listed)
            {
                // The certificate is set anew before each document, so every Process call sees it
                // whatever the previous one left.
                Program.certUpd.cert = cert;
                await doc.Process();
            }
            return listed;
        }

        public JsonObject Request(int id)
        {
            var state = JsonNode.Parse(File.ReadAllText(gatewayState));
            // Single throws if the id is absent or appears more than once.
            return state["requests"].AsArray().Select(r => r.AsObject()).Single(r => (int)r["ID"] == id);
        }

        public void Dispose()
        {
            // Killing the processes frees their ports.
            gateway.Kill();
            fss.Kill();
        }
    }
}
