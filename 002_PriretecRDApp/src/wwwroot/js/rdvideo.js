// Draws the peer's screen: each frame arrives as JPEG bytes and is painted on a canvas. The
// canvas bound under a key (a session id, or "default" for the page's own canvas) receives that
// key's frames; a frame still decoding makes the next one report "busy" so it is dropped.
window.Priretec = window.Priretec || {};
window.Priretec.RDVideo = (function () {
    const targets = {};

    function initialize(canvasId, key) {
        const canvas = document.getElementById(canvasId);
        if (!canvas) return false;
        targets[key || "default"] = { canvasId: canvasId, busy: false };
        return true;
    }

    async function pushFrame(key, bytes) {
        const t = targets[key] || targets["default"];
        if (!t) return "unavailable";
        const canvas = document.getElementById(t.canvasId);
        if (!canvas) return "unavailable";
        if (t.busy) return "busy";
        t.busy = true;
        try {
            const bitmap = await createImageBitmap(new Blob([bytes], { type: "image/jpeg" }));
            // The canvas takes the frame's own size; CSS scales it to the element box.
            if (canvas.width !== bitmap.width) canvas.width = bitmap.width;
            if (canvas.height !== bitmap.height) canvas.height = bitmap.height;
            canvas.getContext("2d").drawImage(bitmap, 0, 0);
            bitmap.close();
            return "accepted";
        } catch (e) {
            console.warn("RDVideo: frame draw failed: " + e);
            return "failed";
        } finally {
            t.busy = false;
        }
    }

    function dispose(key) {
        delete targets[key || "default"];
    }

    // The screen area the canvas sits in: the canvas's own box is the last frame's size, so
    // measuring it would shrink the picture again on each quality change.
    function getCanvasSize(canvasId) {
        const canvas = document.getElementById(canvasId);
        if (!canvas) return { width: 0, height: 0 };
        const r = canvas.parentElement.getBoundingClientRect();
        return { width: Math.round(r.width), height: Math.round(r.height) };
    }

    return { initialize, pushFrame, dispose, getCanvasSize };
})();
