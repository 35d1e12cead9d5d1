/*
 * Asks for a batch of new ELN numbers. The body carries ogrn and cntLnNumbers, and the lnCode
 * elements under data in the reply become a JSON array of strings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace FssAgent
{
    public class FSSRequest_getNewLNNumRange : FSSRequest
    {
        public FSSRequest_getNewLNNumRange() : base()
        {
            name = "getNewLNNumRange";
        }

        public override XmlDocument GenerateBody(JsonNode jsonParams)
        {
            XmlDocument doc = new XmlDocument(xmlNameTab);

            // generate Body element
            XmlElement bodyRequest = doc.CreateElement("elnMo", "getNewLNNumRangeRequest", elnMoNS);
            doc.AppendChild(bodyRequest);

            XmlElement root;
            root = doc.CreateElement("elnMo", "ogrn", elnMoNS);
            root.InnerText = (string)jsonParams["ogrn"];
            bodyRequest.AppendChild(root);
            root = doc.CreateElement("elnMo", "cntLnNumbers", elnMoNS);
            // The explicit int conversion needs a JSON number, so a string such as "5" or a
            // missing key throws before the body is built.
            root.InnerText = ((int)jsonParams["cntLnNumbers"]).ToString();
            bodyRequest.AppendChild(root);

            return doc;
        }

        public override JsonNode ParseResponseBody()
        {
            var result = new JsonArray();
            // The numbers keep document order, and a reply with none gives an empty array.
            foreach (XmlElement el in responseXml.SelectNodes("//elnMo:data/eln:lnCode", nsMan))
            {
                result.Add(el.InnerText);
            }
            return new JsonObject
            {
                ["result"] = result
            };
        }

        /// <summary>
        /// Reads cntLnNumbers from the stored jsonParams, so parameters must already be set; for 10
        /// the label ends with (10шт).
        /// </summary>
        public override string GetName()
        {
            return $"Получить новые номера ЭЛН ({(int)jsonParams["cntLnNumbers"]}шт)";
        }
    }

}
