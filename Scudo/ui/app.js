/*
 * Front end of Shield. Every request goes to the window as {id, action, ...} through
 * chrome.webview.postMessage; the window answers {id, result} once and may send {id, progress}
 * before that. The page shows the status on load, runs the checks that are due, and offers every
 * action the window accepts.
 */
"use strict";

const webview = window.chrome.webview;
const pending = new Map();
let nextId = 1;
let plan = null;

const $ = id => document.getElementById(id);

function send(action, fields) {
  const id = nextId++;
  return new Promise(resolve => {
    pending.set(id, resolve);
    webview.postMessage(Object.assign({ id, action }, fields || {}));
  });
}

webview.addEventListener("message", event => {
  const data = event.data;
  const resolve = pending.get(data && data.id);
  if (!resolve) return;
  if ("progress" in data) { $("progress").textContent = data.progress; return; }
  pending.delete(data.id);
  resolve(data.result || {});
});

function log(text, kind) {
  const item = document.createElement("li");
  item.textContent = new Date().toLocaleTimeString("it-IT") + " · " + text;
  if (kind) item.className = kind;
  $("log").prepend(item);
}

function date(value) {
  return value ? new Date(value).toLocaleString("it-IT") : "mai";
}

function yesNo(value) {
  return value === true ? "sì" : value === false ? "no" : "non disponibile";
}

function facts(list, rows) {
  list.replaceChildren();
  for (const [term, value] of rows) {
    if (value === undefined) continue;
    const dt = document.createElement("dt"), dd = document.createElement("dd");
    dt.textContent = term;
    dd.textContent = value === null ? "non disponibile" : String(value);
    list.append(dt, dd);
  }
}

function items(list, values, text) {
  list.replaceChildren(...values.map(value => {
    const item = document.createElement("li");
    item.textContent = text(value);
    return item;
  }));
}

const States = { on: "attivo", off: "disattivato", snoozed: "sospeso", expired: "scaduto", unknown: "sconosciuto" };
const Health = { good: "buona", poor: "scarsa", snoozed: "sospesa", unknown: "sconosciuta" };

function showProtection(protection) {
  $("defenderMessage").textContent = protection.message;
  facts($("defenderFacts"), [
    ["Protezione in tempo reale", yesNo(protection.realtime)],
    ["Protezione antimanomissione", yesNo(protection.tamper)],
    ["Motore", protection.engine],
    ["Firme", protection.signature],
    ["Firme aggiornate il", date(protection.signatureDate)],
    ["Ultima scansione rapida", date(protection.quickScan)],
    ["Ultima scansione completa", date(protection.fullScan)],
    ["Salute antivirus", Health[protection.antivirusHealth]],
    ["Salute firewall", Health[protection.firewallHealth]],
    ["Minacce attive", protection.activeThreats]
  ]);
  items($("providers"), protection.providers || [], p =>
    p.name + " · " + (States[p.state] || p.state) + " · firme " + (p.upToDate === true ? "aggiornate" : p.upToDate === false ? "da aggiornare" : "sconosciute"));
  items($("threats"), protection.threats || [], t =>
    t.name + " · gravità " + t.severity + (t.active === true ? " · attiva" : ""));
  for (const button of document.querySelectorAll('[data-engine="defender"], [data-action="signatures"]'))
    button.disabled = !(button.dataset.action === "signatures" ? protection.canUpdate : protection.canScan);
}

function showClam(clam) {
  $("clamMessage").textContent = clam.message;
  facts($("clamFacts"), [
    ["Motore", clam.engine ? "presente" : "assente"],
    ["Versione delle firme daily", clam.version],
    ["Firme pubblicate il", clam.published ? date(clam.published) : undefined]
  ]);
}

