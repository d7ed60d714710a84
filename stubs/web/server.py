#!/usr/bin/env python3
"""Stand-in for the web services Belterel calls, one HTTPS server on 127.0.0.1:443 (setup.sh maps the hosts here):
  pool.kryptex.com                  miner balance, workers, payout stats, payout settings (read and saved), pool limits
  blockbook[.testnet].pearlresearch.ai  fee estimates
  explorer.pearlresearch.ai         balances, activity and transactions from the wallet stand-in's ledger
  pro-api.coinmarketcap.com         Pearl quotes, for the API keys listed in market.json
  belterel.com                      an update manifest signed with this stand-in's own key (the app must refuse it)
  reports.example                   stores bug reports and confirms their id
State: JSON files in $BELTEREL_STUBS_STATE (default ~/.local/share/belterel-stubs), made with defaults on first use;
the tester edits them and the server updates them."""
import base64, datetime, http.server, json, os, re, ssl, subprocess, sys, urllib.parse

STATE = os.environ.get("BELTEREL_STUBS_STATE") or os.path.expanduser("~/.local/share/belterel-stubs")
LEDGER = os.environ.get("BELTEREL_LEDGER") or os.path.join(STATE, "ledger.json")
DEFAULTS = {
    "kryptex.json": {"minpay": 0.5, "maxpay": 1000, "miners": {}},
    "fees.json": {"mainnet": {"1": 0.0003, "10": 0.0001, "25": 0.00002}, "testnet2": {"1": 0.0001, "10": 0.00005, "25": 0.00001}},
    "market.json": {"keys": ["belterel-test-key-0123456789"], "usd_price": 0.42, "rates": {"USD": 1, "GBP": 0.79, "EUR": 0.92, "UAH": 41.5, "PLN": 3.95,
                    "CAD": 1.37, "AUD": 1.52, "CHF": 0.88, "JPY": 151, "INR": 83.4}},
}
NEW_MINER = {"threshold": 1.0, "ip_address": "203.0.113.7", "name": "rig-1", "confirmed": 0.75, "unconfirmed": 0.12, "paid": 3.5, "week": 1.2, "month": 4.9,
             "workers": [{"status": "online", "avg_hashrate_30m": 2.1e12}]}


def load(name):
    path = os.path.join(STATE, name)
    if not os.path.exists(path):
        save(name, DEFAULTS.get(name, {}))
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(name, data):
    os.makedirs(STATE, exist_ok=True)
    with open(os.path.join(STATE, name), "w", encoding="utf-8") as f:
        json.dump(data, f, indent=1)


def ledger(network):
    try:
        with open(LEDGER, encoding="utf-8") as f:
            return json.load(f).get(network, [])
    except (OSError, ValueError):
        return []


def miner(address):
    state = load("kryptex.json")
    if address not in state["miners"]:
        state["miners"][address] = dict(NEW_MINER)
        save("kryptex.json", state)
    return state, state["miners"][address]


def kryptex(method, path, body):
    parts = path.strip("/").split("/")
    if parts[:4] == ["prl", "api", "v1", "pool"]:
        state = load("kryptex.json")
        return 200, {"minpay": state["minpay"], "maxpay": state["maxpay"]}
    address = urllib.parse.unquote(parts[5]) if len(parts) > 5 else ""
    if not re.match("^prl1[a-z0-9]{20,100}$", address):
        return 404, {"error": "unknown miner"}
    state, account = miner(address)
    if parts[3:5] == ["miner", "balance"]:
        return 200, {"confirmed": account["confirmed"], "unconfirmed": account["unconfirmed"], "threshold": account["threshold"],
                     "reached_pct": min(100, round(account["confirmed"] / account["threshold"] * 100, 2))}
    if parts[2:5] == ["v3", "miner", "workers"]:
        return 200, {"results": account["workers"]}
    if parts[3:5] == ["miner", "payouts"]:
        return 200, {"paid": account["paid"], "reward": {"week": account["week"], "month": account["month"]}}
    if parts[3:5] == ["miner", "settings"] and method == "GET":
        return 200, {"threshold": account["threshold"], "ip_address": account["ip_address"], "name": account["name"]}
    if parts[3:5] == ["miner", "settings"] and method == "POST":
        request = json.loads(body or "{}")
        if request.get("ip_address") != account["ip_address"]:
            return 403, {"error": "The IP address is not the worker's."}
        threshold = float(request.get("threshold", 0))
        if not state["minpay"] <= threshold <= state["maxpay"]:
            return 400, {"error": "Threshold out of range."}
        account["threshold"] = threshold
        save("kryptex.json", state)
        return 200, {}
    return 404, {"error": "not found"}


