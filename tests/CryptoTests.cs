/*
 * Tests GOST signing and encryption of FSS requests with the certificates built by TestSupport.
 * Signatures are checked by a separate BouncyCastle verifier rather than by SignedXml, so a
 * signing mistake cannot be cancelled out by the same code verifying it. The tests cover the
 * signed getNewLNNum body, the IDs and per-part signatures of a sick-leave file, and the
 * decryption and parsing of an encrypted reply. xUnit creates a new instance for each test, so the
 * constructor's setup runs before every test.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.Json.Nodes;
using System.Xml;
using FssAgent;
using GostCryptography.Xml;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Xunit;

namespace FssAgent.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// Used as the sheet number in the generated XML and in the reply; its absence from the
        /// encrypted text shows the body was really hidden.
        /// </summary>
        const string lnCode = "900000000007";

        public CryptoTests()
        {
            TestSupport.Init();
            Program.certUpd.cert = TestSupport.userCert;
        }

        /// <summary>
        /// Binds the prefixes that the XPath queries in Verify and the signature count rely on.
        /// </summary>
        static XmlNamespaceManager Ns(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            ns.AddNamespace("wsu", FSSRequest.wsuNS);
            ns.AddNamespace("ds", FSSRequest.dsNS);
            ns.AddNamespace("soapenv", FSSRequest.soapenvNS);
            return ns;
        }

        /// <summary>
        /// The element is reloaded alone with whitespace preserved, so exclusive canonicalization
        /// and the GOST R 34.11-2012 hash cover just that subtree, byte for byte.
        /// </summary>
        static byte[] ExcC14nHash(XmlElement element)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(element.OuterXml);
            var transform = new XmlDsigExcC14NTransform();
            transform.LoadInput(doc);
            return new Gost3411_2012_256().ComputeHash((System.IO.Stream)transform.GetOutput(typeof(System.IO.Stream)));
        }

        /// <summary>
        /// Checks the signature of the Security header for actor: the digest of the element it
        /// names, and the GOST R 34.10-2012 SignatureValue (s || r) over SignedInfo.
        /// </summary>
        static bool Verify(XmlDocument doc, string actor, X509Certificate2 cert)
        {
            var ns = Ns(doc);
            // Picks the Signature of the Security header whose actor matches; several parts signed
            // in one request each have their own header.
            var signature = (XmlElement)doc.SelectSingleNode($"//wsse:Security[@soapenv:actor='{actor}']/ds:Signature", ns);
            string uri = signature.SelectSingleNode("ds:SignedInfo/ds:Reference/@URI", ns).Value;
            Assert.Equal(GostSignedXml.digestMethod, signature.SelectSingleNode("ds:SignedInfo/ds:Reference/ds:DigestMethod/@Algorithm", ns).Value);
            // A reference URI such as "#ELN_900000000007" loses its leading '#' and selects the
            // element with that wsu:Id.
            var signed = (XmlElement)doc.SelectSingleNode($"//*[@wsu:Id='{uri.Substring(1)}']", ns);
            if (Convert.ToBase64String(ExcC14nHash(signed)) != signature.SelectSingleNode("ds:SignedInfo/ds:Reference/ds:DigestValue", ns).InnerText)
                return false;
            byte[] value = Convert.FromBase64String(signature.SelectSingleNode("ds:SignatureValue", ns).InnerText);
            var verifier = new ECGost3410Signer();
            verifier.Init(false, (ECPublicKeyParameters)new X509CertificateParser().ReadCertificate(cert.RawData).GetPublicKey());
            // A 64-byte value splits into two 32-byte halves, so this assumes a 256-bit curve.
            // Bytes 32 to 63 are passed as r and bytes 0 to 31 as s, mirroring the s || r layout
            // the formatter writes.
            return verifier.VerifySignature(ExcC14nHash((XmlElement)signature.SelectSingleNode("ds:SignedInfo", ns)),
                new BigInteger(1, value, 32, 32), new BigInteger(1, value, 0, 32));
        }

        [Fact]
        public void SignedBodyChecksOutAgainstCertificateUntilChanged()
        {
            // The OGRN also forms the actor URI checked below.
            var request = new FSSRequest_getNewLNNum { jsonParams = new JsonObject { ["ogrn"] = "1027700000001" } };
            request.GenerateXml();
            request.Sign(TestSupport.userCert);

            string actor = "http://eln.fss.ru/actor/mo/1027700000001";
            Assert.True(Verify(request.request, actor, TestSupport.userCert));
            // The same signature must fail under another certificate's public key and again once a
            // signed value is changed after signing, since the body digest no longer matches.
            Assert.False(Verify(request.request, actor, TestSupport.MakeCert("CN=Другой", false)));
            request.request.SelectSingleNode("//*[local-name()='ogrn']").InnerText = "1027700000002";
            Assert.False(Verify(request.request, actor, TestSupport.userCert));
        }

        [Fact]
        public void ElnPartsGetIdsAndSignatures()
        {
            var request = new FSSRequest_prParseFilelnlpu();
            request.jsonParams = JsonNode.Parse($@"{{""ogrn"": ""1027700000001"", ""pXmlFile"": {{""lnCode"": ""{lnCode}"", ""surname"": ""Иванов"",
                ""treatPeriods"": [{{""treatPeriod"": {{""treatDt1"": ""2026-12-01""}}}}, {{""treatPeriod"": {{""treatDt1"": ""2026-12-06""}}}}],
                ""lnResult"": {{""returnDateLpu"": ""2026-12-11""}}}}}}").AsObject();
            request.GenerateXml();
            var ids = request.request.SelectNodes("//@*[local-name()='Id']").Cast<XmlAttribute>().Select(a => a.Value).ToArray();
            // IDs appear in document order: the sheet itself, then a _vk and a _doc ID for each of
            // the two treatment periods (numbered 3 and 4), then _2_doc for the result.
            Assert.Equal(new[] { $"ELN_{lnCode}", $"ELN_{lnCode}_3_vk", $"ELN_{lnCode}_3_doc", $"ELN_{lnCode}_4_vk", $"ELN_{lnCode}_4_doc", $"ELN_{lnCode}_2_doc" }, ids);

            // Each part name signs one element under its own actor. For example, TreatPeriod_1
            // ends up under actor doc/{lnCode}_3_doc and TreatFullPeriod_2 under
            // doc/{lnCode}_4_vk.
            foreach (var part in new[] { "Eln", "TreatPeriod_1", "TreatFullPeriod_2", "lnResult" })
                request.Sign(TestSupport.userCert, part);
            Assert.Equal(4, request.request.SelectNodes("//ds:Signature", Ns(request.request)).Count);
            Assert.True(Verify(request.request, $"http://eln.fss.ru/actor/mo/1027700000001/ELN_{lnCode}", TestSupport.userCert));
            Assert.True(Verify(request.request, $"http://eln.fss.ru/actor/doc/{lnCode}_3_doc", TestSupport.userCert));
            Assert.True(Verify(request.request, $"http://eln.fss.ru/actor/doc/{lnCode}_4_vk", TestSupport.userCert));
            Assert.True(Verify(request.request, $"http://eln.fss.ru/actor/doc/{lnCode}_2_doc", TestSupport.userCert));
            // There are only two treatment periods, so a fourth has no element to sign and must be
            // refused with an "invalid certId" error.
            var e = Assert.Throws<Exception>(() => request.Sign(TestSupport.userCert, "TreatPeriod_4"));
            Assert.Contains("invalid certId", e.Message);
        }

        [Fact]
        public void EncryptedReplyIsDecryptedAndParsed()
        {
            var reply = new XmlDocument();
            reply.LoadXml($@"<soapenv:Envelope xmlns:soapenv=""{FSSRequest.soapenvNS}""><soapenv:Body>
                <elnMo:getNewLNNumResponse xmlns:elnMo=""{FSSRequest.elnMoNS}"" xmlns:eln=""{FSSRequest.elnNS}"">
                <eln:status>1</eln:status><elnMo:data>{lnCode}</elnMo:data></elnMo:getNewLNNumResponse></soapenv:Body></soapenv:Envelope>");

            // Encrypted for the user's own certificate, so LoadResponse can decrypt it with the
            // same certificate.
            var encrypted = CryptoFSS.Encrypt(reply, TestSupport.userCert);
            Assert.DoesNotContain(lnCode, encrypted.OuterXml);
            var json = new FSSRequest_getNewLNNum().LoadResponse(encrypted.OuterXml, TestSupport.userCert);
            Assert.Equal(lnCode, (string)json["result"]);

            var noKey = CryptoFSS.Encrypt(reply, TestSupport.MakeCert("CN=Без ключа", false));
            // A reply encrypted for a certificate whose key the agent does not hold must fail as
            // ResponseDecryptXML, while text that is not XML at all fails earlier as
            // ResponseInvalidXML.
            var e = Assert.Throws<NamedException>(() => new FSSRequest_getNewLNNum().LoadResponse(noKey.OuterXml, TestSupport.userCert));
            Assert.Equal("ResponseDecryptXML", e.name);
            e = Assert.Throws<NamedException>(() => new FSSRequest_getNewLNNum().LoadResponse("<soapenv:Envelope", TestSupport.userCert));
            Assert.Equal("ResponseInvalidXML", e.name);
        }
    }
}
