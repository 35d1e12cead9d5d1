/*
 * Defines the getExistingLNNumRange request. The body is a getExistingLNNumRangeRequest root
 * holding one ogrn element, copied from the JSON parameters. Parsing turns the stored response XML
 * into a JSON object whose result is an array of lnCode strings.
 */
using System.Text.Json.Nodes;
using System.Xml;


namespace FssAgent
{
    public class FSSRequest_getExistingLNNumRange : FSSRequest
    {
        public FSSRequest_getExistingLNNumRange()
        {
            name = "getExistingLNNumRange";
        }

        public override XmlDocument GenerateBody(JsonNode jsonParams)
        {
            XmlDocument xmlBody = new XmlDocument(xmlNameTab);
            XmlElement xmlBodyRoot = xmlBody.CreateElement("elnMo", "getExistingLNNumRangeRequest", elnMoNS);
            xmlBody.AppendChild(xmlBodyRoot);
            XmlElement e = xmlBody.CreateElement("elnMo", "ogrn", elnMoNS);
            e.InnerText = (string)jsonParams["ogrn"];
            xmlBodyRoot.AppendChild(e);

            return xmlBody;
        }
        public override JsonNode ParseResponseBody()
        {
            // Сформировать массив
            JsonArray arr = new JsonArray();
            // The XPath searches the whole response for eln lnCode children of any elnMo data
            // element, and it depends on nsMan resolving both prefixes. Codes keep their document
            // order, and with no matches the result is an empty array.
            foreach (XmlElement e in responseXml.SelectNodes($"//elnMo:data/eln:lnCode", nsMan))
            {
                arr.Add(e.InnerText);
            }
            JsonObject res = new();
            res["result"] = arr;
            return res;
        }

    }
}
