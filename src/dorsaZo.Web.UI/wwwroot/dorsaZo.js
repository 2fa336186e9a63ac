// Helpers the Web UI components call through IJSRuntime. Host pages load this file and
// qrcode.js (qrcode-generator 2.0.4 from npm, MIT) from _content/dorsaZo.Web.UI/.

window.storageGet = function (key) {
    return localStorage.getItem(key);
};

window.storageSet = function (key, value) {
    localStorage.setItem(key, value);
};

// data arrives from .NET as a Uint8Array (byte[]).
window.downloadFile = function (data, fileName, contentType) {
    var url = URL.createObjectURL(new Blob([data], { type: contentType }));
    var a = document.createElement('a');
    a.href = url;
    a.download = fileName;
    document.body.appendChild(a);
    a.click();
    a.remove();
    URL.revokeObjectURL(url);
};

window.scrollToId = function (id) {
    var el = document.getElementById(id);
    if (el) el.scrollIntoView({ behavior: 'smooth', block: 'start' });
};

// Types and erases the words in #typewriter-text in turn; stops once the span leaves the page.
window.startTypewriter = function () {
    var el = document.getElementById('typewriter-text');
    if (!el) return;
    var words = ['eTopUp et Mobile Money', 'de tous vos téléphones', 'même sans internet'];
    var w = 0, n = 0, erasing = false;
    (function tick() {
        if (!el.isConnected) return;
        var word = words[w];
        n += erasing ? -1 : 1;
        el.textContent = word.slice(0, n);
        var delay = erasing ? 40 : 90;
        if (!erasing && n === word.length) { erasing = true; delay = 1800; }
        else if (erasing && n === 0) { erasing = false; w = (w + 1) % words.length; delay = 400; }
        setTimeout(tick, delay);
    })();
};

// Draws the QR code of text into the element (with its 4-module quiet zone); false when it
// cannot be drawn.
window.generateQRCode = function (elementId, text) {
    try {
        var el = document.getElementById(elementId);
        if (!el || !text) return false;
        var qr = qrcode(0, 'M');
        qr.addData(text);
        qr.make();
        el.innerHTML = qr.createSvgTag({ cellSize: 4, margin: 16, scalable: true });
        el.firstChild.setAttribute('width', '100%');
        el.firstChild.setAttribute('height', '100%');
        return true;
    } catch (e) {
        return false;
    }
};
