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
    let canvasId = null;
    // The viewer window passes no .NET object: its calls go to the router's static entry points.
    let viewerMode = false;
    // While the native keyboard hook delivers keys, this script sends none (one key provider).
    let nativeKeyboard = false;
    let locked = false;
    // The last position sent, in the picture's pixels.
    let last = null;

    const buttonNames = ["left", "middle", "right", "xbutton1", "xbutton2"];

    function position(e) {
        const r = canvas.getBoundingClientRect();
        const w = canvas.width || r.width;
        const h = canvas.height || r.height;
        let x = r.width > 0 ? (e.clientX - r.left) * w / r.width : 0;
        let y = r.height > 0 ? (e.clientY - r.top) * h / r.height : 0;
        // Under pointer lock clientX/clientY stay where the lock began: the pointer moves by movementX/Y.
        if (document.pointerLockElement === canvas && last && r.width > 0 && r.height > 0) {
            x = last[0] + e.movementX * w / r.width;
            y = last[1] + e.movementY * h / r.height;
        }
        last = [Math.max(0, Math.min(w - 1, x)), Math.max(0, Math.min(h - 1, y))];
        return [last[0], last[1], w, h];
    }

    function modifiers(e) {
        return { ctrl: e.ctrlKey, shift: e.shiftKey, alt: e.altKey, meta: e.metaKey };
    }

    function call(method, ...args) {
        if (!activeSession) return;
        const sent = viewerMode
            ? DotNet.invokeMethodAsync("Priretec.RD.App", "Viewer" + method.substring(2), activeSession, ...args)
            : target ? target.invokeMethodAsync(method, ...args) : null;
        if (sent) sent.catch(err => console.warn("RDInput: " + method + " failed: " + err));
    }

    function onPointerLockChange() {
        // Esc (or the OS) took the pointer back: input is no longer locked.
        if (locked && document.pointerLockElement !== canvas) {
            unlock();
            if (viewerMode) DotNet.invokeMethodAsync("Priretec.RD.App", "ViewerLockChanged", false).catch(() => { });
        }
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
                if (nativeKeyboard) return;
                e.preventDefault();
                call("OnKeyDown", e.key, modifiers(e));
            },
            keyup: e => {
                if (nativeKeyboard) return;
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

    function initialize(id, dotnetRef, options) {
        detach();
        canvasId = id;
        canvas = document.getElementById(id);
        target = dotnetRef || null;
        viewerMode = !dotnetRef;
        document.removeEventListener("pointerlockchange", onPointerLockChange);
        document.addEventListener("pointerlockchange", onPointerLockChange);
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

    // Grabs pointer and keyboard (where the browser allows), so every key reaches the host.
    function lock() {
        locked = true;
        if (canvas && canvas.requestPointerLock) {
            const p = canvas.requestPointerLock();
            if (p && p.catch) p.catch(() => { });
        }
        if (navigator.keyboard && navigator.keyboard.lock) navigator.keyboard.lock().catch(() => { });
    }

    function unlock() {
        locked = false;
        if (document.pointerLockElement === canvas) document.exitPointerLock();
        if (navigator.keyboard && navigator.keyboard.unlock) navigator.keyboard.unlock();
    }

    function setNativeKeyboardActive(active) {
        nativeKeyboard = !!active;
    }

    // The page re-rendered the canvas element: listen on the new one.
    function reattachIfNeeded() {
        if (!canvasId) return;
        const current = document.getElementById(canvasId);
        if (!current || current === canvas) return;
        initialize(canvasId, target, null);
    }

    function focus() {
        if (canvas) canvas.focus();
    }

    return { initialize, setActiveSession, stop, lock, unlock, setNativeKeyboardActive, reattachIfNeeded, focus };
})();
