#!/usr/bin/env python3
"""A plain stand-in for the maker's website (sign-in, billing and analysis), for running the app here.

One server on 127.0.0.1, Python 3 standard library only, state in memory. It answers the routes the
app calls and works out every answer from what it is sent: the
analysis reads the uploaded scan zip and derives its findings from the collector's files.
Payment is not possible here: accounts stay on the free plan. Only the test call POST /__test__/plan
changes an account's plan.

    python3 stubs/site.py --port 8765 [--log FILE] [--min-version 3.0.0]
                          [--offer-update FILE [--offer-version 3.1.0]] [--parent-pid PID]
"""
import argparse, hashlib, html, io, json, os, re, secrets, threading, time, traceback, uuid, zipfile
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

PLANS = {
    "free": {"analysesPerMonth": 3},
    "fixPass": {"name": "Fix Pass", "price": 9.99, "durationDays": 7, "pcLimit": 1, "analyses": 30},
    "pro": {"name": "Pro", "monthly": 7.99, "annual": 59.99, "analysesPerMonth": 30, "pcLimit": 3},
}
PLANS["pro"]["annualSavings"] = "%d%%" % round(100 * (1 - PLANS["pro"]["annual"] / (12 * PLANS["pro"]["monthly"])))
LABELS = {"free": "Free", "fixPass": "Fix Pass", "pro": "Pro"}
FREE_PC_SCANS, MAX_BYTES, CODE_LIFE, POLL_INTERVAL = 3, 50 * 1024 * 1024, 600, 3
AREAS = [("windows", "Windows version"), ("crashes", "Crashes and blue screens"), ("appcrashes", "Apps that stopped working"),
         ("eventlog", "Windows error logs"), ("drivers", "Drivers and devices"), ("diskhealth", "Disk health"),
         ("storage", "Storage space"), ("startup", "Startup apps"), ("security", "Security settings"), ("network", "Network"),
         ("memory", "Memory and performance"), ("services", "Windows services"), ("updates", "Windows Update")]
# Words of the person's issue text that tie a finding to it, by topic (matched at a word start).
TOPICS = {
    "performance": r"slow|sluggish|lag|freez|hang|performance|speed|takes (?:forever|ages|long)|start ?up|boot",
    "stability": r"crash|blue ?screen|bsod|restart|reboot|shut(?:s|ting)? ?down|turns? off|freez|stop error",
    "storage": r"disk|drive|space|storage|full|ssd|hdd",
    "network": r"wi-?fi|internet|network|connect|online|offline|ethernet|router",
    "security": r"virus|malware|antivirus|security|hack|firewall|defender|ransom",
    "update": r"update|upgrade",
    "drivers": r"driver|device|printer|sound|audio|bluetooth|usb|mouse|keyboard|camera|webcam|display|monitor",
    "apps": r"apps?\b|program|not responding|closes|won't open",
    "memory": r"memory|ram\b|slow",
}

ARGS = None
LOCK = threading.Lock()
S = {"accounts": {}, "tokens": {}, "devices": {}, "codes": {}, "free": {}, "uploads": {}, "analyses": {},
     "received": {"fix-result": [], "crash-report": []}}
UPDATE = {}


class Fail(Exception):
    def __init__(self, status, code, message, **extra):
        Exception.__init__(self, message)
        self.status, self.body = status, dict(error=code, message=message, **extra)


def now():
    return datetime.now(timezone.utc)


