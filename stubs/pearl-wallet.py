#!/usr/bin/env python3
"""Stand-in for the Pearl wallet program that PmcWalletEngine starts beside the app (as pearl-wallet.exe) and speaks
JSON-RPC to on loopback.

  pearl-wallet.py --datadir <wallet folder> --network mainnet|testnet2 --rpcport <port>
  pearl-wallet.py credit <network> <address> <amount in PRL>      (a tester pays an address on the stand-in network)

The wallet file <wallet folder>/<network>/wallet.db keeps its seed encrypted with the wallet password (PBKDF2 key,
HMAC-SHA256 keystream and tag); its addresses are public. The Pearl network is the ledger file $BELTEREL_LEDGER
(default ~/.local/share/belterel-stubs/ledger.json), shared with the explorer stand-in: every transaction is a block."""
import base64, hashlib, hmac, http.server, json, os, secrets, shutil, sys, time

LEDGER = os.environ.get("BELTEREL_LEDGER") or os.path.expanduser("~/.local/share/belterel-stubs/ledger.json")
CONSONANTS, VOWELS, ENDINGS = "bdfghklmnprstvwz", "aeio", "nrsx"


class RpcError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


def words(seed):
    return " ".join(CONSONANTS[b >> 4] + VOWELS[(b >> 2) & 3] + ENDINGS[b & 3] for b in seed)


def seed_from(text):
    text = text.strip().lower()
    if len(text) == 32 and all(c in "0123456789abcdef" for c in text):
        return bytes.fromhex(text)
    parts = text.split()
    if len(parts) != 16 or any(len(w) != 3 or w[0] not in CONSONANTS or w[1] not in VOWELS or w[2] not in ENDINGS for w in parts):
        return None
    return bytes(CONSONANTS.index(w[0]) << 4 | VOWELS.index(w[1]) << 2 | ENDINGS.index(w[2]) for w in parts)


def address(seed, network, index):
    return ("prl1q" if network == "mainnet" else "tprl1q") + hashlib.sha256(seed + network.encode() + index.to_bytes(4, "big")).hexdigest()[:38]


