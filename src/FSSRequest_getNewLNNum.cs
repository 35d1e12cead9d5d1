/*
 * Asks for one new ELN number for an ogrn and returns the content of the first elnMo:data element
 * as the result string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace FssAgent
{
    public class FSSRequest_getNewLNNum : FSSRequest
    {
        public FSSRequest_getNewLNNum() : base()
        {
            name = "getNewLNNum";
        }

        public override XmlDocument GenerateBody(JsonNode jsonParams)
        {
            XmlDocument doc = new XmlDocument(xmlNameTab);

            // generate Body element
            XmlElement bodyRequest = doc.CreateElement("elnMo", "getNewLNNumRequest", elnMoNS);
            doc.AppendChild(bodyRequest);

            XmlElement root;
            root = doc.CreateElement("elnMo", "ogrn", elnMoNS);
            root.InnerText = (string)jsonParams["ogrn"];
            bodyRequest.AppendChild(root);

            return doc;
        }

        public override JsonNode ParseResponseBody()
        {
            // A response without data leaves node null, and the InnerXml read then throws.
            // InnerXml keeps any child markup as text, not only the character data.
            var node = responseXml.SelectSingleNode("//elnMo:data", nsMan);
            return new JsonObject
            {
                ["result"] = node.InnerXml
            };
        }

        /// <summary>
        /// Returns a fixed display label that does not depend on jsonParams.
        /// </summary>
        public override string GetName()
        {
            return "Получить новый номер ЭЛН";
        }
    }

}
