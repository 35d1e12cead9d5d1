/*
 * Runs one request's lifecycle around the CryptoFSS helpers: a subclass supplies GenerateBody and
 * ParseResponseBody, and this base runs the shared steps around them. Calls go in order
 * GenerateXml, Sign, Encrypt, since each works on the request document left by the one before, and
 * encRequest is the result to send. LoadResponse parses the reply, decrypts it when it holds
 * xenc:EncryptedData, checks eln:status and only then hands the document to the subclass. Failures
 * surface as NamedException with a code such as ResponseInvalidXML, ResponseDecryptXML,
 * ResponseSOAP or ResponseParse.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Xml;
using System.Text.Json.Nodes;
using System.Xml;
using System.Security.Cryptography.Xml;

namespace FssAgent {
    public abstract class FSSRequest {
        
        public const string elnNS = "http://www.fss.ru/integration/types/eln/v01";
        public const string elnMoNS = "http://www.fss.ru/integration/types/eln/mo/v01";
        public const string xsiNS = "http://www.w3.org/2001/XMLSchema-instance";
        public const string wsuNS = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public const string dsNS = "http://www.w3.org/2000/09/xmldsig#";
        public const string soapenvNS = "http://schemas.xmlsoap.org/soap/envelope/";

        public string id;
        public string name;
        public JsonObject jsonParams;
        public XmlDocument request;

        public XmlDocument encRequest;
        
        public XmlDocument responseXml;

        public static XmlNameTable xmlNameTab = new NameTable();
        /// <summary>
        /// Shared by every subclass; built once, by the first request constructed, with prefixes
        /// for the message namespaces and soapenv.
        /// </summary>
        protected static XmlNamespaceManager nsMan = null;

        public FSSRequest() {
            if (nsMan == null) {
                nsMan = new XmlNamespaceManager( xmlNameTab );
                nsMan.AddNamespace( "eln", elnNS );
                nsMan.AddNamespace( "elnMo", elnMoNS );
                nsMan.AddNamespace( "xsi", xsiNS );
                nsMan.AddNamespace( "wsu", wsuNS );
                // xml namespace for ds used in strings-subnodes
                nsMan.AddNamespace("ds", dsNS);
                // namespace for soap-envelope-data used in response
                nsMan.AddNamespace("soapenv", soapenvNS);                
            }
            
        }

        public abstract XmlDocument GenerateBody( JsonNode jsonParams );
        
        /// <summary>
        /// jsonParams must be set first; the subclass document's root becomes the SOAP Body content
        /// through WrapSoap, which also needs CryptoFSS.LoadNspMan to have run.
        /// </summary>
        public void GenerateXml() {
            var xmlDocument = GenerateBody( jsonParams );
            
            request = CryptoFSS.WrapSoap( xmlDocument.DocumentElement );
        }

        /// <summary>
        /// Marks the Body with wsu:Id "SoapBody", then reparses the serialized envelope, so request
        /// becomes a new XmlDocument and node references taken from the old one no longer point
        /// into it. The actor is the fixed actor prefix followed by the ogrn value from jsonParams;
        /// for example, ogrn 123 gives a URI ending in /mo/123. The actor names both the Security
        /// header and the certificate token.
        /// </summary>
        public virtual void Sign(X509Certificate2 curCert, string certId = "") {
            var body = request.SelectSingleNode( "//soapenv:Body", CryptoFSS.nspMan ) as XmlElement;
            body.SetAttribute( "Id", wsuNS, "SoapBody" );
            var doc = request.OuterXml;
            var newDoc = new XmlDocument();
            newDoc.LoadXml( doc );
            request = newDoc;
            
            string actorId = "http://eln.fss.ru/actor/mo/" + (string)jsonParams[ "ogrn" ];
            string xmlId = "SoapBody";
            CryptoFSS.SignXmlDocumentId( request, curCert, xmlId, actorId );
        }
        
        /// <summary>
        /// Must follow Sign: the sender certificate goes into the Header of the signed request,
        /// then the whole envelope is encrypted to fssCert into encRequest.
        /// </summary>
        public void Encrypt( X509Certificate2 curCert, X509Certificate2 fssCert ) {
            CryptoFSS.AddCertForResponse( request, curCert );
            encRequest = CryptoFSS.Encrypt( request, fssCert );
        }

        public JsonObject LoadResponse( string responseTxt, X509Certificate2 decryptCert ) {
            responseXml = new XmlDocument();
            try {
                responseXml.LoadXml( responseTxt );
            } catch( Exception e ) {
                throw new NamedException( "ResponseInvalidXML", e.Message, e );
            }
            // A reply without EncryptedData is parsed as it arrives; an encrypted one is replaced
            // by its decrypted content, so later queries run over that content only.
            var encData = responseXml.SelectSingleNode( "//xenc:EncryptedData", CryptoFSS.nspMan ) as XmlElement;
            if( encData != null ) {
                try {
                 responseXml = CryptoFSS.Decrypt( encData, decryptCert );   
                } catch( Exception e ) {
                    throw new NamedException( "ResponseDecryptXML", e.Message, e );
                }
                
            }
            // A body parsed into anything other than a JsonObject comes back as null.
            return ParseResponse() as JsonObject;
        }

        /// <summary>
        /// The status check runs outside the try, so its own NamedException codes reach the caller
        /// unwrapped; only failures in ParseResponseBody become ResponseParse.
        /// </summary>
        protected virtual JsonNode ParseResponse() {
            ParseResponseErrorStatus();
            try {
                return ParseResponseBody();   
            } catch(Exception e) {
                throw new NamedException( "ResponseParse", e.Message, e );
            }
        }

        /// <summary>
        /// Always throws: with the SOAP faultstring text when a Fault is present, otherwise with
        /// ResponseNoStatus.
        /// </summary>
        protected void ParseResponseAnotherError() {
            var errors = responseXml.SelectSingleNode( "//soapenv:Fault/faultstring", nsMan ) as XmlElement;
            if( errors != null ) {
                throw new NamedException( "ResponseSOAP", errors.InnerText );
            }

            throw new NamedException( "ResponseNoStatus", "No status in XML response" );
        }

        protected void ParseResponseErrorStatus() {
            var status = responseXml.SelectSingleNode( "//eln:status", nsMan ) as XmlElement;
            // ParseResponseAnotherError never returns, so status is non-null past this check.
            if( status == null ) {
                ParseResponseAnotherError();
            }
            // Status "0" is treated as an error carrying the eln:mess text; any other value, such
            // as "1", passes.
            if( status.InnerText == "0" ) {
                var mess = responseXml.SelectSingleNode( "//eln:mess", nsMan );
                throw new NamedException( "ResponseSOAP", mess.InnerText );
            }
        }

        public abstract JsonNode ParseResponseBody();

        public virtual string GetName() {
            // Uses the runtime type, so each subclass reports its own class name unless it
            // overrides this.
            return GetType().Name;
        }

        public virtual string GetDescription() {
            return "";
        }

        /// <summary>
        /// Tries string first, then bool; a number comes back as its JSON text, and other values
        /// as "", which the XML builder then treats as empty.
        /// </summary>
        protected static String JsonValToString( JsonNode jsonVal ) {
            if( jsonVal == null ) {
                return "";
            }
            try {
                // The string cast throws for a non-string value; the empty catch moves on to the
                // next kind.
                return (string)(jsonVal);
            } catch( Exception ) {}
            try {
                return (bool)(jsonVal) ? "true" : "false";
            } catch( Exception ) {}
            if( jsonVal.GetValueKind() == System.Text.Json.JsonValueKind.Number ) {
                return jsonVal.ToJsonString();
            }
            return "";
        }
        
        protected static void JsonToXmlAll(XmlDocument xmlDoc, XmlElement p, 
            JsonObject json, string ns = "") {
            foreach( var kv in json ) {
                // Only scalar values become elements; nested objects and arrays are skipped, and
                // so is a JSON null, which the object stores as a null node, so a null produces no
                // element at all.
                if( kv.Value is JsonValue ) {
                    
                    XmlElement el = ns != "" ? xmlDoc.CreateElement( kv.Key, ns ) : xmlDoc.CreateElement( kv.Key );
                     var val = JsonValToString( kv.Value );
                     // An empty result, from an empty string or an unconvertible value, becomes
                     // xsi:nil="true", except for idMo, which stays an empty element; for example,
                     // {"a":"","idMo":""} yields a nil a and an empty idMo.
                     if( val != "" ) {
                         el.InnerText = val;
                     } else if( kv.Key != "idMo" ) {
                        el.SetAttribute( "nil", xsiNS, "true" );
                     }
                    
                    p.AppendChild( el );
                }
            }
        }
        
    }
}
