/*
 * Reads and writes the agent configuration as a JSON object at ./data/config.json, spreading its
 * values over this class, Program.gwApi and Program.certUpd. Load keeps the parsed object in json,
 * so Save writes back into it and keys it does not set survive. Load should run after
 * CryptoFSS.fssCerts is filled, since the saved FSS certificate thumbprint is looked up in that
 * list. CheckSettings collects a message for each required value that is missing.
 */
using FssAgent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace FssAgent
{
    class Settings
    {
        const string configPath = "./data/config.json";

        public JsonObject json;
        
        public string fssAddress="";
        public bool useCrypto;
        public string fssCertThumb;
        public X509Certificate2 curFssCert;

        public string login;
        public bool autoProcess;

        public Settings()
        {
        }
        /// <summary>
        /// Returns an empty string both when the key is absent and when reading the value as a
        /// string throws, for example when it holds a number or JSON null.
        /// </summary>
        private string GetJsonParam(JsonObject json, string s)
        {
            if (!json.ContainsKey(s))
                return "";
            try
            {
                return json[s].GetValue<string>();
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Same rule as GetJsonParam: a missing value, or one that cannot be read as a boolean,
        /// reads as false.
        /// </summary>
        private bool GetJsonParamBool(JsonObject json, string s)
        {
            if (!json.ContainsKey(s))
                return false;
            try
            {
                return json[s].GetValue<bool>();
            }
            catch (Exception)
            {
                return false;
            }
        }
        public void Load()
        {
            try
            {
                string jsonStr = System.IO.File.ReadAllText(configPath);
                json = (JsonObject)(JsonNode.Parse(jsonStr));

                Program.gwApi.address = GetJsonParam(json, "address");
                Program.gwApi.project = GetJsonParam(json, "project");
                Program.gwApi.token = GetJsonParam(json, "token");

                fssAddress = GetJsonParam(json, "fssAddress");
                useCrypto = GetJsonParamBool(json, "fssCrypto");
                // curFssCert is set only when the thumbprint is found in the list; an unknown
                // thumbprint leaves it as it was.
                if (json.ContainsKey("fssCert"))
                {
                    fssCertThumb = GetJsonParam(json, "fssCert");
                    int idx = CryptoFSS.fssCerts.FindIndex(c => c.Thumbprint == fssCertThumb);
                    if (idx > -1)
                        curFssCert = CryptoFSS.fssCerts[idx];
                }

                login = GetJsonParam(json, "login");
                autoProcess = GetJsonParamBool(json, "autoProcess");

                Program.certUpd.thumbprint = GetJsonParam(json, "cert");
            }
            catch (Exception)
            {
                // Any read or parse failure, including a missing file or a root that is not an
                // object, leaves an empty object for Save to fill; fields assigned before the
                // failure keep their new values.
                json = new JsonObject();
            }
        }

        public void Save()
        {
            json["address"] = Program.gwApi.address;
            json["project"] = Program.gwApi.project;
            json["token"] = Program.gwApi.token;

            // When no FSS certificate is chosen, the fssCert key keeps whatever value was loaded.
            if (curFssCert!=null)
                json["fssCert"] = curFssCert.Thumbprint;
            json["fssAddress"] = fssAddress;
            json["fssCrypto"] = useCrypto;

            json["login"] = login;
            json["autoProcess"] = autoProcess;

            json["cert"] = Program.certUpd.thumbprint;

            System.IO.File.WriteAllText(configPath, json.ToJsonString());
        }
        /// <summary>
        /// An empty list means every required value is present.
        /// </summary>
        public List<string> CheckSettings()
        {
            List<string> ret = new List<string>();
            if (curFssCert == null)
                ret.Add("Выберите сертификат ФСС");
            if (Program.gwApi.address == "")
                ret.Add("Не введен адрес Welranix");
            if (Program.gwApi.project == "")
                ret.Add("Не введен проект Welranix");
            if (fssAddress == "")
                ret.Add("Не введен адрес ФСС");
            return ret;
        }
    }
}