def iso(dt):
    return dt.astimezone(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ") if dt else None


def month_start(dt=None):
    dt = dt or now()
    return dt.replace(day=1, hour=0, minute=0, second=0, microsecond=0)


def next_month():
    m = month_start()
    return m.replace(year=m.year + (m.month == 12), month=m.month % 12 + 1)


def site():
    return "http://127.0.0.1:%d" % ARGS.port


# ---------------------------------------------------------------- accounts, devices, tokens

def plan_of(acct):
    """The plan in force: a Fix Pass that has run out is the free plan again."""
    if acct["plan"] == "fixPass" and acct["planEnds"] <= now():
        return "free"
    return acct["plan"]


def account_devices(email):
    return sorted((d for d in S["devices"].values() if d["email"] == email), key=lambda d: d["linkedAt"])


def paid_here(acct, device_id):
    """Paid plan, and this device is among the first pcLimit linked ones (an unbound token takes a free slot)."""
    p = plan_of(acct)
    if p == "free":
        return False
    ids = [d["id"] for d in account_devices(acct["email"])]
    return ids.index(device_id) < PLANS[p]["pcLimit"] if device_id in ids else len(ids) < PLANS[p]["pcLimit"]


def scans_used_limit(acct):
    p = plan_of(acct)
    since = acct["planSince"] if p == "fixPass" else month_start()
    used = sum(1 for a in S["analyses"].values() if a["email"] == acct["email"] and a["counted"] and a["at"] >= since)
    limit = PLANS[p]["analyses"] if p == "fixPass" else PLANS[p]["analysesPerMonth"]
    return used, limit


def free_key(device_hash):
    return (device_hash or "", month_start().strftime("%Y-%m"))


def me_fields(acct, tok):
    p = plan_of(acct)
    used, limit = scans_used_limit(acct)
    return {"signedIn": True, "email": acct["email"], "name": acct["name"], "plan": LABELS[p], "effectivePlan": p,
            "paidFeaturesOnThisPc": paid_here(acct, tok["device"]), "scansLeft": max(0, limit - used), "scansLimit": limit,
            "scansUsed": used, "devicesUsed": len(account_devices(acct["email"])),
            "devicesLimit": PLANS[p].get("pcLimit"), "passExpiresAt": iso(acct["planEnds"]) if p == "fixPass" else None,
            "renewsAt": iso(acct["planEnds"]) if p == "pro" else None, "cancelsAtPeriodEnd": False,
            "scansResetAt": iso(acct["planEnds"] if p == "fixPass" else next_month())}


def me_signed_out(device_hash):
    used = S["free"].get(free_key(device_hash), 0)
    return {"signedIn": False, "email": None, "name": None, "plan": "Free", "effectivePlan": "free",
            "paidFeaturesOnThisPc": False, "scansLeft": max(0, FREE_PC_SCANS - used), "scansLimit": FREE_PC_SCANS,
            "scansUsed": used, "devicesUsed": 0, "devicesLimit": None, "passExpiresAt": None, "renewsAt": None,
            "cancelsAtPeriodEnd": False, "scansResetAt": iso(next_month())}


def token_of(req, required=True):
    auth = req.headers.get("Authorization") or ""
    if not auth.startswith("Bearer "):
        if required:
            raise Fail(401, "unauthorized", "Please sign in first.")
        return None
    tok = S["tokens"].get(auth[7:].strip())
    if not tok or tok["ended"]:
        raise Fail(401, "token_ended", "Your sign-in on this PC has ended. Please sign in again.")
    return tok


def bind(tok, device_hash, device_name=None):
    """A token belongs to the device that first uses it for a scan; that device joins the account's PCs."""
    if tok["device"] is None and device_hash:
        d = next((d for d in account_devices(tok["email"]) if d["hash"] == device_hash), None)
        if d is None:
            d = {"id": "pc_" + secrets.token_hex(6), "email": tok["email"], "hash": device_hash, "name": "Windows PC",
                 "linkedAt": now(), "seen": now()}
            S["devices"][d["id"]] = d
        tok["device"] = d["id"]
    d = S["devices"].get(tok["device"])
    if d:
        d["seen"] = now()
        if device_name:
            d["name"] = str(device_name)[:60]


def check_allowance(tok, device_hash):
    if tok:
        acct = S["accounts"][tok["email"]]
        used, limit = scans_used_limit(acct)
        if used >= limit:
            raise Fail(429, "limit_reached", "You've used all %d scans %s." % (
                limit, "of your Fix Pass" if plan_of(acct) == "fixPass" else "for this month"))
    elif S["free"].get(free_key(device_hash), 0) >= FREE_PC_SCANS:
        raise Fail(429, "free_limit", "This PC has used its %d free scans this month. Scans reset on %s."
                   % (FREE_PC_SCANS, next_month().strftime("%B %-d")))


# ---------------------------------------------------------------- analysis of a scan zip

def num(v):
    return v if isinstance(v, (int, float)) and not isinstance(v, bool) else None


def when(v):
    try:
        t = datetime.fromisoformat(str(v).replace("Z", "+00:00"))
        return t if t.tzinfo else t.replace(tzinfo=timezone.utc)
    except ValueError:
        return None


def read_scan(data):
    """scan.json plus each area's object, or None when this is not a readable scan zip."""
    try:
        z = zipfile.ZipFile(io.BytesIO(data or b""))
        scan = json.loads(z.read("scan.json").decode("utf-8-sig"))
    except (zipfile.BadZipFile, KeyError, ValueError, UnicodeDecodeError):
        return None
    if not isinstance(scan, dict):
        return None
    areas = {}
    for key, _ in AREAS:
        try:
            v = json.loads(z.read(key + ".json").decode("utf-8-sig"))
            areas[key] = v if isinstance(v, dict) else {"error": "not an object"}
        except KeyError:
            areas[key] = {"error": "missing from the scan"}
        except (ValueError, UnicodeDecodeError):
            areas[key] = {"error": "unreadable"}
    return scan, areas


def guide(topic):
    return {"title": "Guide: " + topic.replace("-", " "), "url": site() + "/guides#" + topic}


def finding(iid, title, sev, cat, desc, topics, resolution, steps=(), topic=None, restart=False, minutes=5):
    return {"issueId": iid, "title": title, "severity": sev, "category": cat, "description": desc, "topics": topics,
            "needsRestart": restart, "estimatedMinutes": minutes, "resolution": resolution,
            "detailedResolution": {"steps": list(steps), "resourceLinks": [guide(topic)] if topic else []}}


def act(title, *actions):
    return {"title": title, "actions": [{"id": i, "params": p} for i, p in actions]}


def cmd(title, description, *commands):
    return {"title": title, "description": description, "commands": list(commands)}


def findings(scan, a, days):
    out = []
    ok = lambda k: "error" not in a[k]
    if ok("storage"):
        for v in a["storage"].get("volumes") or []:
            size, free, name = num(v.get("sizeGb")), num(v.get("freeGb")), str(v.get("name") or "drive")
            if not size or free is None or size < 2:
                continue
            pct = 100.0 * free / size
            sev = "critical" if pct < 5 or free < 5 else "warning" if pct < 10 or free < 10 else None
            if not sev:
                continue
            letter = re.sub(r"[^A-Za-z0-9]", "", name) or "drive"
            system = letter.upper() == "C"
            out.append(finding("low-disk-space-" + letter, "Drive %s is almost full" % name, sev, "Storage",
                "Only %.1f GB of %.0f GB (%.0f%%) is free on %s. Windows slows down and updates fail when a drive runs "
                "this low." % (free, size, pct, name), ["storage", "performance"],
                ["Delete temporary files you no longer need.", "Turn on Storage Sense so Windows cleans up by itself.",
                 "Move large files such as videos to another drive."],
                [act("Delete old temporary files", ("clear-temp", {"days": 7})),
                 cmd("Turn on Storage Sense", "Windows then removes old temporary files on its own.",
                     "start ms-settings:storagesense")] if system else [], "disk-space", minutes=10))
    if ok("crashes"):
        bugs, sudden = a["crashes"].get("bugChecks") or [], num(a["crashes"].get("unexpectedShutdowns")) or 0
        if bugs:
            out.append(finding("blue-screens", "Windows stopped with a blue screen %d time%s" % (len(bugs), "s" * (len(bugs) > 1)),
                "critical", "Stability", "In the last %d days Windows hit %d stop error(s); the latest: %s" % (
                    days, len(bugs), str(bugs[-1].get("message") or "no details")[:200]), ["stability"],
                ["Repair the Windows image, then check the system files.", "Restart when the repair has finished."],
                [act("Repair the Windows image", ("dism-restorehealth", {})), act("Check the system files", ("sfc-scannow", {}))],
                "blue-screens", restart=True, minutes=45))
        if sudden:
            out.append(finding("unexpected-shutdowns", "Your PC shut down unexpectedly %d time%s" % (sudden, "s" * (sudden > 1)),
                "warning" if sudden >= 3 else "info", "Stability", "Windows recorded %d shutdown(s) in the last %d days "
                "that it didn't expect, such as a power cut or a hang that needed the power button." % (sudden, days),
                ["stability"], ["Check the power cable or battery.", "Let Windows shut down normally instead of holding "
                "the power button."], topic="unexpected-shutdowns"))
    if ok("appcrashes"):
        crashes = a["appcrashes"].get("crashes") or []
        if crashes:
            apps = {}
            for c in crashes:
                apps[str(c.get("app") or "an app")] = apps.get(str(c.get("app") or "an app"), 0) + 1
            top = max(apps, key=apps.get)
            out.append(finding("app-crashes", "Apps stopped working %d times" % len(crashes), "warning" if len(crashes) >= 5 else "info",
                "Stability", "%d app crash(es) in the last %d days; %s crashed most (%d)." % (len(crashes), days, top, apps[top]),
                ["stability", "apps"], ["Update %s, or reinstall it if it keeps crashing." % top], topic="app-crashes"))
    if ok("eventlog"):
        errors = num(a["eventlog"].get("systemErrors")) or 0
        if errors >= 20:
            sources = ", ".join("%s (%s)" % (s.get("source"), s.get("count")) for s in (a["eventlog"].get("topSources") or [])[:3])
            out.append(finding("system-errors", "Windows logged %d system errors" % errors, "warning" if errors >= 50 else "info",
                "Stability", "The System log holds %d errors from the last %d days. Most came from: %s." % (errors, days, sources or "several sources"),
                ["stability", "performance"], ["Look at the latest errors to see which part of Windows is struggling."],
                [cmd("List the latest system errors", "Shows the 20 newest errors from the System log.",
                     "Get-WinEvent -FilterHashtable @{LogName='System'; Level=2} -MaxEvents 20 | Format-Table TimeCreated, ProviderName, Id -AutoSize")],
                "event-logs"))
    if ok("drivers"):
        devs = a["drivers"].get("problemDevices") or []
        if devs:
            names = ", ".join("%s (code %s)" % (d.get("name"), d.get("errorCode")) for d in devs[:5])
            out.append(finding("problem-devices", "%d device%s reporting a problem" % (len(devs), "s" * (len(devs) > 1)), "warning",
                "Drivers", "Windows reports a problem with: %s." % names, ["drivers"],
                ["Install optional driver updates from Windows Update.", "Reinstall the device's driver in Device Manager."],
                [cmd("Look for driver updates", "Optional updates often hold the newest drivers.", "start ms-settings:windowsupdate-optionalupdates"),
                 cmd("Open Device Manager", "Right-click the device and choose Update driver.", "devmgmt.msc")], "drivers", minutes=15))
    if ok("diskhealth"):
        for d in a["diskhealth"].get("disks") or []:
            h = str(d.get("health") or "")
            if h.lower() not in ("unhealthy", "warning"):
                continue
            name = str(d.get("name") or "disk")
            out.append(finding("disk-health-" + (re.sub(r"[^A-Za-z0-9]+", "-", name).strip("-") or "disk"),
                "Disk %s reports %s health" % (name, h), "critical" if h.lower() == "unhealthy" else "warning", "Storage",
                "Windows says the %s %s is %s. A failing disk can lose files and slow everything down." % (d.get("mediaType") or "disk", name, h),
                ["storage", "performance", "stability"], ["Back up your files now.", "Check the drive for errors, then plan to replace it."],
                [{"title": "Back up your files now", "description": "Copy your documents and photos to another drive or to the cloud."},
                 cmd("Check the drive for errors", "Runs at the next restart and can take an hour or more.", "chkdsk C: /f /r")],
                "disk-health", restart=True, minutes=60))
    if ok("startup"):
        items = a["startup"].get("items") or []
        if len(items) > 8:
            user = [i for i in items if re.search(r"HKCU|HKEY_CURRENT_USER|CurrentUser", str(i.get("location")), re.I)
                    and re.fullmatch(r"[^\"'\x00-\x1f]{1,100}", str(i.get("name") or ""))]
            heavy = next((i for i in user if re.search(r"update|helper|teams|spotify|discord|steam|skype|onedrive|adobe|zoom|epic",
                                                      str(i.get("name")) + str(i.get("command")), re.I)), user[0] if user else None)
            steps = [act("Stop %s starting with Windows" % heavy["name"], ("disable-startup-item", {"name": heavy["name"]}))] if heavy else []
            steps.append(cmd("Review the other startup apps", "Turn off the ones you don't need right away.", "start ms-settings:startupapps"))
            out.append(finding("many-startup-items", "%d apps start with Windows" % len(items), "warning" if len(items) > 15 else "info",
                "Performance", "%d programs start every time Windows does, which makes starting up slow." % len(items),
                ["performance"], ["Turn off startup apps you don't need straight away."], steps, "startup-apps"))
    if ok("windows"):
        w = a["windows"]
        hours = num(w.get("uptimeHours"))
        if hours and hours > 24 * 7:
            out.append(finding("long-uptime", "Your PC hasn't restarted in %d days" % (hours // 24), "warning" if hours > 24 * 30 else "info",
                "Performance", "Windows has been running for %d days. A restart clears memory and finishes updates." % (hours // 24),
                ["performance", "memory"], ["Save your work and restart the PC."], topic="restart", restart=True, minutes=5))
        if w.get("rebootPending") is True:
            out.append(finding("restart-pending", "A restart is waiting to finish updates", "warning", "Windows Update",
                "Windows has changes that only finish when the PC restarts.", ["update", "performance"],
                ["Save your work and restart the PC."], topic="restart", restart=True, minutes=10))
    if ok("security"):
        s = a["security"]
        av = str(s.get("antivirus") or "")
        if (s.get("defenderEnabled") is False or s.get("realTimeProtection") is False) and (not av or re.search(r"defender", av, re.I)):
            out.append(finding("antivirus-off", "Virus protection is turned off", "critical", "Security",
                "Microsoft Defender's real-time protection is off and no other antivirus was found.", ["security"],
                ["Turn real-time protection back on in Windows Security."],
                [cmd("Open Windows Security", "Virus & threat protection > Manage settings.", "start ms-settings:windowsdefender"),
                 cmd("Turn real-time protection on", "", "Set-MpPreference -DisableRealtimeMonitoring $false")], "antivirus", minutes=2))
        if s.get("firewallEnabled") is False:
            out.append(finding("firewall-off", "The Windows firewall is off", "critical", "Security",
                "At least one firewall profile is turned off, so other devices can reach this PC freely.", ["security", "network"],
                ["Turn the firewall on for every network type."],
                [cmd("Turn the firewall on", "", "Set-NetFirewallProfile -Profile Domain,Public,Private -Enabled True")], "firewall", minutes=2))
        if s.get("secureBoot") is False:
            out.append(finding("secure-boot-off", "Secure Boot is off", "info", "Security", "Secure Boot stops harmful "
                "software loading before Windows starts. It is switched on in the PC's firmware settings.", ["security"],
                ["Turn on Secure Boot in the firmware (UEFI) settings, or ask the PC's maker how."], topic="secure-boot"))
    if ok("services"):
        stopped = a["services"].get("stoppedAutomatic") or []
        if stopped:
            names = [sv for sv in stopped if re.fullmatch(r"[A-Za-z0-9_.-]{1,64}", str(sv.get("name") or ""))]
            out.append(finding("stopped-services", "%d automatic service%s not running" % (len(stopped), "s" * (len(stopped) > 1)),
                "warning", "Performance", "These services should start with Windows but are stopped: %s." % ", ".join(
                    str(sv.get("displayName") or sv.get("name")) for sv in stopped[:5]), ["performance", "stability"],
                ["Start the services again; restart the PC if they stop again."],
                [act("Start %s again" % (sv.get("displayName") or sv["name"]), ("restart-service", {"name": sv["name"]})) for sv in names[:5]],
                "services"))
    if ok("updates"):
        last = when(a["updates"].get("lastInstalled"))
        age = (now() - last).days if last else None
        if (age is not None and age > 45) or (last is None and not a["updates"].get("recent")):
            out.append(finding("updates-overdue", "Windows hasn't updated in %s" % ("%d days" % age if age is not None else "a long time"),
                "warning", "Windows Update", "No update was installed %s. Updates fix security holes and bugs." % (
                    "for %d days" % age if age is not None else "that we could find"), ["update", "security"],
                ["Check for updates and install them.", "If updates keep failing, restart the update service."],
                [cmd("Check for updates", "", "start ms-settings:windowsupdate"),
                 cmd("Restart the update service", "", "Get-Service -Name wuauserv | Restart-Service"),
                 cmd("Clear the update download cache", "Only if updates keep failing to download.",
                     "Remove-Item -Recurse -Force C:\\Windows\\SoftwareDistribution\\Download\\*")], "windows-update", minutes=30))
    if ok("memory"):
        total, free = num(a["memory"].get("totalGb")), num(a["memory"].get("freeGb"))
        if total and free is not None and free / total < 0.1:
            procs = a["memory"].get("topProcesses") or []
            top = ("%s is using the most (%s MB)." % (procs[0].get("name"), procs[0].get("workingSetMb"))) if procs else ""
            out.append(finding("low-memory", "Memory is nearly full", "warning", "Performance",
                "Only %.1f GB of %.0f GB memory is free. %s" % (free, total, top), ["performance", "memory"],
                ["Close apps you aren't using.", "Restart the PC if it stays slow."], topic="memory"))
    if ok("network") and a["network"].get("online") is False:
        out.append(finding("offline", "This PC isn't connected to the internet", "warning", "Network",
            "No network adapter had a working internet connection during the scan.", ["network"],
            ["Check Wi-Fi or the network cable, then restart the router."],
            [cmd("Clear the DNS cache", "", "ipconfig /flushdns"), cmd("Open network settings", "", "start ms-settings:network-status")],
            "network"))
    unread = [title for key, title in AREAS if "error" in a[key]]
    if unread:
        basic = scan.get("elevated") is False
        out.append(finding("scan-areas-unread", "%d part%s of your PC couldn't be checked" % (len(unread), "s" * (len(unread) > 1)),
            "info", "Scan", "The scan couldn't read: %s.%s" % (", ".join(unread), " This was a basic scan without admin rights." if basic else ""),
            [], ["Run the scan again and allow admin access when Windows asks."] if basic else ["Run the scan again later."]))
    return out


def analyse(data, issue, days):
    got = read_scan(data)
    if got is None:
        raise Fail(422, "unreadable_scan", "The website couldn't read the scan file. Please scan again.")
    scan, areas = got
    days = days or num(scan.get("daysBack")) or 7
    issues = findings(scan, areas, days)
    for f in issues:
        topics = f.pop("topics")
        f["relatedToUserIssue"] = bool(issue) and any(re.search(r"\b(?:%s)" % TOPICS[t], issue, re.I) for t in topics)
    counts = [sum(1 for f in issues if f["severity"] == s) for s in ("critical", "warning", "info")]
    w = areas["windows"]
    return {"healthScore": max(5, min(100, 100 - 20 * counts[0] - 8 * counts[1] - 2 * counts[2])), "issues": issues,
            "systemSummary": {"computerName": scan.get("computerName"),
                              "osVersion": scan.get("osVersion") or " ".join(str(w.get(k)) for k in ("caption", "build") if w.get(k))}}, counts


# ---------------------------------------------------------------- routes

def api(req, m, path, q, body):
    if m == "GET" and path == "/api/app/config":
        return {"issueMaxChars": 500, "freeScansPerPcPerMonth": FREE_PC_SCANS, "refundDays": 30, "plans": PLANS,
                "urls": {k: site() + "/" + k for k in ("dashboard", "pricing", "support", "download")} | {"report": site() + "/report/{analysisId}"},
                "features": {"daysBack": True}, "update": UPDATE}
    if m == "GET" and path == "/api/app/me":
        tok = token_of(req, False)
        return me_fields(S["accounts"][tok["email"]], tok) if tok else me_signed_out(q.get("deviceHash"))
    if m == "POST" and path == "/api/app/auth/start":
        user = "%s-%s" % tuple("".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(4)) for _ in range(2))
        dc = secrets.token_urlsafe(24)
        S["codes"][dc] = {"user": user, "expires": now() + timedelta(seconds=CODE_LIFE), "email": None, "used": False}
        return {"verifyUrl": site() + "/verify?code=" + user, "deviceCode": dc, "userCode": user,
                "interval": POLL_INTERVAL, "expiresIn": CODE_LIFE}
    if m == "POST" and path == "/api/app/auth/poll":
        c = S["codes"].get(str(body.get("deviceCode") or ""))
        if not c:
            return 404, {"status": "invalid", "error": "invalid", "message": "This sign-in code isn't known."}
        if c["used"]:
            return 410, {"status": "used", "error": "used", "message": "This sign-in code was already used."}
        if c["email"] is None:
            if c["expires"] <= now():
                return 410, {"status": "expired", "error": "expired", "message": "This sign-in code has expired."}
            return {"status": "pending"}
        c["used"] = True
        token = secrets.token_urlsafe(32)
        tok = S["tokens"][token] = {"email": c["email"], "device": None, "ended": False}
        return dict(me_fields(S["accounts"][c["email"]], tok), status="approved", token=token)
    if m == "POST" and path == "/api/app/auth/logout":
        token_of(req)["ended"] = True
        return {"ok": True}
    if path == "/api/app/devices" and m in ("GET", "DELETE"):
        tok = token_of(req)
        if m == "GET":
            return {"devices": [{"id": d["id"], "deviceName": d["name"], "isThisPc": d["id"] == tok["device"],
                                 "lastSeenAt": iso(d["seen"]), "linkedAt": iso(d["linkedAt"])} for d in account_devices(tok["email"])]}
        d = S["devices"].get(str(body.get("id") or ""))
        if not d or d["email"] != tok["email"]:
            raise Fail(404, "not_found", "That PC isn't linked to your account.")
        del S["devices"][d["id"]]
        for t in S["tokens"].values():
            if t["device"] == d["id"]:
                t["ended"] = True
        return {"ok": True}
    if m == "GET" and path == "/api/app/history":
        tok = token_of(req)
        mine = sorted((a for a in S["analyses"].values() if a["email"] == tok["email"]), key=lambda a: a["at"], reverse=True)
        return {"items": [{"analysisId": a["id"], "createdAt": iso(a["at"]), "healthScore": a["result"]["healthScore"],
                           "critical": a["counts"][0], "warning": a["counts"][1], "info": a["counts"][2]} for a in mine]}
    if m == "POST" and path == "/api/app/upload-url":
        tok, dh = token_of(req, False), str(body.get("deviceHash") or "")
        if not dh:
            raise Fail(400, "bad_request", "deviceHash is missing.")
        if tok:
            bind(tok, dh)
        check_allowance(tok, dh)
        uid = uuid.uuid4().hex
        S["uploads"][uid] = None
        return {"uploadUrl": site() + "/upload/" + uid, "contentType": "application/zip", "cloud_storage_path": uid, "maxBytes": MAX_BYTES}
    if m == "POST" and path == "/api/app/analyze":
        return analyze(req, body)
    if m == "POST" and path in ("/api/app/fix-result", "/api/app/crash-report"):
        kind = path.rsplit("/", 1)[1]
        tok = token_of(req, kind == "fix-result")
        if kind == "fix-result" and str(body.get("analysisId")) not in S["analyses"]:
            raise Fail(404, "not_found", "That analysis isn't known.")
        rec = dict(body, receivedAt=iso(now()), account=tok["email"] if tok else None)
        S["received"][kind].append(rec)
        if ARGS.log:
            with open(ARGS.log, "a", encoding="utf-8") as f:
                f.write(json.dumps(dict(rec, kind=kind)) + "\n")
        return {"ok": True}
    raise Fail(404, "not_found", "There is no %s %s on this site." % (m, path))


def analyze(req, body):
    tok, dh = token_of(req, False), str(body.get("deviceHash") or "")
    path, unlock = str(body.get("cloud_storage_path") or ""), body.get("unlock") is True
    if path not in S["uploads"]:
        raise Fail(404, "not_found", "That upload isn't known. Please scan again.")
    data = S["uploads"].pop(path)  # one analysis per upload, whatever its outcome
    if tok:
        bind(tok, dh, body.get("deviceName"))
    acct = S["accounts"][tok["email"]] if tok else None
    paid = bool(acct) and paid_here(acct, tok["device"])
    if unlock and not paid:
        raise Fail(403, "not_paid", "Unlocking these results needs Fix Pass or Pro on this PC.")
    if not unlock:
        check_allowance(tok, dh)
    issue = str(body.get("issue") or "").strip()[:500]
    days = 30 if body.get("daysBack") == 30 else None
    result, counts = analyse(data, issue, days)
    if not unlock and not tok:
        S["free"][free_key(dh)] = S["free"].get(free_key(dh), 0) + 1
    aid = uuid.uuid4().hex[:16]
    S["analyses"][aid] = {"id": aid, "email": tok["email"] if tok else None, "at": now(), "counted": not unlock,
                          "result": result, "counts": counts, "youSaid": issue}
    return {"analysisId": aid, "isPro": paid, "youSaid": issue, "result": result}


# ---------------------------------------------------------------- plain pages

def page(title, body, status=200):
    return status, "<!doctype html><html><head><meta charset='utf-8'><title>%s</title><style>body{font:15px sans-serif;" \
        "max-width:720px;margin:40px auto;padding:0 16px}code{font-size:22px}.c{color:#b00}.w{color:#a60}</style></head>" \
        "<body><p><a href='/'>TaldeTec website stand-in</a></p><h1>%s</h1>%s</body></html>" % (html.escape(title), html.escape(title), body)


GUIDES = {"disk-space": "Free up space: empty the Recycle Bin, delete temporary files, turn on Storage Sense.",
          "blue-screens": "Blue screens: repair Windows with DISM and SFC, update drivers, check the disk.",
          "unexpected-shutdowns": "Sudden shutdowns: check the power supply or battery, and heat.",
          "app-crashes": "Apps that crash: update or reinstall them.", "event-logs": "Reading the System log in Event Viewer.",
          "drivers": "Updating a driver in Device Manager or from optional updates.", "disk-health": "A failing disk: back up first.",
          "startup-apps": "Turning off startup apps in Settings > Apps > Startup.", "restart": "Why restarting helps.",
          "antivirus": "Turning Microsoft Defender real-time protection back on.", "firewall": "Turning the firewall on.",
          "secure-boot": "Secure Boot is set in the PC's firmware.", "services": "Windows services that should be running.",
          "windows-update": "Getting Windows Update working again.", "memory": "When memory runs out.",
          "network": "Getting back online."}


def pages(m, path, q, raw):
    if path == "/verify" and m == "GET":
        code = html.escape(q.get("code", ""))
        return page("Sign in to the TaldeTec app", "<p>Check that the app shows this code:</p><p><code>%s</code></p>"
            "<form method='post' action='/verify'><input type='hidden' name='code' value='%s'>%s<p><label>Email "
            "<input name='email' type='email' required></label> <button>Sign in</button></p></form>"
            % (code or "(none)", code, "" if code else "<p><label>Code <input name='code'></label></p>"))
    if path == "/verify" and m == "POST":
        form = {k: v[0] for k, v in parse_qs(raw.decode("utf-8", "replace")).items()}
        code, email = form.get("code", "").strip().upper(), form.get("email", "").strip().lower()
        c = next((c for c in S["codes"].values() if c["user"] == code), None)
        if not re.fullmatch(r"[^@\s]+@[^@\s]+", email):
            return page("That email doesn't look right", "<p><a href='/verify?code=%s'>Try again</a></p>" % quote(code), 400)
        if not c:
            return page("That code isn't known", "<p>Start signing in from the app again.</p>", 404)
        if c["email"] or c["used"]:
            return page("That code was already used", "<p>Start signing in from the app again.</p>", 410)
        if c["expires"] <= now():
            return page("That code has expired", "<p>Start signing in from the app again.</p>", 410)
        if email not in S["accounts"]:
            S["accounts"][email] = {"email": email, "name": email.split("@")[0], "plan": "free", "planSince": now(), "planEnds": now()}
        c["email"] = email
        return page("You're signed in", "<p>The app on your PC is signed in as %s. You can close this tab.</p>" % html.escape(email))
    if path == "/pricing":
        fp, pro = PLANS["fixPass"], PLANS["pro"]
        return page("Plans", "<p>Free: %d scans a month on each PC.</p><p>%s: $%.2f once, %d days, %d scans, %d PC.</p>"
            "<p>%s: $%.2f a month or $%.2f a year (save %s), %d scans a month, up to %d PCs.</p>"
            "<p><b>Payment isn't available on this stand-in site; accounts stay on the free plan.</b></p>"
            % (FREE_PC_SCANS, fp["name"], fp["price"], fp["durationDays"], fp["analyses"], fp["pcLimit"], pro["name"],
               pro["monthly"], pro["annual"], pro["annualSavings"], pro["analysesPerMonth"], pro["pcLimit"]))
    if path == "/dashboard":
        return page("Dashboard", "<p>%d account(s), %d analyses on this stand-in. Your account, PCs and history are shown in "
                    "the app.</p>" % (len(S["accounts"]), len(S["analyses"])))
    if path.startswith("/report/"):
        a = S["analyses"].get(path[8:])
        if not a:
            return page("Report not found", "<p>There is no report %s.</p>" % html.escape(path[8:]), 404)
        rows = "".join("<li class='%s'><b>%s</b> (%s, %s)<br>%s</li>" % (f["severity"][0], html.escape(f["title"]), f["severity"],
                       html.escape(f["category"]), html.escape(f["description"])) for f in a["result"]["issues"])
        return page("Scan report", "<p>Health %d / 100 · %s</p><p>You said: %s</p><ul>%s</ul>" % (
            a["result"]["healthScore"], iso(a["at"]), html.escape(a["youSaid"] or "(nothing)"), rows or "<li>Nothing found.</li>"))
    if path == "/download":
        link = "<p><a href='%s'>Download %s</a> (SHA-256 %s)</p>" % (UPDATE["downloadUrl"], UPDATE["latestVersion"], UPDATE["sha256"]) if ARGS.offer_update else ""
        return page("Download TaldeTec", "<p>Latest version: %s.</p>%s" % (UPDATE["latestVersion"], link))
    if ARGS.offer_update and m == "GET" and path == urlsplit(UPDATE["downloadUrl"]).path:
        with open(ARGS.offer_update, "rb") as f:
            return 200, f.read()
    if path == "/guides":
        return page("Guides", "".join("<h3 id='%s'>%s</h3><p>%s</p>" % (k, k.replace("-", " ").capitalize(), v) for k, v in GUIDES.items()))
    texts = {"/": ("TaldeTec", "<p>Stand-in for the maker's website: <a href='/pricing'>plans</a>, <a href='/guides'>guides</a>, "
                   "<a href='/support'>support</a>.</p>"),
             "/support": ("Support", "<p>Email support@scanhelp.example. Refunds within 30 days.</p>"),
             "/privacy": ("Privacy", "<p>Scan files are read for the analysis and deleted after it. Nothing reads documents, photos, "
                          "browser data or passwords.</p>"),
             "/terms": ("Terms", "<p>You approve every change the app makes.</p>")}
    if path in texts:
        return page(*texts[path])
    return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self): self.serve("GET")
    def do_POST(self): self.serve("POST")
    def do_PUT(self): self.serve("PUT")
    def do_DELETE(self): self.serve("DELETE")

    def serve(self, m):
        u = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        n = int(self.headers.get("Content-Length") or 0)
        try:
            if n > MAX_BYTES:
                self.close_connection = True
                raise Fail(413, "too_large", "The scan file is larger than %d MB." % (MAX_BYTES // 1048576))
            raw = self.rfile.read(n) if n else b""
            with LOCK:
                out = self.route(m, u.path, q, raw)
        except Fail as f:
            out = f.status, f.body
        except Exception:
            traceback.print_exc()
            out = 500, {"error": "server_error", "message": "The stand-in site had a problem."}
        status, data = out if isinstance(out, tuple) else (200, out)
        if isinstance(data, bytes):
            ctype = "application/octet-stream"
        elif isinstance(data, str):
            ctype, data = "text/html; charset=utf-8", data.encode("utf-8")
        else:
            ctype, data = "application/json; charset=utf-8", json.dumps(data).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, m, path, q, raw):
        if path.startswith("/api/"):
            try:
                body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
            except ValueError:
                raise Fail(400, "bad_request", "The request body isn't JSON.")
            return api(self, m, path, q, body if isinstance(body, dict) else {})
        if m == "PUT" and path.startswith("/upload/"):
            uid = path[8:]
            if uid not in S["uploads"]:
                raise Fail(404, "not_found", "That upload address isn't known.")
            S["uploads"][uid] = raw
            return {"ok": True}
        if m == "POST" and path == "/__test__/plan":
            b = json.loads(raw.decode("utf-8") or "{}")
            acct, plan = S["accounts"].get(str(b.get("email") or "").lower()), b.get("plan")
            if not acct or plan not in PLANS:
                raise Fail(404 if not acct else 400, "bad_request", "Needs a known account's email and a plan: free, fixPass or pro.")
            days = PLANS["fixPass"]["durationDays"] if plan == "fixPass" else 30
            acct.update(plan=plan, planSince=now(), planEnds=now() + timedelta(days=days))
            return {"ok": True, "email": acct["email"], "plan": plan}
        if m == "GET" and path == "/__test__/received":
            if q.get("kind") not in S["received"]:
                raise Fail(400, "bad_request", "kind is fix-result or crash-report.")
            return {"items": S["received"][q["kind"]]}
        out = pages(m, path, q, raw)
        if out is None:
            raise Fail(404, "not_found", "There is no %s %s on this site." % (m, path))
        return out


def watch_parent(pid):
    while True:
        try:
            os.kill(pid, 0)
        except ProcessLookupError:
            os._exit(0)
        except PermissionError:
            pass
        time.sleep(1)


def main():
    global ARGS
    p = argparse.ArgumentParser(description="TaldeTec website stand-in on 127.0.0.1")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--log", help="append received fix results and crash reports here as JSON lines")
    p.add_argument("--min-version", default="3.0.0", help="minSupportedVersion in the config")
    p.add_argument("--offer-update", metavar="FILE", help="offer FILE as a newer version, served by this site")
    p.add_argument("--offer-version", default="3.1.0")
    p.add_argument("--parent-pid", type=int, help="stop when this process has ended (a test run that started the site)")
    ARGS = p.parse_args()
    UPDATE.update(latestVersion="3.0.1", minSupportedVersion=ARGS.min_version, downloadUrl="", sha256="",
                  releaseNotesUrl=site() + "/download")
    if ARGS.offer_update:
        with open(ARGS.offer_update, "rb") as f:
            digest = hashlib.sha256(f.read()).hexdigest()
        name = re.sub(r"\.exe$", "", os.path.basename(ARGS.offer_update), flags=re.I)
        UPDATE.update(latestVersion=ARGS.offer_version, sha256=digest, downloadUrl=site() + "/download/" + quote(name) + ".exe")
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    if ARGS.parent_pid:
        threading.Thread(target=watch_parent, args=(ARGS.parent_pid,), daemon=True).start()
    print("TaldeTec site stand-in on %s" % site(), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
