/*
 * Client for a JSON gateway over HTTP. Http sends a request to address/project/url with an
 * optional bearer token, and turns any reply carrying an exception key into a
 * WelranixServerException. Auth posts a login and password to /auth/password and stores the
 * returned token for later calls. Query posts a named query to /queries/exec and reshapes each
 * result, turning CURSOR values into rows keyed by column name. OnInvalidToken lets callers react
 * to an InvalidToken error before the exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace WelveNor
{
    public class WelranixServerException : Exception
    {
        /// <summary>
        /// Builds the message from the exception text, then appends ": message" and " (logId)" when
        /// they are present; for example, exception X, message Y and logId 7 give "X: Y (7)".
        /// </summary>
        public static WelranixServerException FromJson(JsonObject obj)
        {
            string mess = (string)obj["exception"];
            string detail = "";
            string id = "";
            try
            {
                detail = (string)obj["message"];
            }
            catch (Exception)
            {
            }
            try
            {
                id = (string)obj["logId"];
            }
            catch (Exception)
            {
            }
            if (!string.IsNullOrEmpty(detail))
            {
                mess += ": " + detail;
            }
            if (!string.IsNullOrEmpty(id))
            {
                mess += " (" + id + ")";
            }
            return new WelranixServerException(mess);
        }

        public WelranixServerException(string mess) : base(mess)
        {
        }
    }
    /// <summary>
    /// Row, Cursor and QueryResult hold values as dynamic; Query fills them with JsonNode values
    /// taken from the reply.
    /// </summary>
    public class Row : Dictionary<string, dynamic>
    {
    }

    public class Cursor : List<Row>
    {
    }
    public class QueryResult : Dictionary<string, dynamic>
    {
    }

    internal class GatewayApi
    {
        public string address = "";
        public string token = "";
        public string project = "";

        public delegate void InvalidTokenEvent();
        public InvalidTokenEvent OnInvalidToken = delegate { };

        public async Task Auth(string login, string passw)
        {
            // The token is cleared first so the auth request goes out without an Authorization
            // header, and it stays empty if the call fails.
            token = "";
            var jsondata = new JsonObject();
            jsondata["login"] = login;
            jsondata["password"] = passw;
            var json = await Http(HttpMethod.Post, "/auth/password", jsondata);

            if (!(json.ContainsKey("token"))) throw new Exception("No token");

            token = json["token"].GetValue<string>();
        }

        public async Task<QueryResult> Query(string queryName, JsonNode queryParams = null, int count = 1)
        {
            var jsondata = new JsonObject
            {
                ["queryName"] = queryName,
                ["count"] = count
            };
            if (queryParams != null) jsondata["params"] = queryParams;
            var results = await Http(HttpMethod.Post, "/queries/exec", jsondata);
            var qres = new QueryResult();
            // Each result carries paramName, type and value; values that are not cursors are
            // stored as the raw JsonNode.
            foreach (var result in results["results"] as JsonArray)
            {
                string paramName = (string)result["paramName"];
                string type = (string)result["type"];
                if (type == "CURSOR")
                {
                    Cursor cursor = new Cursor();
                    var columns = result["value"]["columns"] as JsonArray;
                    foreach (var srow in result["value"]["list"] as JsonArray)
                    {
                        var row = new Row();
                        // Row cells are matched to columns by position, and a column's name is the
                        // first element of its entry; for example, columns [["ID"],["NAME"]] and
                        // row [5,"a"] give ID=5 and NAME="a".
                        for (int j = 0; j < columns.Count; j++)
                        {
                            var col = (string)columns[j][0];
                            row[col] = srow[j];
                        }
                        cursor.Add(row);
                    }
                    qres[paramName] = cursor;
                }
                else qres[paramName] = result["value"];
            }

            return qres;
        }

        public async Task<JsonObject> Http(HttpMethod method, string url, JsonNode jparams=null)
        {
            var client = new HttpClient();
            // The URL is address, a slash, project, then url, which the callers start with a
            // slash; for example, address h, project p and url /queries/exec give
            // h/p/queries/exec.
            var request = new HttpRequestMessage(method, address + '/' + project + url);
            if (token != "")
                request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Only POST carries a body; for any other method, jparams is ignored.
            if ((method == HttpMethod.Post) && (jparams != null))
            {
                var content = new StringContent(jparams.ToJsonString(), Encoding.UTF8, "application/json");
                request.Content = content;
            }

            var response = await client.SendAsync(request);
            var stringResult = await response.Content.ReadAsStringAsync();
            // The reply is parsed as a JSON object whatever the HTTP status code, so errors are
            // detected only through its exception key.
            JsonObject ret = JsonNode.Parse(stringResult).AsObject();
            if (ret.ContainsKey("exception"))
            {
                if ((string)(ret["exception"]) == "InvalidToken")
                    OnInvalidToken();
                throw WelranixServerException.FromJson(ret);
            }
            return ret;
        }
    }
}
