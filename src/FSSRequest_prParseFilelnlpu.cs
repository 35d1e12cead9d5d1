/*
 * Sends one ELN record for parsing and storage. GenerateBody wraps a rowset with software
 * attributes around a single row that FormatEln builds from the pXmlFile object. FormatEln gives
 * the row, its lnResult and its treatment-period parts wsu Id attributes derived from lnCode. Sign
 * picks one of those Ids by certId and signs that part, so the numbering in the two methods must
 * stay in step. ParseInfoRow checks the reply for an error message before ParseResponseBody
 * returns lnCode, lnState and lnHash from infoRow.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace FssAgent
{
    public class FSSRequest_prParseFilelnlpu : FSSRequest
    {
        /// <summary>
        /// The child order of each servFullData follows this array. These fields go in the eln
        /// namespace, while diagnosis from the next array goes in elnMo and always comes after
        /// them.
        /// </summary>
        static readonly string[] servDataItems = { "servRelationCode", "servDt1", "servDt2", "treatmentType", "surname", "name", "patronymic", "birthday", "reason1", "snils" };
        static readonly string[] servDataItemsDiagnosis = { "diagnosis" };

        public FSSRequest_prParseFilelnlpu() : base()
        {
            name = "prParseFilelnlpu";
        }

        public override XmlDocument GenerateBody(JsonNode jsonParams)
        {
            XmlDocument doc = new XmlDocument(xmlNameTab);

            // generate Body element
            XmlElement xBodyRequest = doc.CreateElement("prParseFilelnlpuRequest", elnMoNS);
            doc.AppendChild(xBodyRequest);

                XmlElement xRoot = doc.CreateElement("ogrn", elnMoNS);
                xRoot.InnerText = (string)jsonParams["ogrn"];
                xBodyRequest.AppendChild(xRoot);

                xRoot = doc.CreateElement("pXmlFile", elnMoNS);
                xBodyRequest.AppendChild(xRoot);

                    XmlElement xRowset = doc.CreateElement("rowset", elnMoNS);
                    xRowset.SetAttribute("version", elnNS, "2.0");
                    xRowset.SetAttribute("software", elnNS, "Welranix ELN Gateway");
                    xRowset.SetAttribute("version_software", elnNS, "0.1");
                    xRowset.SetAttribute("author", elnNS, "Welranix");
                    xRowset.SetAttribute("email", elnNS, "support@welranix.example");

                    xRoot.AppendChild(xRowset);

                        // The whole pXmlFile object becomes the single row of the rowset.
                        XmlElement xRow = FormatEln(doc, jsonParams["pXmlFile"] as JsonObject);
                        xRowset.AppendChild(xRow);

            return doc;
        }

        /// <summary>
        /// Walks the JSON properties in their stored order, so the XML child order matches the
        /// order in which the caller placed the keys. servData, hospitalBreach, treatPeriods and
        /// lnResult get structured children, and every other key becomes one elnMo element through
        /// CreateXmlEl. With lnCode 123 the row Id is ELN_123.
        /// </summary>
        public XmlElement FormatEln(XmlDocument xmlDoc, JsonObject json)
        {
            XmlElement xRow = xmlDoc.CreateElement("row", elnMoNS);

            var lnCode = json["lnCode"];
            xRow.SetAttribute("Id", wsuNS, $"ELN_{lnCode}");

            foreach (KeyValuePair<string, JsonNode> field in json)
            {
                switch (field.Key)
                {
                    case "servData":
                        XmlElement xServData = xmlDoc.CreateElement("servData", elnMoNS);
                        // Each servData entry becomes one servFullData. A servData value that is
                        // not an array makes the as-cast null, and the foreach then throws.
                        foreach (JsonNode item in json["servData"] as JsonArray)
                        {
                            XmlElement xFullData = xmlDoc.CreateElement("servFullData", elnMoNS);
                            JsonToXmlItems(xmlDoc, xFullData, item as JsonObject, servDataItems, elnNS);
                            JsonToXmlItems(xmlDoc, xFullData, item as JsonObject, servDataItemsDiagnosis, elnMoNS);
                            xServData.AppendChild(xFullData);
                        }
                        xRow.AppendChild(xServData);
                        break;
                    case "hospitalBreach":
                        XmlElement xHospitalBreach = xmlDoc.CreateElement("hospitalBreach", elnNS);
                        JsonToXmlAll(xmlDoc, xHospitalBreach, json["hospitalBreach"] as JsonObject, elnNS);
                        xRow.AppendChild(xHospitalBreach);
                        break;

                    case "treatPeriods":
                        XmlElement treatPeriods = xmlDoc.CreateElement("treatPeriods", elnMoNS);
                        // Period numbering starts at 3 because lnResult takes 2. The second period
                        // of lnCode 123 gets ELN_123_4_vk and ELN_123_4_doc, which Sign's
                        // TreatFullPeriod_2 and TreatPeriod_2 cases refer to. Sign handles only
                        // numbers 3 to 5, so a fourth period gets Ids that no certId reaches.
                        int num = 3;
                        foreach (JsonNode period in json["treatPeriods"] as JsonArray)
                        {
                            XmlElement treatFullPeriod = xmlDoc.CreateElement("treatFullPeriod", elnMoNS);
                            treatFullPeriod.SetAttribute("Id", wsuNS, $"ELN_{lnCode}_{num}_vk");
                            JsonObject periodJson = period as JsonObject;
                            JsonToXmlAll(xmlDoc, treatFullPeriod, periodJson, elnNS);

                            // The inner treatPeriod is built from the nested treatPeriod object
                            // and appended after whatever JsonToXmlAll wrote into treatFullPeriod.
                            XmlElement xTreatPeriod = xmlDoc.CreateElement("treatPeriod", elnNS);
                            xTreatPeriod.SetAttribute("Id", wsuNS, $"ELN_{lnCode}_{num}_doc");
                                JsonToXmlAll(xmlDoc, xTreatPeriod, periodJson["treatPeriod"] as JsonObject, elnNS);
                            treatFullPeriod.AppendChild(xTreatPeriod);
                            treatPeriods.AppendChild(treatFullPeriod);
                            num++;
                        }
                        xRow.AppendChild(treatPeriods);
                        break;
                    
                    case "lnResult":
                        XmlElement lnResult = xmlDoc.CreateElement("lnResult", elnMoNS);
                        // The fixed number 2 pairs with Sign's lnResult case.
                        lnResult.SetAttribute("Id", wsuNS, $"ELN_{lnCode}_2_doc");
                        JsonToXmlAll(xmlDoc, lnResult, json["lnResult"] as JsonObject, elnNS);
                        xRow.AppendChild(lnResult);
                        break;
                    // default
                    default:
                        // json[field.Key] is the same value as field.Value.
                        CreateXmlEl(xmlDoc, xRow, field.Key, json[field.Key], elnMoNS);
                        break;
                }
            }

            return xRow;
        }

        /// <summary>
        /// Writes one element for each name in items, in that order, whether or not the JSON has
        /// the key. Empty text becomes an empty element marked xsi:nil="true", and an empty ns
        /// creates the element with no namespace.
        /// </summary>
        private void JsonToXmlItems(XmlDocument xmlDoc, XmlElement p, JsonObject json, string[] items, string ns = "")
        {
            foreach (string it in items)
            {
                string text = JsonValToString(json[it]);
                XmlElement xItem = ns != "" ? xmlDoc.CreateElement(it, ns) : xmlDoc.CreateElement(it);
                if (text != "")
                    xItem.InnerText = text;
                else
                    xItem.SetAttribute("nil", xsiNS, "true");
                p.AppendChild(xItem);
            }
        }

        /// <summary>
        /// Applies the same empty-to-nil rule as JsonToXmlItems to a single value, except that an
        /// empty idMo stays a plain empty element with no nil attribute.
        /// </summary>
        private void CreateXmlEl(XmlDocument xmlDoc, XmlElement p, string name, JsonNode jsonVal, string ns = "")
        {
            string text = JsonValToString(jsonVal);
            XmlElement xItem = ns != "" ? xmlDoc.CreateElement(name, ns) : xmlDoc.CreateElement(name);
            if (text != "")
                xItem.InnerText = text;
            else if (name != "idMo")
                xItem.SetAttribute("nil", xsiNS, "true");
            p.AppendChild(xItem);
        }

        private List<XmlElement> XmlChildElements(XmlElement p)
        {
            List<XmlElement> ret = new List<XmlElement>();
            foreach (var el in p.ChildNodes)
                if (el is XmlElement)
                    ret.Add(el as XmlElement);
            return ret;
        }

        /// <summary>
        /// Replaces request with a fresh parse of its serialized text, then signs the one part
        /// chosen by certId, using the certificate held in Program.certUpd. certId maps to the Ids
        /// FormatEln wrote: lnResult to _2_doc, TreatPeriod_n to _{n+2}_doc, TreatFullPeriod_n to
        /// _{n+2}_vk, and Eln to the row Id. For lnCode 123 and TreatFullPeriod_1, refId is
        /// ELN_123_3_vk. Any other certId, including the empty default, throws.
        /// </summary>
        public override void Sign(X509Certificate2 curCert, string certId = "")
        {
            string s = request.OuterXml;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(s);
            request = doc;

            string refId, refUri;
            var ogrn = (string)jsonParams["ogrn"];
            // lnCode is read from the request parameters, so it has to match the value FormatEln
            // used when it built the Ids.
            var lnCode = (string)jsonParams["pXmlFile"]["lnCode"];

            switch (certId)
            {
                case "lnResult":
                    refUri = $"http://eln.fss.ru/actor/doc/{lnCode}_2_doc";
                    refId = $"ELN_{lnCode}_2_doc";
                    break;
                case "TreatPeriod_1":
                    refUri = $"http://eln.fss.ru/actor/doc/{lnCode}_3_doc";
                    refId = $"ELN_{lnCode}_3_doc";
                    break;
                case "TreatFullPeriod_1":
                    refUri = $"http://eln.fss.ru/actor/doc/{lnCode}_3_vk";
                    refId = $"ELN_{lnCode}_3_vk";
                    break;
                case "TreatPeriod_2":
                    refUri = $"http://eln.fss.ru/actor/doc/{lnCode}_4_doc";
                    refId = $"ELN_{lnCode}_4_doc";
                    break;
                case "TreatFullPeriod_2":
                    refUri = $"http://eln.fss.ru/actor/doc/{lnCode}_4_vk";
                    refId = $"ELN_{lnCode}_4_vk";
                    break;
                case "TreatPeriod_3":
                    refUri = $"http://eln.fss.ru/actor/doc/{lnCode}_5_doc";
                    refId = $"ELN_{lnCode}_5_doc";
                    break;
                case "TreatFullPeriod_3":
                    refUri = $"http://eln.fss.ru/actor/doc/{lnCode}_5_vk";
                    refId = $"ELN_{lnCode}_5_vk";
                    break;
                // Eln signs the whole row, and its reference URI also includes the ogrn.
                case "Eln":
                    refUri = $"http://eln.fss.ru/actor/mo/{ogrn}/ELN_{lnCode}";
                    refId = $"ELN_{lnCode}";
                    break;
                default:
                    throw new Exception($"Sign: invalid certId: {certId}");
            }

            CryptoFSS.SignXmlDocumentId(request, Program.certUpd.cert, refId, refUri);
        }

        /// <summary>
        /// Errors are checked first, so a reported errMess surfaces as an exception instead of a
        /// partial result.
        /// </summary>
        protected override JsonNode ParseResponse()
        {
            ParseInfoRow();
            return ParseResponseBody();
        }

        /// <summary>
        /// Without an infoRow, handling passes to the base's ParseResponseErrorStatus. With one,
        /// any errMess anywhere under it is thrown as a ResponseSOAP NamedException carrying its
        /// text.
        /// </summary>
        private void ParseInfoRow()
        {
            XmlElement el = responseXml.SelectSingleNode("//eln:infoRow", nsMan) as XmlElement;
            if (el == null)
            {
                ParseResponseErrorStatus();
                return;
            }

            XmlElement errMessEl = el.SelectSingleNode(".//eln:errMess", nsMan) as XmlElement;
            if (errMessEl != null)
                throw new NamedException("ResponseSOAP", errMessEl.InnerText);
        }

        /// <summary>
        /// Expects infoRow to have lnCode, lnState and lnHash descendants, and a missing one makes
        /// its InnerText read throw. The three fields are returned directly, not under a result key
        /// as in the other requests.
        /// </summary>
        public override JsonNode ParseResponseBody()
        {
            XmlElement xInfoRow = responseXml.SelectSingleNode("//eln:infoRow", nsMan) as XmlElement;
            XmlElement xLnCode = xInfoRow.SelectSingleNode(".//eln:lnCode", nsMan) as XmlElement;
            XmlElement xLnState = xInfoRow.SelectSingleNode(".//eln:lnState", nsMan) as XmlElement;
            XmlElement xLnHash = xInfoRow.SelectSingleNode(".//eln:lnHash", nsMan) as XmlElement;

            JsonObject json = new JsonObject();
            json["lnCode"] = xLnCode.InnerText;
            json["lnState"] = xLnState.InnerText;
            json["lnHash"] = xLnHash.InnerText;
            return json;
        }

        /// <summary>
        /// Returns the closing label when pXmlFile has lnResult and the open-or-extend label
        /// otherwise, each followed by the surname.
        /// </summary>
        public override string GetName()
        {
            JsonObject pXmlFile = jsonParams["pXmlFile"] as JsonObject;
            string surname = (string)pXmlFile["surname"];
            if (pXmlFile.ContainsKey("lnResult"))
                return $"Закрытие ЭЛН {surname}";
            else
                return $"Открытие(продление) ЭЛН {surname}";
        }

        /// <summary>
        /// Builds the ELN number line, then a heading line and the patient's surname, name and
        /// patronymic, joined with CRLF line breaks.
        /// </summary>
        public override string GetDescription()
        {            
            JsonObject pXmlFile = jsonParams["pXmlFile"] as JsonObject;
            string ret = "";
                ret += $"ЭЛН № {(string)pXmlFile["lnCode"]}";
                ret += $"\r\nФИО Пациента:\r\n {pXmlFile["surname"]} {pXmlFile["name"]} {pXmlFile["patronymic"]}";
            return ret;
        }
    }

}
