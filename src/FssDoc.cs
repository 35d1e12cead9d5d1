/*
 * Holds one request job and carries it from loading through signing, sending and reporting.
 * LoadRow (a gateway row) or LoadTestJson (a test JSON) picks the FSSRequest subclass by name,
 * sets the send flag and sign list, and either takes ready XML or has the request generate it.
 * Process then signs, optionally encrypts and posts to Program.settings.fssAddress, parses the
 * reply into responseJson, and reports the outcome through Program.gwApi. Documents loaded from
 * test JSON (requestJson set) skip every report. Status starts at created and moves to ready or
 * loadError on load, then through processing to done or error.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Xml.XPath;
using WelveNor;
using System.Net.Http;


#nullable enable
namespace FssAgent
{
    public class FssDoc
    {
        public string? id;
        public string? actorId;
        public bool sendRequest;
        public string[]? signs;
        public FssDocStatus status;
        public string? requestName;
        public JsonObject? requestJson;
        public JsonObject? responseJson;
        public FSSRequest? fssRequest = null;
        public string? lastException;
        public string? lastExceptionMessage;
        /// <summary>
        /// An unknown name throws, which inside LoadRow ends as status loadError with the message
        /// in responseJson.
        /// </summary>
        public static FSSRequest NewFssRequest(string name) => name switch
        {
            "getNewLNNum" => new FSSRequest_getNewLNNum(),
            "getNewLNNumRange" => new FSSRequest_getNewLNNumRange(),
            "getExistingLNNumRange" => new FSSRequest_getExistingLNNumRange(),
            "getLNListBySnils" => new FSSRequest_getLNListBySnils(),
            "getLNListByDate" => new FSSRequest_getLNListByDate(),
            "getLNData" => new FSSRequest_getLNData(),
            "prParseFilelnlpu" => new FSSRequest_prParseFilelnlpu(),
            "disableLn" => new FSSRequest_disableLn(),
//неизвестный запрос
            _ => throw new Exception("Invalid request name: " + name)
        };
        /// <summary>
        /// Display text for the status values; each of the six FssDocStatus members has an entry.
        /// </summary>
        public static Dictionary<FssDocStatus, string> statusStr = new Dictionary<FssDocStatus, string>
        {
            { FssDocStatus.created, "создан" },
            { FssDocStatus.ready, "подготовлен" },
            { FssDocStatus.processing, "обработка" },
            { FssDocStatus.done, "завершено" },
            { FssDocStatus.error, "ошибка" },
            { FssDocStatus.loadError, "ошибка подготовки" }
        };
        /// <summary>
        /// Shared by all instances and created by the first constructor call; relaxed escaping
        /// keeps Cyrillic text unescaped when SendResultToWelranix serializes responseJson.
        /// </summary>
        static JsonSerializerOptions? jser = null;
        public FssDoc()
        {
            if (jser == null)
            {
                jser = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            }
            responseJson = new JsonObject();
        }

        public void SetRequestName(string name)
        {
            requestName = name;
            // Replaces fssRequest with a fresh instance, so it must run before jsonParams or
            // request are assigned, as both loaders do.
            fssRequest = NewFssRequest(requestName);
        }

        public void SetSign(string signStr)
        {
            // An empty string gives null, which Sign turns into one call with an empty sign; "a,b"
            // gives two signs applied in that order, with no trimming of spaces.
            signs = (signStr != "") ? signStr.Split(',') : null;
        }

//загружаем ХМЛ запроса из тестового джейсона
        public void LoadTestJson(JsonObject json)
        {
            requestJson = json;
            SetRequestName((string)json["name"]!);
            // A missing "send" key means the request is only signed, never posted.
            sendRequest = (json["send"] != null) ? (bool)json["send"]! : false;
            string signStr = (json["sign"] != null) ? (string)json["sign"]! : "";
            SetSign(signStr);
            // The "as" cast yields null when "params" is missing or not an object.
            fssRequest!.jsonParams = json["params"] as JsonObject;
            if (json["xml"] != null)
            {
                XmlDocument request = new XmlDocument();
                request.LoadXml((string)json["xml"]!);
                fssRequest.request = request;
            }
            else
            {
//строим ХМЛ запроса из веба
                fssRequest.GenerateXml();
            }
        }

        public void LoadRow(Row row)
        {
            try
            {
                id = ((int)row["ID"]).ToString();
                SetRequestName((string)row["REQUEST_NAME"]);
                // Only a null SEND or the string "0" turns sending off; any other string turns it
                // on.
                sendRequest = row["SEND"] != null && (string)row["SEND"] != "0";
                SetSign(row["SIGN"] == null ? "" : (string)row["SIGN"]);
                // Error columns from an earlier run are kept as loaded.
                lastException = (string)row["ERROR_TYPE"];
                lastExceptionMessage = (string)row["ERROR_MESSAGE"];
                // PARAMS must parse as a JSON object; AsObject throws for an array or a plain
                // value.
                fssRequest!.jsonParams = JsonNode.Parse((string)row["PARAMS"])!.AsObject();
                if (row["XML"] != null)
                {
                    XmlDocument request = new XmlDocument();
                    request.LoadXml((string)row["XML"]);
                    fssRequest.request = request;
                }
                else
                {
                //строим ХМЛ запроса из веба
                    fssRequest.GenerateXml();
                }
                // Reached only when every step above succeeded; any throw jumps to the catch and
                // leaves status at loadError.
                status = FssDocStatus.ready;
            }
            catch (Exception e)
            {
                status = FssDocStatus.loadError;
                responseJson = new JsonObject();
                responseJson["exception"] = e.GetType().Name; //ошибка
                responseJson["message"] = e.Message; //сообщение об ошибке
            }
        }

        public void WriteTestOut()
        {
            // Writes the unencrypted request; it needs request to be set and the ./data/test-out
            // folder to exist.
            File.WriteAllText("./data/test-out/" + id + ".xml", fssRequest!.request!.OuterXml);
        }
//подписываем
//отправляем в ФСС
//загружаем ответ в responseJson
        public async Task Process()
        {
            status = FssDocStatus.processing;
            try
            {
                Sign();
                if (sendRequest) //тестовый запрос в ФСС не отправлять, результат не нужен
                {
                    string? responseText = await SendToFSS();
                    // The same certificate used for signing is passed in to decode and decrypt the
                    // reply.
                    responseJson = fssRequest!.LoadResponse(responseText!, Program.certUpd!.cert!); //декодировать ответ, расшифровать КЕК, из фсс запрос в виде json
                    if (requestJson == null) await SendResultToWelranix(); //записать результат в МДБ
                }
                else
                {
                    // Without sending, the gateway gets the signed XML back in place of a service
                    // response.
                    if (requestJson == null) await SendXMLToWelranix();
                    responseJson = new JsonObject();
                    responseJson["result"] = "OK";
                }
                status = FssDocStatus.done;
            }
            catch (Exception e)
            {
                status = FssDocStatus.error;
                // The stage wrappers give names such as "FssSignException", "FssEncryptException"
                // or "FssHttpException"; other exceptions keep their type name.
                lastException = e is NamedException named ? named.name + "Exception" : e.GetType().Name;
                lastExceptionMessage = e.Message;
                responseJson = new JsonObject();
                responseJson["exception"] = lastException;
                responseJson["message"] = lastExceptionMessage;
                // Stays false unless the error report succeeds; a failing report is stored under
                // "sendErrorError" and not rethrown, so Process never throws here.
                responseJson["errorSended"] = false;
                if (requestJson != null) return; // a test request has no gateway row to report to
                try
                {
                    await SendErrorToWelranix(); //записать ошибку в МДБ
                    responseJson["errorSended"] = true;
                }
                catch (Exception e2)
                {
                    responseJson["sendErrorError"] = e2.Message;
                }
            }
        }
//подписываем запрос
        private void Sign()
        {
            try
            {
                // Calls the request's Sign once per entry, in list order, all with the same
                // certificate.
                if (signs != null)
                {
                    foreach (var sign in signs)
                    {
                        fssRequest!.Sign(Program.certUpd!.cert!, sign);
                    }
                }
                else
                {
                    fssRequest!.Sign(Program.certUpd!.cert!, "");
                }
            }
            catch (Exception e)
            {
                // Wrapping tags the failure with its stage, which Process turns into the reported
                // exception name.
                throw new NamedException("FssSign", e.Message, e);
            }
        }
//шифруем и отправляем в ФСС
        private async Task<string?> SendToFSS()
        {
            // With crypto off, encRequest is not filled here and the plain signed request is sent.
            if (Program.settings!.useCrypto) //для тестового варианта отключать шифровку
            {
                try
                {
                    fssRequest!.Encrypt(Program.certUpd!.cert!, Program.settings!.curFssCert!);
                }
                catch (Exception e)
                {
                    throw new NamedException("FssEncrypt", e.Message, e);
                }
            }
            try
            {
                // Prefers encRequest when it exists, otherwise falls back to the signed request.
                XmlDocument sendingRequest = (fssRequest!.encRequest != null ? fssRequest.encRequest : fssRequest.request)!;
                HttpClient httpClient = new HttpClient();
                StringContent httpContent = new StringContent(sendingRequest.OuterXml, System.Text.Encoding.UTF8, "application/soap+xml");
                // The HTTP status code is not checked; LoadResponse receives whatever body came
                // back.
                HttpResponseMessage response = await httpClient.PostAsync(Program.settings!.fssAddress!, httpContent);
                string responseStr = await response.Content.ReadAsStringAsync();
                return responseStr;
            }
            catch (Exception e)
            {
                throw new NamedException("FssHttp", e.Message, e);
            }
        }
//отправка подписанного запроса в МДБ
        private async Task SendXMLToWelranix()
        {
            JsonObject body = new JsonObject();
            // id must be a decimal integer string, as LoadRow sets it; a test request (requestJson
            // set by LoadTestJson) has no row on the gateway and never comes here.
            body["id"] = int.Parse(id!);
            body["xml"] = fssRequest!.request!.OuterXml;
            // Here the gateway receives the signed XML.
            await Program.gwApi!.Query("MD_RESPONSE_SIGN", body, 1);
        }
//отправка результата запроса в МДБ
        private async Task SendResultToWelranix()
        {
            JsonObject body = new JsonObject();
            body["id"] = int.Parse(id!);
            // The response goes as a serialized JSON string, not as a nested object.
            body["response"] = responseJson!.ToJsonString(jser);
            await Program.gwApi!.Query("MD_RESPONSE_SUCCESS", body, 1);
        }
//отправка ошибки в МДБ
        private async Task SendErrorToWelranix()
        {
            JsonObject body = new JsonObject();
            body["id"] = int.Parse(id!);
            // Reads the exception name and message that the catch in Process has just written into
            // responseJson.
            body["error_type"] = (string)responseJson!["exception"]!; //ошибка
            body["error_message"] = (string)responseJson!["message"]!; //сообщение об ошибке
    //так как не с чем сравнивать, то не важно, подписанный ответ или нет
            body["req_xml"] = fssRequest!.request != null ? fssRequest.request.OuterXml : "";
            // responseXml is null when the failure came before any reply was loaded, and an empty
            // string is sent then.
            body["resp_xml"] = fssRequest!.responseXml != null ? fssRequest!.responseXml.OuterXml : "";
            await Program.gwApi!.Query("MD_RESPONSE_ERROR", body, 1);
        }
    } //класс FssDoc

    public enum FssDocStatus
    {
        /// <summary>
        /// created is the default value, so a new FssDoc starts in it until a loader sets ready or
        /// loadError.
        /// </summary>
        created, ready, processing, done, error, loadError
    }
} /*namespace*/
