/*
 * Provides the GOST cryptography steps for SOAP exchanges: it wraps a payload into an envelope
 * read from a template, signs an element of it in WS-Security form, adds the sender certificate,
 * and encrypts or decrypts with GostCryptography. All state is static. LoadNspMan must fill nspMan
 * before any query here runs, since every XPath in the class resolves its soapenv or wsu prefix
 * through it. LoadCerts sets the global CryptoPro provider types and collects store certificates
 * into fssCerts. A request is built by WrapSoap, signed with SignXmlDocumentId, given the
 * certificate by AddCertForResponse, and passed to Encrypt, which wraps the ciphertext in a fresh
 * envelope; Decrypt reverses that last step for a reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GostCryptography;
using GostCryptography.Base;
using GostCryptography.Config;
using GostCryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace FssAgent
{
    class CryptoFSS
    {
        /// <summary>
        /// Name table owned by this class; nspMan is built on it, apart from the one FSSRequest
        /// uses.
        /// </summary>
        private static XmlNameTable myXmlNameTable = new NameTable();
        /// <summary>
        /// Null until LoadNspMan runs; every XPath query in this class passes it to resolve its
        /// prefixes.
        /// </summary>
        public static XmlNamespaceManager nspMan = null;
        /// <summary>
        /// Filled by LoadCerts with the GOST certificates from the current user's personal store.
        /// </summary>
        public static List<X509Certificate2> fssCerts = new List<X509Certificate2>();

        /// <summary>
        /// Maps soapenv, wsu, wsse, xenc and xmldsig to the SOAP 1.1, WS-Security utility and
        /// extension, XML Encryption and XML Signature namespaces; calling it again replaces the
        /// manager with a fresh one.
        /// </summary>
        public static void LoadNspMan()
        {
            nspMan = new XmlNamespaceManager(myXmlNameTable);
            nspMan.AddNamespace( "soapenv", "http://schemas.xmlsoap.org/soap/envelope/" );
            nspMan.AddNamespace( "wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd" );
            nspMan.AddNamespace( "wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd" );
            nspMan.AddNamespace( "xenc", "http://www.w3.org/2001/04/xmlenc#" );
            nspMan.AddNamespace( "xmldsig", "http://www.w3.org/2000/09/xmldsig#" );
        }
        
        public static void LoadCerts() {
            // Sets process-wide GostCryptography configuration, so later GOST signing and
            // encryption in the process use these provider types.
            GostCryptoConfig.ProviderType = ProviderType.CryptoPro;
            GostCryptoConfig.ProviderType_2012_512 = ProviderType.CryptoPro_2012_512;

            var certList = new List<X509Certificate2>();
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly does not create the store if it is absent; the finally block closes
            // it even when a certificate check throws.
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                // сначала определаем доступные сертификаты с закрытым ключом
                foreach (var certificate in store.Certificates)
                {
                    // A certificate qualifies here only when both hold: the store has its private
                    // key and X509CertificateHelper reports it as GOST.
                    if (certificate.HasPrivateKey && X509CertificateHelper.IsGost(certificate))
                    {
                        certList.Add(certificate);
                    }
                }
                
                // This pass takes GOST certificates whether or not a private key is present;
                // fssCerts is never cleared, so a repeated call appends the same certificates
                // again.
                foreach (var certificate in store.Certificates)
                {
                    if (X509CertificateHelper.IsGost(certificate))
                    {
                        fssCerts.Add(certificate);
                    }        
                }
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Returns the GOST R 34.11-2012 256-bit digest URI for any certificate passed.
        /// </summary>
        public static string GetDigestMethod(X509Certificate2 certificate)
        {
            return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
        }

        /// <summary>
        /// Each call rereads ./data/soap-template.xml relative to the working directory; the
        /// template must contain a soapenv:Body, and content is deep-copied into it, leaving the
        /// caller's element in its own document.
        /// </summary>
        public static XmlDocument WrapSoap(XmlElement content)
        {
            XmlDocument xmlDocument = new XmlDocument();
            var soapTemplate = File.ReadAllText( "./data/soap-template.xml" );
            xmlDocument.LoadXml( soapTemplate );

            var body = xmlDocument.SelectSingleNode("//soapenv:Body", nspMan);
            body.AppendChild( xmlDocument.ImportNode( content, true ) );

            return xmlDocument;
        }
        
        /// <summary>
        /// Mutates and returns xmlDocument. It appends to the Header a wsse:Security block whose
        /// soapenv:actor is actorId and embeds the certificate as a BinarySecurityToken whose
        /// wsu:Id is also actorId. It then signs the element whose wsu:Id or wsu:ID equals xmlId
        /// and places the Signature in that block. The Header must exist and xmlId must match an
        /// element. For xmlId "SoapBody" the signature reference is "#SoapBody", while the token
        /// reference points back to "#" plus actorId.
        /// </summary>
        public static XmlDocument SignXmlDocumentId(XmlDocument xmlDocument, X509Certificate2 certificate, string xmlId, string actorId)
        {
            //  Создаем узел:
            //	<Security xmlns="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd">
            //		<BinarySecurityToken EncodingType="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"
            //			ValueType="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3"
            //			wsu:Id="[actor]">
            //			[Сертификат в формате base64]
            //		</BinarySecurityToken>
            //	</Security>

            // ссылка content-type для элемента Security
            // http://docs.oasis-open.org/wss-m/wss/v1.1.1/os/wss-SOAPMessageSecurity-v1.1.1-os.html#_Toc118726737
            var xmlHeader = xmlDocument.SelectSingleNode( "//soapenv:Header", nspMan );
            var xmlSecurity = xmlDocument.CreateElement( "wsse", "Security",
                "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd" );
            xmlSecurity.SetAttribute("actor", "http://schemas.xmlsoap.org/soap/envelope/", actorId);
            xmlHeader.AppendChild( xmlSecurity );

            var xmlBinaryToken = xmlDocument.CreateElement("wsse", "BinarySecurityToken",
                "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            xmlBinaryToken.SetAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            xmlBinaryToken.SetAttribute("ValueType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3");
            xmlBinaryToken.SetAttribute("Id", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd", actorId);
            // Only the public certificate is exported, DER-encoded, then base64 with line breaks.
            xmlBinaryToken.InnerText = Convert.ToBase64String(certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks);
                    
            xmlSecurity.AppendChild(xmlBinaryToken);

            //  Ищем элемент для подписания по идентификатору:
            //
            //	<soapenv:Body wsu:Id="SoapBody">
            //		....
            //	</soapenv:Body>
            
            var node = xmlDocument.SelectSingleNode( "//*[@wsu:Id='" + xmlId + "' or @wsu:ID='" + xmlId + "']", nspMan ) as XmlElement;
            
            // The target is signed inside a separate document holding just a copy of it; exclusive
            // canonicalization renders only the namespaces the element uses, so the digest over
            // the copy can match the element inside the envelope.
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.ImportNode(node, true));
 
            // GetIdElement resolves "#xmlId" through the wsu-namespaced Id or ID attribute.
            var signedXml = new GostSignedXml(doc)
            {
                SignedInfo = { CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#" },
                GetIdElementHandler = GetIdElement
            };

            signedXml.SetSigningCertificate(certificate);

            var reference = new Reference
            {
                Uri = "#" + xmlId,
                DigestMethod = GetDigestMethod( certificate )
            };

            reference.AddTransform( new XmlDsigExcC14NTransform() );

            signedXml.AddReference(reference);

            // An empty KeyInfo is given to the signer; the key reference is built by hand after
            // signing.
            var keyInfo = new KeyInfo();
            signedXml.KeyInfo = keyInfo;

            //	Вычисляем подпись
            signedXml.ComputeSignature();

            // сконструированный узел подписи Signature
            var elementToImport = signedXml.GetXml();
            //	Импортируем узел в документ
            var elementSignature = xmlDocument.ImportNode(elementToImport, true);

            // Добавляем подпись в заголовок, Install Signature XML Into XML Document
            xmlSecurity.AppendChild(elementSignature);
            
            // KeyInfo is added after ComputeSignature, which leaves the signature value valid
            // because only SignedInfo is signed; its Reference URI points to the
            // BinarySecurityToken through its wsu:Id.
            var keyInfoElement = xmlDocument.CreateElement("KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
            elementSignature.AppendChild(keyInfoElement);
            
            var xmlSecurityTokenReference = xmlDocument.CreateElement("SecurityTokenReference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            keyInfoElement.AppendChild(xmlSecurityTokenReference);
            
            var xmlReference = xmlDocument.CreateElement("Reference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            xmlReference.SetAttribute("URI", "#" + actorId);
            xmlSecurityTokenReference.AppendChild(xmlReference);            
            return xmlDocument;
        }

        /// <summary>
        /// Appends a ds:X509Data element with the certificate directly under the Header; FSSRequest
        /// calls this after signing, so the element lies outside the signed Body.
        /// </summary>
        public static void AddCertForResponse(XmlDocument xmlDocument, X509Certificate2 certificate) {
            var keyInfoData = new KeyInfoX509Data(certificate);
            var keyInfoNode = xmlDocument.ImportNode( keyInfoData.GetXml(), true );
            var header = xmlDocument.SelectSingleNode( "//soapenv:Header", nspMan );
            header.AppendChild( keyInfoNode );
        }

        /// <summary>
        /// Returns the first element whose wsu:Id or wsu:ID equals idValue, or null when none
        /// matches.
        /// </summary>
        private static XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            var node = document.SelectSingleNode( "//*[@wsu:Id='" + idValue + "' or @wsu:ID='" + idValue + "']", nspMan );
            if( node == null ) {
                return null;
            }
            return (XmlElement)node;
        }

        /// <summary>
        /// Encrypts the whole envelope, root element included, to fssCert and returns a new
        /// envelope from the template whose Body holds only the resulting EncryptedData.
        /// </summary>
        public static XmlDocument Encrypt( XmlDocument document, X509Certificate2 fssCert ) {
            var doc = document.OuterXml;
            var newDoc = new XmlDocument();
            newDoc.LoadXml( doc );
            var encryptedXml = new GostEncryptedXml( ProviderType.CryptoPro, newDoc );
            var  element = encryptedXml.Encrypt( document.DocumentElement, fssCert );
            
            return WrapSoap( element.GetXml() );
        }
        /// <summary>
        /// Copies encXml into a standalone document, where DecryptDocument replaces the
        /// EncryptedData with its plaintext; the returned document holds only that decrypted
        /// content, not the reply's outer envelope.
        /// </summary>
        public static XmlDocument Decrypt(XmlElement encXml, X509Certificate2 decryptCert) {
            var myDoc = new XmlDocument();
            myDoc.AppendChild(myDoc.ImportNode(encXml, true));
            var encryptedXml = new GostEncryptedXml( myDoc );
            encryptedXml.DecryptDocument();
            return myDoc;
        }        
    }
    
}
