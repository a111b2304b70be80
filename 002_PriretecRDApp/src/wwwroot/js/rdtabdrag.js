// Drags the viewer's session tabs: a tab dropped outside every viewer window opens in a new one
// (a new browser tab at the viewer route), a tab dropped on another viewer window's tab bar moves
// there. The window that receives the drop tells the tab's own window through localStorage.
window.Priretec = window.Priretec || {};
window.Priretec.RDTabDrag = (function () {
    const Type = "application/x-rd-tab";
    const DropKey = "Priretec.RDTabDrag.drop";
    let target = null;
    let windowId = null;
    let dragged = null;
    let handlers = null;

    function tabOf(e) {
        return e.target && e.target.closest ? e.target.closest(".tab[data-session-id]") : null;
    }

    function onBar(e) {
        return e.target && e.target.closest ? e.target.closest(".tab-bar") : null;
    }

    function initialize(dotnetRef) {
        dispose();
        target = dotnetRef;
        handlers = {
            dragstart: e => {
                const tab = tabOf(e);
                if (!tab) return;
                dragged = tab.dataset.sessionId;
                e.dataTransfer.effectAllowed = "move";
                e.dataTransfer.setData(Type, JSON.stringify({ sessionId: dragged, windowId: windowId }));
                target.invokeMethodAsync("OnTabDragStart", dragged).catch(() => { });
            },
            dragover: e => {
                if (onBar(e) && e.dataTransfer.types.includes(Type)) e.preventDefault();
            },
            drop: e => {
                if (!onBar(e)) return;
                const raw = e.dataTransfer.getData(Type);
                if (!raw) return;
                e.preventDefault();
                const tab = JSON.parse(raw);
                if (tab.windowId && tab.windowId !== windowId)
                    localStorage.setItem(DropKey, JSON.stringify({ sessionId: tab.sessionId, from: tab.windowId, to: windowId, at: Date.now() }));
            },
            dragend: e => {
                const sessionId = dragged;
                dragged = null;
                if (!sessionId || e.dataTransfer.dropEffect !== "none") return;
                const outside = e.clientX < 0 || e.clientY < 0 || e.clientX > window.innerWidth || e.clientY > window.innerHeight;
                if (!outside) return;
                target.invokeMethodAsync("OnTabDetached", sessionId, Math.round(e.screenX), Math.round(e.screenY))
                    .then(openWindow)
                    .catch(err => console.warn("RDTabDrag: detach failed: " + err));
            },
        };
        for (const [name, fn] of Object.entries(handlers)) document.addEventListener(name, fn);
        handlers.storage = e => {
            if (e.key !== DropKey || !e.newValue) return;
            const drop = JSON.parse(e.newValue);
            if (drop.from === windowId)
                target.invokeMethodAsync("OnTabDroppedOnWindow", drop.sessionId, drop.to).catch(() => { });
        };
        window.addEventListener("storage", handlers.storage);
        return true;
    }

    // A new viewer window is a new browser tab at the viewer route; where pop-ups are blocked this
    // tab becomes the viewer.
    function openWindow() {
        if (!window.open("viewer", "_blank")) location.href = "viewer";
    }

    function setTabBarWindowId(id) {
        windowId = id;
    }

    function dispose() {
        if (handlers) {
            for (const [name, fn] of Object.entries(handlers))
                if (name === "storage") window.removeEventListener(name, fn);
                else document.removeEventListener(name, fn);
        }
        handlers = null;
        target = null;
    }

    return { initialize, setTabBarWindowId, dispose, openWindow };
})();