def explorer(path, query):
    network = "mainnet" if query.get("network", ["mainnet"])[0] == "mainnet" else "testnet2"
    chain, parts = ledger(network), path.strip("/").split("/")
    if parts[:2] == ["api", "addresses"] and len(parts) == 4:
        address = urllib.parse.unquote(parts[2])
        mine = [tx for tx in chain if address in (tx["to"], tx["from"])]
        if parts[3] == "balances":
            return 200, {"data": {"balance": sum(tx["amount"] if tx["to"] == address else -tx["amount"] - tx["fee"] for tx in mine)}}
        if parts[3] == "activities":
            return 200, {"data": [{"tx_hash": tx["txid"], "status": "CONFIRMED"} for tx in reversed(mine)][:int(query.get("limit", ["20"])[0])]}
    if parts[:2] == ["api", "txs"] and len(parts) == 3:
        for tx in chain:
            if tx["txid"] == parts[2]:
                return 200, {"data": {"burn_amount": tx["amount"], "timestamp": tx["time"], "height": tx["height"]}}
    return 404, {"error": "not found"}


def coinmarketcap(query, key):
    market = load("market.json")
    if key not in market["keys"]:
        return 401, {"status": {"error_code": 1001, "error_message": "This API Key is invalid."}}
    currency = query.get("convert", ["USD"])[0]
    if currency not in market["rates"]:
        return 400, {"status": {"error_code": 400, "error_message": "Invalid value for \"convert\"."}}
    stamp = datetime.datetime.utcnow().isoformat(timespec="milliseconds") + "Z"
    return 200, {"status": {"error_code": 0, "error_message": None},
                 "data": {"PRL": {"symbol": "PRL", "quote": {currency: {"price": round(market["usd_price"] * market["rates"][currency], 8), "last_updated": stamp}}}}}


def manifest():
    payload = json.dumps({"Version": "99.0.0", "Url": "https://belterel.com/download/Belterel-Setup-99.0.0.exe", "Sha256": "0" * 64, "Size": 4096}).encode()
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(STATE, "update-key.pem")], input=payload, capture_output=True, check=True).stdout
    return 200, {"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}


def bug_report(body):
    report = json.loads(body)
    if not re.match("^[0-9a-f]{32}$", report.get("id", "")) or not report.get("whatHappened"):
        return 400, {"ok": False}
    folder = os.path.join(STATE, "bug-reports")
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, report["id"] + ".json"), "w", encoding="utf-8") as f:
        json.dump(report, f)
    return 200, {"ok": True, "id": report["id"]}


class Handler(http.server.BaseHTTPRequestHandler):
    def route(self, method):
        host = (self.headers.get("Host") or "").split(":")[0]
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode() if method == "POST" else ""
        if host == "pool.kryptex.com":
            return kryptex(method, url.path, body)
        if host.startswith("blockbook.") and url.path.startswith("/api/v1/estimatefee/"):
            fees = load("fees.json")["testnet2" if ".testnet." in host else "mainnet"]
            return 200, {"result": "%.8f" % fees.get(url.path.rsplit("/", 1)[1], -1)}
        if host == "explorer.pearlresearch.ai":
            return explorer(url.path, query)
        if host == "pro-api.coinmarketcap.com" and url.path == "/v1/cryptocurrency/quotes/latest":
            return coinmarketcap(query, self.headers.get("X-CMC_PRO_API_KEY"))
        if host == "belterel.com" and url.path == "/updates/latest.json":
            return manifest()
        if host == "reports.example" and url.path == "/api/bug-report.php" and method == "POST":
            return bug_report(body)
        return 404, {"error": "not found"}

    def answer(self, method):
        status, reply = self.route(method)
        data = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "server.pem"), os.path.join(STATE, "server-key.pem"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
