/*
 * Keeps a list of FssDoc items that either reload method clears and refills. ReloadTest builds one
 * item for each fixed request name from files under ./data, while Reload builds one item for each
 * row that Program.gwApi returns for MD_GET_SIGN_LIST.
 */
using WelveNor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Net.Http;

namespace FssAgent
{
	public class FssDocs
	{
		public List<FssDoc> items = [];

		public FssDocs()
		{
		}

		void loadTestReq(string id)
		{
			FssDoc it = new ();
			it.id = id;

			JsonObject json = JsonNode.Parse(File.ReadAllText($"./data/test-req/{id}.json")).AsObject();
			// An "xml" entry that is absent or JSON null is left as it is; otherwise its value is
			// replaced with the text of the matching test-in file.
			if(json["xml"] != null)
			{
				json["xml"] = File.ReadAllText($"./data/test-in/{id}.xml");
			}

			it.LoadTestJson(json);
			items.Add(it);
		}

		public void ReloadTest()
		{
			items.Clear();
			loadTestReq("getNewLNNum");
			loadTestReq("getNewLNNumRange");
			loadTestReq("getExistingLNNumRange");
			loadTestReq("getLNListBySnils");
			loadTestReq("getLNListByDate");
			loadTestReq("getLNData");
			loadTestReq("prParseFilelnlpu_1_1");
			loadTestReq("prParseFilelnlpu_1_2");
		}

		public async Task Reload()
		{
			items.Clear();
			QueryResult qr = await Program.gwApi.Query("MD_GET_SIGN_LIST", null, 100);
			foreach (dynamic row in qr["result"])
			{
				FssDoc it = new ();
				it.LoadRow(row);
				items.Add(it);
			}
		}

	}
}
