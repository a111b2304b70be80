// Captures mouse and keyboard on the remote-screen canvas and hands them to .NET. Positions are
// in the canvas's own pixels (the frame's size), sent with that size so the far side can scale
// them to its screen. Every [JSInvokable] is called with all of its arguments.
window.Priretec = window.Priretec || {};
window.Priretec.RDInput = (function () {
    let canvas = null;
    let target = null;
    let activeSession = null;
    let handlers = null;
    let pendingMove = null;

    const buttonNames = ["left", "middle", "right", "xbutton1", "xbutton2"];

    function position(e) {
        const r = canvas.getBoundingClientRect();
        const w = canvas.width || r.width;
        const h = canvas.height || r.height;
        const x = r.width > 0 ? (e.clientX - r.left) * w / r.width : 0;
        const y = r.height > 0 ? (e.clientY - r.top) * h / r.height : 0;
        return [Math.max(0, Math.min(w - 1, x)), Math.max(0, Math.min(h - 1, y)), w, h];
    }

    function modifiers(e) {
        return { ctrl: e.ctrlKey, shift: e.shiftKey, alt: e.altKey, meta: e.metaKey };
    }

    function call(method, ...args) {
        if (!target || !activeSession) return;
        target.invokeMethodAsync(method, ...args).catch(err => console.warn("RDInput: " + method + " failed: " + err));
    }

    function attach() {
        canvas.tabIndex = 0;
        handlers = {
            mousemove: e => {
                // One move per animation frame is enough; the latest position wins.
                const first = pendingMove === null;
                pendingMove = position(e);
                if (first) requestAnimationFrame(() => {
                    const p = pendingMove;
                    pendingMove = null;
                    if (p) call("OnMouseMove", p[0], p[1], p[2], p[3]);
                });
            },
            mousedown: e => {
                e.preventDefault();
                canvas.focus();
                const p = position(e);
                call("OnMouseDown", buttonNames[e.button] || "left", p[0], p[1], p[2], p[3]);
            },
            mouseup: e => {
                e.preventDefault();
                const p = position(e);
                call("OnMouseUp", buttonNames[e.button] || "left", p[0], p[1], p[2], p[3]);
            },
            wheel: e => {
                e.preventDefault();
                call("OnMouseWheel", e.deltaX, e.deltaY);
            },
            contextmenu: e => e.preventDefault(),
            keydown: e => {
                e.preventDefault();
                call("OnKeyDown", e.key, modifiers(e));
            },
            keyup: e => {
                e.preventDefault();
                call("OnKeyUp", e.key, modifiers(e));
            },
        };
        for (const [name, fn] of Object.entries(handlers))
            canvas.addEventListener(name, fn, { passive: name === "mousemove" });
    }

    function detach() {
        if (canvas && handlers)
            for (const [name, fn] of Object.entries(handlers)) canvas.removeEventListener(name, fn);
        handlers = null;
    }

    function initialize(canvasId, dotnetRef, options) {
        detach();
        canvas = document.getElementById(canvasId);
        target = dotnetRef || null;
        if (!canvas) return false;
        attach();
        return true;
    }

    function setActiveSession(sessionId) {
        activeSession = sessionId;
    }

    function stop() {
        detach();
        canvas = null;
        target = null;
        activeSession = null;
    }

    return { initialize, setActiveSession, stop };
})();
