/*
 * Requests the list of ELN records for one date. GenerateBody sends ogrn and date under
 * getLNListByDateRequest. ParseResponseBody turns each rowLNbyDate in the base's responseXml into
 * an object with lnCode, lnState and snils.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace FssAgent
{
    public class FSSRequest_getLNListByDate : FSSRequest
    {
        public FSSRequest_getLNListByDate() : base()
        {
            name = "getLNListByDate";
        }

        public override XmlDocument GenerateBody(JsonNode jsonParams)
        {
            XmlDocument doc = new XmlDocument(xmlNameTab);
            XmlElement root;

            // generate Body element
            XmlElement bodyRequest = doc.CreateElement("elnMo", "getLNListByDateRequest", elnMoNS);
            doc.AppendChild(bodyRequest);

            root = doc.CreateElement("elnMo", "ogrn", elnMoNS);
            root.InnerText = (string)jsonParams["ogrn"];
            bodyRequest.AppendChild(root);

            root = doc.CreateElement("elnMo", "date", elnMoNS);
            root.InnerText = (string)jsonParams["date"];
            bodyRequest.AppendChild(root);

            return doc;
        }

        public override JsonNode ParseResponseBody()
        {
            var result = new JsonArray();
            // Rows are taken from anywhere in the response, in document order; a reply with none
            // gives an empty result array.
            var rows = responseXml.SelectNodes("//elnMo:rowLNbyDate", nsMan);
            foreach (XmlElement row in rows)
            {
                // Each child is looked up relative to the row, so a row missing any of the three
                // makes the InnerText read throw NullReferenceException.
                result.Add(new JsonObject
                {
                    ["lnCode"] = row.SelectSingleNode("./elnMo:lnCode", nsMan).InnerText,
                    ["lnState"] = row.SelectSingleNode("./elnMo:lnState", nsMan).InnerText,
                    ["snils"] = row.SelectSingleNode("./elnMo:snils", nsMan).InnerText
                });
            }
            return new JsonObject
            {
                ["result"] = result
            };
        }
    }

}
