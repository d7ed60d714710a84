#!/usr/bin/env python3
"""Stand-in for Mining-Engine.ps1 (the KRig miner on an NVIDIA GPU): a simulated GPU whose readings follow the active
mode of mining-profiles.json, speaking the dashboard's file protocol in the app folder.
Usage: mining-engine.py <app folder> -UiPid <pid>"""
import datetime, json, os, sys, time, uuid

root, ui_pid = sys.argv[1], int(sys.argv[sys.argv.index("-UiPid") + 1])
status_file, request_file = os.path.join(root, "mining-status.json"), os.path.join(root, "mining-control-request.json")
session, started = str(uuid.uuid4()), time.time()
temperature, accepted, stale, rejected, active, status, cool_since = 45.0, 0, 0, 0, 0.0, "Mining", None
request_id, request_error = "", ""


def now():
    return datetime.datetime.utcnow().isoformat(timespec="milliseconds") + "Z"


def log(text):
    with open(os.path.join(root, "miner-runtime.log"), "a", encoding="utf-8") as f:
        f.write(datetime.datetime.now().strftime("%H:%M:%S") + " " + text + "\n")


def profile():
    with open(os.path.join(root, "mining-profiles.json"), encoding="utf-8-sig") as f:
        store = json.load(f)
    return store["Profiles"][store["ActiveSlot"]]


def alive(pid):
    try:
        os.kill(pid, 0)
        return True
    except OSError:
        return False


def write(record):
    temporary = status_file + ".tmp"
    with open(temporary, "w", encoding="utf-8") as f:
        json.dump(record, f)
    os.replace(temporary, status_file)
    with open(os.path.join(root, "telemetry.jsonl"), "a", encoding="utf-8") as f:
        f.write(json.dumps(record) + "\n")


mode = profile()
log("KRig stand-in started · session " + session + " · mode " + mode["Name"])
last = time.time()
while True:
    step, last = time.time() - last, time.time()
    if os.path.exists(request_file):
        try:
            with open(request_file, encoding="utf-8-sig") as f:
                request = json.load(f)
            os.remove(request_file)
        except (OSError, ValueError):
            request = {}
        if request.get("SessionId") == session and request.get("Action") == "stop":
            status = "Stopped"
        elif request.get("SessionId") == session and request.get("Action") == "apply-profile":
            request_id = request.get("RequestId", "")
            try:
                mode, request_error = profile(), ""
                log("Applied mode " + mode["Name"] + " · GPU limit " + str(mode["GpuPercent"]) + "%")
            except (OSError, ValueError, KeyError, IndexError) as error:
                request_error = "Could not read the mode: " + str(error)
    if not alive(ui_pid):
        status = "Stopped"
        log("Dashboard closed; stopping.")
    power_limit = mode["GpuPercent"] / 100.0
    mining = status in ("Mining",)
    target = 40 + (48 * power_limit if mining else 0)
    temperature += (target - temperature) * min(1.0, step / 20.0)
    if mining and temperature >= mode["PauseTemperature"]:
        status, cool_since = "Cooling", None
        log("GPU at %.0f °C: pausing until below %d °C" % (temperature, mode["ResumeTemperature"]))
    elif status == "Cooling" and temperature < mode["ResumeTemperature"]:
        cool_since = cool_since or time.time()
        if time.time() - cool_since >= 30:
            status = "Mining"
            log("GPU cooled to %.0f °C: resuming" % temperature)
    power = 320 * power_limit if mining else 35.0
    hashrate = 2.4 * power_limit if mining else 0.0
    if mining:
        active += step
        accepted += 1
        stale += 1 if accepted % 25 == 0 else 0
    stamp = now()
    record = {"Status": status, "Detail": "Mode " + mode["Name"] + " · simulated GPU" if status != "Cooling" else "Cooling down before resuming",
              "ControllerPid": os.getpid(), "SessionId": session, "UpdatedUtc": stamp, "HashUpdatedUtc": stamp, "HashrateTH": round(hashrate, 3),
              "MemoryTemperatureC": round(temperature + 8, 1), "EfficiencyGH": round(hashrate * 1000 / power, 2) if mining else 0,
              "Accepted": accepted, "Stale": stale, "Rejected": rejected, "ActiveSeconds": round(active, 1), "GpuName": "Simulated NVIDIA GPU",
              "PowerPercent": mode["GpuPercent"], "ProfileRequestId": request_id, "ProfileRequestError": request_error,
              "Telemetry": {"PowerW": round(power, 1), "TemperatureC": round(temperature, 1), "UtilizationPercent": 99 if mining else 0,
                            "CoreMHz": 1800 if mining else 300, "FanPercent": round(min(100, 30 + temperature - 40), 0), "MemoryMHz": 9500 if mining else 400}}
    write(record)
    if status == "Stopped":
        log("Mining stopped.")
        break
    time.sleep(2)
