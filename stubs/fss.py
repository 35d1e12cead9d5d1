#!/usr/bin/env python3
"""Stand-in for the FSS ELN SOAP service, which cannot be had here.

Takes the agent's SOAP requests by POST on 127.0.0.1 and answers in the shape that FSSRequest
and its subclasses read. It keeps a registry per ogrn in a JSON file:
  {"lastNumber": 900000000000,
   "ogrn": {"<ogrn>": {"issued": ["900000000001", ...],
                       "rows": {"<lnCode>": {"lnState": "010", "snils": ..., "treatPeriods": [...],
                                             "lnResult": {...}, ...}}}}}
It has no GOST code: it checks that a request carries a ds:Signature in a wsse:Security header,
not the signature itself, and it refuses encrypted requests.
"""
import argparse
import hashlib
import json
import re
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"
DS = "http://www.w3.org/2000/09/xmldsig#"
XENC = "http://www.w3.org/2001/04/xmlenc#"
ELN = "http://www.fss.ru/integration/types/eln/v01"
MO = "http://www.fss.ru/integration/types/eln/mo/v01"
for prefix, uri in (("soapenv", SOAP), ("eln", ELN), ("elnMo", MO)):
    ET.register_namespace(prefix, uri)


class Fault(Exception):
    pass


class FssError(Exception):
    pass


def local(tag):
    return tag.rsplit("}", 1)[-1]


def leaves(element):
    return {local(c.tag): c.text for c in element if len(c) == 0}


def required(request, *names):
    values = [(request.findtext("{%s}%s" % (MO, n)) or "").strip() for n in names]
    missing = [n for n, v in zip(names, values) if not v]
    if missing:
        raise FssError("Не заполнено поле " + ", ".join(missing))
    return values


def sub(parent, ns, name, text=None):
    element = ET.SubElement(parent, "{%s}%s" % (ns, name))
    if text is not None:
        element.text = str(text)
    return element


def sub_dict(parent, ns, values):
    for name, text in values.items():
        if isinstance(text, (str, type(None))):
            sub(parent, ns, name, text)


