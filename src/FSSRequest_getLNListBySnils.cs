/*
 * Builds the SOAP body of a getLNListBySnils request from the "ogrn" and "snils" JSON parameters,
 * and turns the service's reply into JSON. GenerateBody makes a getLNListBySnilsRequest element in
 * the elnMo namespace holding the two values as children. ParseResponseBody reads the responseXml
 * and nsMan fields of the base FSSRequest, so it works only after a response has been loaded
 * there, and returns {"result": [ ...rows ]}.
 */
using System.Xml;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

using GostCryptography.Base;

#nullable enable

namespace FssAgent
{
    public class FSSRequest_getLNListBySnils : FSSRequest
    {
        public FSSRequest_getLNListBySnils()
        {
            // This name matches the key that FssDoc.NewFssRequest maps to this class.
            name = "getLNListBySnils";
        }

//ОГРН, СНИЛС
        public override XmlDocument GenerateBody(JsonNode jsonParams)
        {
            XmlDocument body = new XmlDocument(xmlNameTab);
            XmlElement reqnode = body.CreateElement("elnMo", "getLNListBySnilsRequest", elnMoNS);
            body.AppendChild(reqnode);
            XmlElement node = body.CreateElement("elnMo", "ogrn", elnMoNS);
            // The explicit string cast calls GetValue<string>, so a number or boolean given for
            // "ogrn" throws instead of being converted.
            node.InnerText = (string)jsonParams["ogrn"]!;
            reqnode.AppendChild(node);
            node = body.CreateElement("elnMo", "snils", elnMoNS);
            node.InnerText = (string)jsonParams["snils"]!; //нормализуем в сервере
            reqnode.AppendChild(node);
            return body;
        }

        public override JsonNode ParseResponseBody() //searchRes
        {
//обход ответа
            JsonArray result = new JsonArray();
            // The "//" path finds rows at any depth of the reply; with no matching rows the loop
            // is skipped and "result" is an empty array.
            XmlNodeList rows = responseXml!.SelectNodes("//elnMo:rowLNbySnils", nsMan!)!;
            foreach (XmlElement row in rows)
            {
                // All four child elements must be present: a missing one makes SelectSingleNode
                // return null and InnerText throws.
                result.Add(new JsonObject {
                    ["lnCode"] = row.SelectSingleNode("./elnMo:lnCode", nsMan!)!.InnerText,
                    ["lnDate"] = row.SelectSingleNode("./elnMo:lnDate", nsMan!)!.InnerText,
                    ["lnState"] = row.SelectSingleNode("./elnMo:lnState", nsMan!)!.InnerText,
                    ["lpuOgrn"] = row.SelectSingleNode("./elnMo:lpuOgrn", nsMan!)!.InnerText
                } );
            }
            JsonObject jrow = new JsonObject();
            jrow["result"] = result;
            return jrow;
        }
    }
}
