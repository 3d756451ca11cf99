// The browser-side helpers the SelriTo dashboard calls through IJSRuntime.
(function () {
    "use strict";

    // ---- files and desktop notifications ----
    window.SelriToDom = {
        /** Offers bytes (base64) as a download named fileName. */
        saveBlob: function (fileName, mime, base64) {
            var raw = atob(base64), bytes = new Uint8Array(raw.length);
            for (var i = 0; i < raw.length; i++) bytes[i] = raw.charCodeAt(i);
            var url = URL.createObjectURL(new Blob([bytes], { type: mime || "application/octet-stream" }));
            var a = document.createElement("a");
            a.href = url; a.download = fileName || "download";
            document.body.appendChild(a); a.click(); a.remove();
            setTimeout(function () { URL.revokeObjectURL(url); }, 10000);
        },
        /** A desktop notification, asking for permission the first time; silent when refused. */
        notify: function (title, body) {
            if (!("Notification" in window)) return;
            var show = function () { try { new Notification(title, { body: body, tag: title + body }); } catch (e) { } };
            if (Notification.permission === "granted") show();
            else if (Notification.permission !== "denied") Notification.requestPermission().then(function (p) { if (p === "granted") show(); });
        }
    };

    // ---- keyboard shortcuts ----
    var listener = null;
    var shortcuts = { "j": "next", "k": "previous", "/": "search", "r": "reply", "n": "note", "e": "resolve", "a": "assign-me" };
    function typing(el) {
        return el && (el.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(el.tagName));
    }
    window.SelriToKeys = {
        /** Focuses the element; false when it is not on the page. */
        focus: function (selector) {
            var el = document.querySelector(selector);
            if (!el) return false;
            el.focus();
            return true;
        },
        browserTimeZone: function () {
            try { return Intl.DateTimeFormat().resolvedOptions().timeZone || null; } catch (e) { return null; }
        },
        /** Sends single-key shortcuts (outside text fields) to dotNetRef.OnShortcut(command). */
        listen: function (dotNetRef) {
            window.SelriToKeys.unlisten();
            listener = function (ev) {
                if (ev.ctrlKey || ev.metaKey || ev.altKey || typing(ev.target)) return;
                var command = shortcuts[ev.key];
                if (!command) return;
                dotNetRef.invokeMethodAsync("OnShortcut", command);
                if (command === "search" || command === "reply" || command === "note") ev.preventDefault();
            };
            document.addEventListener("keydown", listener);
        },
        unlisten: function () {
            if (listener) document.removeEventListener("keydown", listener);
            listener = null;
        }
    };

    // ---- conversation-sidebar apps: the iframe postMessage bridge ----
    var apps = {};
    window.selritoDashboardApps = {
        /** Posts the conversation context to the app's frame on load and whenever the app asks for it. */
        attach: function (frameId, appOrigin, contextJson) {
            window.selritoDashboardApps.detach(frameId);
            var frame = document.getElementById(frameId);
            if (!frame) return;
            var data;
            try { data = JSON.parse(contextJson); } catch (e) { data = contextJson; }
            var send = function () {
                if (frame.contentWindow) frame.contentWindow.postMessage(JSON.stringify({ event: "appContext", data: data }), appOrigin);
            };
            var onMessage = function (ev) {
                if (ev.origin !== appOrigin || ev.source !== frame.contentWindow) return;
                if (ev.data === "selrito-dashboard-app:fetch-info" || ev.data === "chatwoot-dashboard-app:fetch-info") send();
            };
            frame.addEventListener("load", send);
            window.addEventListener("message", onMessage);
            apps[frameId] = { frame: frame, send: send, onMessage: onMessage };
            send();
        },
        detach: function (frameId) {
            var app = apps[frameId];
            if (!app) return;
            app.frame.removeEventListener("load", app.send);
            window.removeEventListener("message", app.onMessage);
            delete apps[frameId];
        }
    };

    // ---- browser push ----
    function keyBytes(base64Url) {
        var padded = (base64Url + "===".slice((base64Url.length + 3) % 4)).replace(/-/g, "+").replace(/_/g, "/");
        var raw = atob(padded), out = new Uint8Array(raw.length);
        for (var i = 0; i < raw.length; i++) out[i] = raw.charCodeAt(i);
        return out;
    }
    function registration() {
        if (!("serviceWorker" in navigator) || !("PushManager" in window)) return Promise.resolve(null);
        return navigator.serviceWorker.register("push-sw.js").then(function () { return navigator.serviceWorker.ready; });
    }
    window.SelriToPush = {
        /** This browser's push endpoint, or null when it is not subscribed. */
        endpoint: function () {
            return registration().then(function (reg) { return reg ? reg.pushManager.getSubscription() : null; })
                .then(function (sub) { return sub ? sub.endpoint : null; });
        },
        /** Subscribes with the server's VAPID key; the subscription as JSON, or null when refused. */
        subscribe: function (vapidPublicKey) {
            return registration().then(function (reg) {
                if (!reg) return null;
                return reg.pushManager.subscribe({ userVisibleOnly: true, applicationServerKey: keyBytes(vapidPublicKey) })
                    .then(function (sub) { return JSON.stringify(sub); }, function () { return null; });
            });
        },
        unsubscribe: function () {
            return registration().then(function (reg) { return reg ? reg.pushManager.getSubscription() : null; })
                .then(function (sub) { return sub ? sub.unsubscribe() : false; });
        }
    };

    // ---- browser softphone (Twilio Voice JS SDK, loaded on demand with its integrity hash) ----
    var device = null, call = null, owner = null;
    function raise(kind, detail) {
        if (owner) owner.invokeMethodAsync("OnSoftphoneEvent", kind, detail ? JSON.stringify(detail) : "");
    }
    function loadSdk(url, integrity) {
        if (window.Twilio && window.Twilio.Device) return Promise.resolve();
        return new Promise(function (resolve, reject) {
            var s = document.createElement("script");
            s.src = url;
            if (integrity) { s.integrity = integrity; s.crossOrigin = "anonymous"; }
            s.onload = resolve;
            s.onerror = function () { reject(new Error("The calling SDK could not be loaded.")); };
            document.head.appendChild(s);
        });
    }
    function follow(c) {
        call = c;
        c.on("accept", function () { raise("accepted"); });
        c.on("disconnect", function () { call = null; raise("ended"); });
        c.on("cancel", function () { call = null; raise("missed"); });
        c.on("reject", function () { call = null; raise("ended"); });
        c.on("error", function (e) { raise("error", { message: e && e.message }); });
    }
    window.SelriToSoftphone = {
        start: function (token, sdkUrl, sdkIntegrity, dotNetRef) {
            owner = dotNetRef;
            return loadSdk(sdkUrl, sdkIntegrity).then(function () {
                if (device) device.destroy();
                device = new window.Twilio.Device(token, { closeProtection: true });
                device.on("registered", function () { raise("ready"); });
                device.on("error", function (e) { raise("error", { message: e && e.message }); });
                device.on("tokenWillExpire", function () { raise("token"); });
                device.on("incoming", function (c) {
                    follow(c);
                    var p = c.customParameters || new Map();
                    raise("incoming", {
                        from: c.parameters && c.parameters.From,
                        selritoCallSid: p.get ? p.get("selritoCallSid") : null,
                        sydelioCallSid: p.get ? p.get("sydelioCallSid") : null
                    });
                });
                return device.register();
            }).catch(function (e) { raise("error", { message: e.message }); });
        },
        stop: function () {
            if (device) device.destroy();
            device = null; call = null; owner = null;
        },
        updateToken: function (token) { if (device) device.updateToken(token); },
        accept: function () { if (call) call.accept(); },
        reject: function () { if (call) call.reject(); call = null; },
        hangup: function () { if (call) call.disconnect(); else if (device) device.disconnectAll(); },
        mute: function (on) { if (call) call.mute(!!on); },
        /** Dials out; the session id (when the page has one) files the call on that conversation. */
        call: function (to, sessionId) {
            if (!device) return Promise.reject(new Error("The softphone is not started."));
            var params = { To: to };
            if (sessionId) params.SessionId = String(sessionId);
            return device.connect({ params: params }).then(follow);
        },
        /** Fetches a recording with the agent's token and plays it in the audio element. */
        playRecording: function (url, jwt, audioId) {
            return fetch(url, { headers: { Authorization: "Bearer " + jwt } }).then(function (r) {
                if (!r.ok) throw new Error("The recording could not be loaded (" + r.status + ").");
                return r.blob();
            }).then(function (blob) {
                var audio = document.getElementById(audioId);
                if (!audio) return;
                audio.src = URL.createObjectURL(blob);
                audio.play();
            });
        }
    };
})();