class Fss:
    operations = ("getNewLNNum", "getNewLNNumRange", "getExistingLNNumRange", "prParseFilelnlpu",
                  "getLNListBySnils", "getLNListByDate", "getLNData", "disableLn")

    def __init__(self, state_path):
        self.state_path = state_path

    def registry(self, ogrn):
        return self.state["ogrn"].setdefault(ogrn, {"issued": [], "rows": {}})

    def new_numbers(self, ogrn, count):
        numbers = []
        for _ in range(count):
            self.state["lastNumber"] += 1
            numbers.append("%012d" % self.state["lastNumber"])
        self.registry(ogrn)["issued"].extend(numbers)
        return numbers

    def find_row(self, ogrn, ln_code):
        row = self.registry(ogrn)["rows"].get(ln_code)
        if row is None:
            raise FssError("ЭЛН № %s не найден" % ln_code)
        return row

    def getNewLNNum(self, request, answer):
        ogrn, = required(request, "ogrn")
        sub(answer, MO, "data", self.new_numbers(ogrn, 1)[0])

    def getNewLNNumRange(self, request, answer):
        ogrn, count = required(request, "ogrn", "cntLnNumbers")
        if not count.isdigit() or int(count) < 1:
            raise FssError("Неверное количество номеров: " + count)
        data = sub(answer, MO, "data")
        for number in self.new_numbers(ogrn, int(count)):
            sub(data, ELN, "lnCode", number)

    def getExistingLNNumRange(self, request, answer):
        ogrn, = required(request, "ogrn")
        registry = self.registry(ogrn)
        data = sub(answer, MO, "data")
        for number in registry["issued"]:
            if number not in registry["rows"]:
                sub(data, ELN, "lnCode", number)

    def prParseFilelnlpu(self, request, answer):
        ogrn, = required(request, "ogrn")
        element = request.find("{%s}pXmlFile/{%s}rowset/{%s}row" % (MO, MO, MO))
        if element is None:
            raise FssError("Не заполнено поле pXmlFile")
        ln_code, = required(element, "lnCode")
        info = sub(sub(sub(answer, ELN, "data"), ELN, "outRowset"), ELN, "infoRow")
        sub(info, ELN, "rowNo", 1)
        sub(info, ELN, "lnCode", ln_code)
        registry = self.registry(ogrn)
        if ln_code not in registry["issued"]:
            message = "Номер ЭЛН %s не выдавался ОГРН %s" % (ln_code, ogrn)
            error = sub(sub(info, ELN, "errors"), ELN, "error")
            sub(error, ELN, "errCode", "LN_NOT_ISSUED")
            sub(error, ELN, "errMess", message)
            raise FssError(message)
        row = leaves(element)
        periods = element.find("{%s}treatPeriods" % MO)
        row["treatPeriods"] = [dict(leaves(p), treatPeriod=leaves(p.find("{%s}treatPeriod" % ELN)))
                               for p in (periods if periods is not None else [])]
        result = element.find("{%s}lnResult" % MO)
        if result is not None:
            row["lnResult"] = leaves(result)
        row["lnState"] = "030" if result is not None else "020" if ln_code in registry["rows"] else "010"
        row["lpuOgrn"] = ogrn
        registry["rows"][ln_code] = row
        sub(info, ELN, "lnState", row["lnState"])
        sub(info, ELN, "lnHash", hashlib.md5(json.dumps(row, sort_keys=True).encode("utf-8")).hexdigest())

    def getLNListBySnils(self, request, answer):
        required(request, "ogrn")
        snils, = required(request, "snils")
        for ogrn, registry in self.state["ogrn"].items():
            for ln_code, row in registry["rows"].items():
                if re.sub(r"\D", "", row.get("snils") or "") == re.sub(r"\D", "", snils):
                    found = sub(answer, MO, "rowLNbySnils")
                    sub_dict(found, MO, {"lnCode": ln_code, "lnDate": row.get("lnDate"),
                                         "lnState": row["lnState"], "lpuOgrn": ogrn})

    def getLNListByDate(self, request, answer):
        ogrn, date = required(request, "ogrn", "date")
        for ln_code, row in self.registry(ogrn)["rows"].items():
            if row.get("lnDate") == date:
                found = sub(answer, MO, "rowLNbyDate")
                sub_dict(found, MO, {"lnCode": ln_code, "lnState": row["lnState"], "snils": row.get("snils")})

    def getLNData(self, request, answer):
        ogrn, ln_code, snils = required(request, "ogrn", "lnCode", "snils")
        row = self.find_row(ogrn, ln_code)
        if row.get("snils") != snils:
            raise FssError("СНИЛС не совпадает с ЭЛН № " + ln_code)
        found = sub(answer, MO, "responseRow")
        sub_dict(found, MO, row)
        if "lnResult" in row:
            sub_dict(sub(found, MO, "lnResult"), ELN, row["lnResult"])
        periods = sub(found, MO, "treatPeriods")
        for period in row["treatPeriods"]:
            full = sub(periods, MO, "treatFullPeriod")
            sub_dict(full, ELN, period)
            sub_dict(sub(full, ELN, "treatPeriod"), ELN, period["treatPeriod"])

    def disableLn(self, request, answer):
        ogrn, ln_code, snils = required(request, "ogrn", "lnCode", "snils")
        row = self.find_row(ogrn, ln_code)
        if row.get("snils") != snils:
            raise FssError("СНИЛС не совпадает с ЭЛН № " + ln_code)
        row["lnState"] = "090"

    def handle(self, text):
        try:
            envelope = ET.fromstring(text)
        except ET.ParseError as e:
            raise Fault("Запрос не разобран: %s" % e)
        if envelope.find(".//{%s}EncryptedData" % XENC) is not None:
            raise Fault("Стенд ФСС принимает только незашифрованные запросы: выключите шифрование в настройках")
        if envelope.find("{%s}Header/{%s}Security/{%s}Signature" % (SOAP, WSSE, DS)) is None:
            raise Fault("Запрос не подписан: нет ds:Signature в заголовке wsse:Security")
        body = envelope.find("{%s}Body" % SOAP)
        request = body[0] if body is not None and len(body) else None
        operation = local(request.tag)[:-len("Request")] if request is not None else ""
        if operation not in self.operations:
            raise Fault("Неизвестная операция: %s" % (local(request.tag) if request is not None else "нет тела"))
        self.state = self.load()
        response = ET.Element("{%s}Envelope" % SOAP)
        answer = sub(sub(response, SOAP, "Body"), MO, operation + "Response")
        status = sub(answer, ELN, "status", 1)
        try:
            getattr(self, operation)(request, answer)
            self.save()
        except FssError as e:
            status.text = "0"
            sub(answer, ELN, "mess", e)
        return ET.tostring(response, encoding="utf-8", xml_declaration=True)

    def load(self):
        try:
            with open(self.state_path, encoding="utf-8") as f:
                state = json.load(f)
        except FileNotFoundError:
            state = {}
        state.setdefault("lastNumber", 900000000000)
        state.setdefault("ogrn", {})
        return state

    def save(self):
        with open(self.state_path, "w", encoding="utf-8") as f:
            json.dump(self.state, f, ensure_ascii=False, indent=1)


def make_handler(fss):
    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            text = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            try:
                code, data = 200, fss.handle(text)
            except Fault as e:
                response = ET.Element("{%s}Envelope" % SOAP)
                fault = sub(sub(response, SOAP, "Body"), SOAP, "Fault")
                ET.SubElement(fault, "faultcode").text = "soapenv:Client"
                ET.SubElement(fault, "faultstring").text = str(e)
                code, data = 500, ET.tostring(response, encoding="utf-8", xml_declaration=True)
            self.send_response(code)
            self.send_header("Content-Type", "text/xml; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Стенд сервиса ЭЛН ФСС")
    parser.add_argument("port", type=int)
    parser.add_argument("state", help="JSON-файл состояния (реестр по ОГРН)")
    args = parser.parse_args()
    HTTPServer(("127.0.0.1", args.port), make_handler(Fss(args.state))).serve_forever()


if __name__ == "__main__":
    main()
