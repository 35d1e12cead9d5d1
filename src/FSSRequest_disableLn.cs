/*
 * Defines the disableLn request. GenerateBody hands the incoming JSON object to JsonToXmlAll to
 * fill a disableLnRequest root in the elnMo namespace. The reply is reduced to a fixed OK result
 * without reading any of its content.
 */
using System.Text.Json.Nodes;
using System.Xml;

namespace FssAgent
{
    public class FSSRequest_disableLn : FSSRequest
    {
        public FSSRequest_disableLn()
        {
            name = "disableLn";
        }

        public override XmlDocument GenerateBody(JsonNode jsonParams)
        {
            XmlDocument xmlBody = new XmlDocument(xmlNameTab);
            XmlElement xmlBodyRoot = xmlBody.CreateElement("elnMo", "disableLnRequest", elnMoNS);
            xmlBody.AppendChild(xmlBodyRoot);

            // The as cast yields null when the parameters are not a JSON object.
            JsonToXmlAll(xmlBody, xmlBodyRoot, jsonParams as JsonObject, elnMoNS);

            return xmlBody;
        }

        /// <summary>
        /// Обработать ответ и сделать из него JSON для ответа на запрос Bitrix
        /// </summary>
        /// <returns></returns>
        public override JsonNode ParseResponseBody()
        {
            JsonObject res = new();
            res["result"] = "OK";
            return res;
        }

        public override string GetName()
        {
            // Reads the inherited jsonParams field rather than a method argument, and an absent
            // lnCode casts to null, leaving the title ending in the number sign.
            return "Аннулирование ЭЛН №" + (string)jsonParams["lnCode"];
        }

    }
}