function showSchedule(schedule) {
  if (!schedule.ok) { $("scheduleMessage").textContent = schedule.message; return; }
  plan = schedule.plan;
  for (const box of document.querySelectorAll("[data-preference]")) box.checked = plan[box.dataset.preference];
  document.querySelector('[data-preference="installAuto"]').disabled = !plan.auto;
  $("install").hidden = !schedule.available;
  $("scheduleMessage").textContent =
    "Ultimo controllo dell’app: " + date(plan.lastApp || null) + " · ultime firme ClamAV: " + date(plan.lastDb || null) +
    (schedule.available ? " · disponibile Shield " + plan.latest : "") +
    (plan.background && !plan.registered ? " · l’attività pianificata non è attiva" : "");
  return schedule;
}

async function refresh() {
  const status = await send("status");
  if (!status.ok) {
    $("notice").hidden = false;
    $("notice").textContent = status.message;
    return showSchedule(await send("schedule"));
  }
  $("notice").hidden = true;
  $("version").textContent = "v" + status.version;
  $("windows").textContent = status.windows;
  showProtection(status.protection);
  showClam(status.clam);
  return Object.assign({ clam: status.clam }, showSchedule(status.schedule));
}

/** Turns a reply into a line of the activity log; ClamAV counts and inspection details are added. */
function report(label, result) {
  if (result.cancelled) return log(label + ": nessun percorso scelto.");
  if (result.skipped) return log(label + ": non ancora previsto.");
  let text = label + ": " + (result.message || (result.ok ? "completato." : "non riuscito."));
  if (typeof result.scanned === "number")
    text += " File analizzati " + result.scanned + ", minacce " + result.infected + ", errori " + result.errors + ".";
  if (result.hash !== undefined && result.name)
    text += " " + result.name + " · " + result.bytes + " byte · SHA-256 " + (result.hash || "non calcolata") +
      " · firma: " + result.signature + (result.publisher ? " (" + result.publisher + ")" : "");
  log(text, result.ok === false || result.infected > 0 || result.verdict === "detected" ? "error" : result.ok ? "ok" : "");
  for (const finding of result.findings || []) log(finding.path + " · " + finding.name, "error");
}

const Labels = {
  scan: "Scansione", inspect: "Controllo del file", signatures: "Firme di Microsoft Defender",
  clamUpdate: "Firme di ClamAV", check: "Ricerca aggiornamenti", install: "Installazione", cancel: "Interruzione",
  security: "Sicurezza di Windows", website: "ixvedor.it", instagram: "Instagram"
};

async function run(action, fields) {
  const label = Labels[action] + (fields && fields.engine ? (fields.engine === "clam" ? " ClamAV" : " Defender") : "");
  $("progress").textContent = label + "…";
  const result = await send(action, fields);
  $("progress").textContent = "";
  report(label, result);
  if (["signatures", "clamUpdate", "check", "install"].includes(action)) await refresh();
  return result;
}

for (const button of document.querySelectorAll("[data-icon]")) button.prepend(icon(button.dataset.icon));

for (const button of document.querySelectorAll("button[data-action]"))
  button.addEventListener("click", () => {
    const fields = {};
    if (button.dataset.engine) fields.engine = button.dataset.engine;
    if (button.dataset.kind) fields.kind = button.dataset.kind;
    run(button.dataset.action, fields);
  });

for (const box of document.querySelectorAll("[data-preference]"))
  box.addEventListener("change", async () => {
    const result = await send("preference", { kind: box.dataset.preference, value: box.checked });
    if (!result.ok) log(result.message, "error");
    await refresh();
  });

/** Preferences kept by the page before the plan file existed, as "true" or "false"; null when absent. */
function stored(key) {
  const value = localStorage.getItem(key);
  return value === null ? null : value === "true";
}

(async () => {
  const state = await refresh();
  if (!state || !state.plan) return;
  if (state.plan.pending) {
    Object.assign(state, showSchedule(await send("preference", { kind: "migrate", oldApp: stored("auto"), oldDb: stored("autoDb") })));
    if (state.plan.pending) return;
  }
  if (state.appDue) {
    const check = await send("check", { automatic: true });
    report(Labels.check, check);
    if (check.available && state.plan.installAuto) await run("install");
  }
  if (state.dbDue && state.clam && state.clam.installed) report(Labels.clamUpdate, await send("clamUpdate", { automatic: true }));
  await refresh();
})();
