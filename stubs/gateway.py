#!/usr/bin/env python3
"""Stand-in for the Welranix gateway (HTTP JSON), which cannot be had here.

Serves POST /<project>/auth/password and POST /<project>/queries/exec on 127.0.0.1 as the agent's
GatewayApi calls them. Its state is a JSON file, read on every call and written back on changes:
  {"tokens": [...issued tokens...],
   "requests": [{"ID": 1, "REQUEST_NAME": "getNewLNNum", "SEND": "1", "SIGN": null,
                 "PARAMS": {"ogrn": "..."}, "XML": null}, ...]}
Requests are queued by editing that file; the agent's answers are stored on each request
(signedXml, response, ERROR_TYPE, ERROR_MESSAGE, reqXml, respXml).
"""
import argparse
import json
import secrets
from http.server import BaseHTTPRequestHandler, HTTPServer

COLUMNS = ["ID", "REQUEST_NAME", "SEND", "SIGN", "ERROR_TYPE", "ERROR_MESSAGE", "PARAMS", "XML"]


class GatewayError(Exception):
    def __init__(self, exception, message):
        super().__init__(message)
        self.exception = exception


def version_tuple(text):
    return tuple(int(part) for part in str(text).split(".") if part.isdigit())


class Gateway:
    def __init__(self, args):
        self.args = args

    def load(self):
        try:
            with open(self.args.state, encoding="utf-8") as f:
                state = json.load(f)
        except FileNotFoundError:
            state = {}
        state.setdefault("tokens", [])
        state.setdefault("requests", [])
        return state

    def save(self, state):
        with open(self.args.state, "w", encoding="utf-8") as f:
            json.dump(state, f, ensure_ascii=False, indent=1)

    def auth(self, body, token):
        if body.get("login") != self.args.login or body.get("password") != self.args.password:
            raise GatewayError("InvalidLogin", "Неверный логин или пароль")
        state = self.load()
        token = secrets.token_hex(16)
        state["tokens"].append(token)
        self.save(state)
        return {"token": token}

    def exec(self, body, token):
        state = self.load()
        if token not in state["tokens"]:
            raise GatewayError("InvalidToken", "Токен недействителен, войдите снова")
        name = body.get("queryName")
        params = body.get("params") or {}
        if name == "MD_GET_SIGN_LIST":
            waiting = [r for r in state["requests"] if "response" not in r and "signedXml" not in r]
            rows = [[self.cell(r, c) for c in COLUMNS] for r in waiting[:body.get("count", 1)]]
            return self.result("result", "CURSOR", {"columns": [[c] for c in COLUMNS], "list": rows})
        if name == "MD_AGENT_CHECK_VERSION":
            newer = version_tuple(self.args.version) > version_tuple(params.get("VERSION_NOM", ""))
            return self.result("RESULT", "VARCHAR", self.args.update_url if newer else None)
        answers = {"MD_RESPONSE_SIGN": {"xml": "signedXml"},
                   "MD_RESPONSE_SUCCESS": {"response": "response"},
                   "MD_RESPONSE_ERROR": {"error_type": "ERROR_TYPE", "error_message": "ERROR_MESSAGE",
                                         "req_xml": "reqXml", "resp_xml": "respXml"}}
        if name not in answers:
            raise GatewayError("UnknownQuery", "Неизвестный запрос " + str(name))
        request = next((r for r in state["requests"] if r.get("ID") == params.get("id")), None)
        if request is None:
            raise GatewayError("NotFound", "Нет запроса с id " + str(params.get("id")))
        for param, field in answers[name].items():
            request[field] = params.get(param)
        self.save(state)
        return {"results": []}

    @staticmethod
    def cell(request, column):
        value = request.get(column)
        if column == "PARAMS" and not isinstance(value, str):
            return json.dumps(value, ensure_ascii=False)
        return value

    @staticmethod
    def result(name, type, value):
        return {"results": [{"paramName": name, "type": type, "value": value}]}


def make_handler(gateway):
    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            routes = {"/" + gateway.args.project + "/auth/password": gateway.auth,
                      "/" + gateway.args.project + "/queries/exec": gateway.exec}
            auth = self.headers.get("Authorization", "")
            token = auth[len("Bearer "):] if auth.startswith("Bearer ") else None
            try:
                route = routes.get(self.path)
                if route is None:
                    raise GatewayError("NotFound", "Нет такого адреса: " + self.path)
                length = int(self.headers.get("Content-Length", 0))
                body = json.loads(self.rfile.read(length) or b"{}")
                code, answer = 200, route(body, token)
            except GatewayError as e:
                code, answer = 400, {"exception": e.exception, "message": str(e)}
            except (ValueError, AttributeError) as e:
                code, answer = 400, {"exception": "BadRequest", "message": str(e)}
            data = json.dumps(answer, ensure_ascii=False).encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Стенд шлюза Welranix")
    parser.add_argument("port", type=int)
    parser.add_argument("state", help="JSON-файл состояния (очередь запросов)")
    parser.add_argument("--project", default="eln")
    parser.add_argument("--login", default="agent")
    parser.add_argument("--password", default="agent")
    parser.add_argument("--version", default="1.0.1", help="новейшая версия агента")
    parser.add_argument("--update-url", default="http://127.0.0.1/fssagent-setup.exe")
    args = parser.parse_args()
    HTTPServer(("127.0.0.1", args.port), make_handler(Gateway(args))).serve_forever()


if __name__ == "__main__":
    main()