def crypt(key, data):
    stream = b"".join(hmac.new(key, i.to_bytes(4, "big"), hashlib.sha256).digest() for i in range(len(data) // 32 + 1))
    return bytes(a ^ b for a, b in zip(data, stream))


def load_ledger():
    try:
        with open(LEDGER, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return {}


def save_ledger(ledger):
    os.makedirs(os.path.dirname(LEDGER), exist_ok=True)
    with open(LEDGER + ".tmp", "w", encoding="utf-8") as f:
        json.dump(ledger, f, indent=1)
    os.replace(LEDGER + ".tmp", LEDGER)


def add_transaction(network, sender, recipient, atoms, fee):
    ledger = load_ledger()
    chain = ledger.setdefault(network, [])
    tx = {"txid": secrets.token_hex(32), "from": sender, "to": recipient, "amount": atoms, "fee": fee, "height": len(chain) + 1, "time": int(time.time())}
    chain.append(tx)
    save_ledger(ledger)
    return tx


class Wallet:
    def __init__(self, datadir, network):
        self.network, self.path, self.seed, self.until = network, os.path.join(datadir, network, "wallet.db"), None, None

    def read(self):
        if not os.path.exists(self.path):
            raise RpcError(-18, "No wallet file. Create or restore a wallet first.")
        with open(self.path, encoding="utf-8") as f:
            return json.load(f)

    def write(self, data):
        os.makedirs(os.path.dirname(self.path), exist_ok=True)
        with open(self.path + ".tmp", "w", encoding="utf-8") as f:
            json.dump(data, f)
        os.replace(self.path + ".tmp", self.path)

    def decrypt(self, data, password):
        key = hashlib.pbkdf2_hmac("sha256", str(password).encode(), base64.b64decode(data["salt"]), 100000)
        secret = base64.b64decode(data["secret"])
        if not hmac.compare_digest(hmac.new(key, secret, hashlib.sha256).hexdigest(), data["tag"]):
            raise RpcError(-14, "Error: The wallet passphrase entered was incorrect.")
        return crypt(key, secret)

    def store(self, seed, password, addresses):
        if len(str(password)) < 12:
            raise RpcError(-8, "Use a wallet password of at least 12 characters.")
        salt = os.urandom(16)
        key = hashlib.pbkdf2_hmac("sha256", str(password).encode(), salt, 100000)
        secret = crypt(key, seed)
        self.write({"version": 1, "network": self.network, "salt": base64.b64encode(salt).decode(), "secret": base64.b64encode(secret).decode(),
                    "tag": hmac.new(key, secret, hashlib.sha256).hexdigest(), "addresses": addresses})
        self.seed = seed

    def create(self, password, seed):
        if os.path.exists(self.path):
            raise RpcError(-4, "A wallet already exists here.")
        self.store(seed, password, [address(seed, self.network, 0)])

    def balances(self, mine):
        confirmed, inputs, rows = 0, 0, []
        for tx in load_ledger().get(self.network, []):
            incoming, outgoing = tx["to"] in mine, tx["from"] in mine
            if not (incoming or outgoing):
                continue
            amount = (tx["amount"] if incoming else 0) - ((tx["amount"] + tx["fee"]) if outgoing else 0)
            confirmed += amount
            inputs += 1 if incoming else 0
            rows.append({"block_height": tx["height"], "tx_hash": tx["txid"], "addresses": [{"address": tx["to"] if incoming else tx["from"]}],
                         "output_index": 0, "amount": amount, "asset_amount": 0, "asset_name": "PRL", "tx_fee": tx["fee"] if outgoing else 0,
                         "fee_method": "rate", "created_at": tx["time"], "covert_preview": None})
        return confirmed, inputs, rows

    def call(self, method, params):
        if method == "createwallet":
            seed = os.urandom(16)
            self.create(params[0], seed)
            return {"mnemonic": words(seed)}
        if method == "restorewallet":
            seed = seed_from(params[1])
            if seed is None:
                raise RpcError(-8, "Enter the 16-word recovery phrase or the 32-character hex seed.")
            self.create(params[0], seed)
            return {}
        data = self.read()
        if method == "walletpassphrase":
            self.seed, self.until = self.decrypt(data, params[0]), time.time() + float(params[1]) if len(params) > 1 and float(params[1]) > 0 else None
            return None
        if method == "walletlock":
            self.seed = None
            return None
        if method == "walletpassphrasechange":
            self.store(self.decrypt(data, params[0]), params[1], data["addresses"])
            return None
        mine = set(data["addresses"])
        if method == "getwalletinfo":
            balance, inputs, rows = self.balances(mine)
            return {"balance": balance, "confirmed_balance": balance, "inputs": inputs, "receive_address": data["addresses"][-1],
                    "address_rows": [], "output_units": rows, "refunds": []}
        if method == "getaddressinfo":
            return {"address": params[0], "ismine": params[0] in mine}
        if method == "listtransactions":
            return self.balances(mine)[2][-int(params[1] if len(params) > 1 else 10):]
        if method == "backupwallet":
            shutil.copyfile(self.path, params[0])
            return None
        if self.until is not None and time.time() > self.until:
            self.seed = None
        if self.seed is None:
            raise RpcError(-13, "Error: Please enter the wallet passphrase with walletpassphrase first.")
        if method == "getnewaddress":
            data["addresses"].append(address(self.seed, self.network, len(data["addresses"])))
            self.write(data)
            return data["addresses"][-1]
        if method == "sendtoaddress":
            to, atoms, rate = params[0], round(float(params[1]) * 1e8), float(params[2])
            prefix = "prl1" if self.network == "mainnet" else "tprl1"
            if not to.startswith(prefix) or len(to) < 25:
                raise RpcError(-5, "Invalid Pearl address for this network.")
            fee = max(1, round(rate * 0.25 * 1e8))
            if atoms <= 0 or atoms + fee > self.balances(mine)[0]:
                raise RpcError(-6, "Insufficient funds.")
            return add_transaction(self.network, data["addresses"][-1], to, atoms, fee)["txid"]
        raise RpcError(-32601, "Method not found: " + method)


def serve(datadir, network, port):
    wallet = Wallet(datadir, network)

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_POST(self):
            request = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
            try:
                reply = {"result": wallet.call(request["method"], request.get("params") or []), "error": None, "id": request.get("id")}
            except RpcError as error:
                reply = {"result": None, "error": {"code": error.code, "message": str(error)}, "id": request.get("id")}
            body = json.dumps(reply).encode()
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, *args):
            pass

    http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    args = sys.argv[1:]
    if args and args[0] == "credit":
        print(add_transaction(args[1], "coinbase", args[2], round(float(args[3]) * 1e8), 0)["txid"])
    else:
        serve(args[args.index("--datadir") + 1], args[args.index("--network") + 1], int(args[args.index("--rpcport") + 1]))
