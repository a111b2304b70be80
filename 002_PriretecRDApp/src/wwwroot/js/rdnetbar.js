// The viewer's connection-info bar: hidden over the picture, shown while the pointer is near the
// canvas's top edge or over the bar itself.
window.Priretec = window.Priretec || {};
window.Priretec.RDNetBar = (function () {
    const RevealPx = 40;
    let dock = null;
    let canvas = null;
    let onMove = null;
    let onLeave = null;

    function show(visible) {
        if (dock) dock.classList.toggle("revealed", visible);
    }

    function attach(dockId, canvasId) {
        detach();
        dock = document.getElementById(dockId);
        canvas = document.getElementById(canvasId);
        if (!dock || !canvas) return;
        dock.classList.add("auto-hide");
        onMove = e => {
            const r = canvas.getBoundingClientRect();
            show(e.target === dock || dock.contains(e.target) || (e.clientY - r.top >= 0 && e.clientY - r.top < RevealPx));
        };
        onLeave = () => show(false);
        document.addEventListener("mousemove", onMove, { passive: true });
        canvas.addEventListener("mouseleave", onLeave);
    }

    function detach() {
        if (onMove) document.removeEventListener("mousemove", onMove);
        if (canvas && onLeave) canvas.removeEventListener("mouseleave", onLeave);
        if (dock) dock.classList.remove("auto-hide", "revealed");
        dock = canvas = onMove = onLeave = null;
    }

    return { attach, detach };
})();
