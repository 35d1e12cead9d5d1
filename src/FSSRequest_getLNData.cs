/*
 * Builds the getLNData SOAP body from the ogrn, lnCode and snils parameters and turns the reply
 * into JSON. GenerateBody places three elnMo elements under a getLNDataRequest root, using the
 * name table and namespace held by the FSSRequest base. ParseResponseBody reads the base's
 * responseXml through nsMan. It flattens the first responseRow into leaf fields, then attaches
 * lnResult and a treatPeriods array, each entry carrying its own nested treatPeriod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace FssAgent
{
    public class FSSRequest_getLNData : FSSRequest
    {
        public FSSRequest_getLNData() : base()
        {
            name = "getLNData";
        }

        public override XmlDocument GenerateBody(JsonNode jsonParams)
        {
            XmlDocument doc = new XmlDocument(xmlNameTab);
            XmlElement root;

            // generate Body element
            XmlElement bodyRequest = doc.CreateElement("elnMo", "getLNDataRequest", elnMoNS);
            doc.AppendChild(bodyRequest);

            root = doc.CreateElement("elnMo", "ogrn", elnMoNS);
            root.InnerText = (string)jsonParams["ogrn"];
            bodyRequest.AppendChild(root);

            root = doc.CreateElement("elnMo", "lnCode", elnMoNS);
            root.InnerText = (string)jsonParams["lnCode"];
            bodyRequest.AppendChild(root);

            root = doc.CreateElement("elnMo", "snils", elnMoNS);
            root.InnerText = (string)jsonParams["snils"];
            bodyRequest.AppendChild(root);

            return doc;
        }

        /// <summary>
        /// Keeps only element children, in document order, and drops text, comment and whitespace
        /// nodes.
        /// </summary>
        private List<XmlElement> XmlChildElements(XmlElement p)
        {
            List<XmlElement> ret = new List<XmlElement>();
            foreach (var el in p.ChildNodes)
                if (el is XmlElement)
                    ret.Add(el as XmlElement);
            return ret;
        }

        /// <summary>
        /// Flattens one level: each child with no element children becomes a string property keyed
        /// by its local name, and nested elements are skipped. A repeated local name makes
        /// JsonObject.Add throw. A null element yields null, which callers store as a JSON null.
        /// </summary>
        private JsonObject XmlToJson(XmlElement el)
        {
            if (el == null)
                return null;
            JsonObject json = new JsonObject();
            foreach (XmlElement e in XmlChildElements(el))
                if (XmlChildElements(e).Count <= 0)
                    json.Add(e.LocalName, e.InnerText);
            return json;
        }

        public override JsonNode ParseResponseBody()
        {
            var row = responseXml.SelectSingleNode("//elnMo:responseRow", nsMan);
            // A reply with no responseRow gives {"result": null} rather than an error.
            if (row == null)
                return new JsonObject
                {
                    ["result"] = null
                };
                    
            var result = XmlToJson(row as XmlElement);
            // The // path searches the whole response document, so this takes the first lnResult
            // found anywhere in it.
            result["lnResult"] = XmlToJson(row.SelectSingleNode("//elnMo:lnResult", nsMan) as XmlElement);

            var treatPeriods = new JsonArray();
            var fullPeriods = row.SelectNodes("//elnMo:treatFullPeriod", nsMan);
            foreach (XmlElement p in fullPeriods)
            {
                var fullPeriod = XmlToJson(p);
                fullPeriod["treatPeriod"] = XmlToJson(p.SelectSingleNode(".//eln:treatPeriod", nsMan) as XmlElement);
                treatPeriods.Add(fullPeriod);
            }
            result["treatPeriods"] = treatPeriods;

            return new JsonObject
            {
                ["result"] = result
            };
        }
    }

}
