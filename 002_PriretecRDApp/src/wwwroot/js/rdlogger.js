// Forwards the page's console output to .NET (OnJSLog), which writes it to the log file.
window.Priretec = window.Priretec || {};
window.Priretec.RDLogger = (function () {
    const original = {};
    let target = null;
    let forwarding = false;

    function text(args) {
        return args.map(a => {
            if (typeof a === "string") return a;
            if (a instanceof Error) return a.stack || a.message;
            try { return JSON.stringify(a); } catch { return String(a); }
        }).join(" ");
    }

    function initialize(dotnetRef) {
        target = dotnetRef;
        for (const level of ["debug", "log", "info", "warn", "error"]) {
            if (!original[level]) original[level] = console[level].bind(console);
            console[level] = (...args) => {
                original[level](...args);
                // A failure while forwarding logs to the console again; this guard stops the loop.
                if (!target || forwarding) return;
                forwarding = true;
                try {
                    target.invokeMethodAsync("OnJSLog", level, text(args)).catch(() => { });
                } finally {
                    forwarding = false;
                }
            };
        }
    }

    return { initialize };
})();
