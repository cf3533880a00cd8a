// Scripts of the order pages (WebOrder/*.aspx).

// Reloads the list shown in a tab of the order main frame.
function doSearch(tabId) {
    var tab = document.getElementById(tabId), frame = tab && tab.getElementsByTagName('iframe')[0];
    if (frame && frame.getAttribute('src')) frame.contentWindow.location.reload();
}

// The entry window was closed: show the order matrix afresh.
function editClose() {
    var bt = document.getElementById('btSearch');
    if (bt) bt.click();
}

// Fits a picture into a square of the given size, keeping its proportions.
function DrawImage(img, size) {
    var w = img.naturalWidth, h = img.naturalHeight;
    if (!w || !h) return;
    var r = Math.min(size / w, size / h, 1);
    img.width = Math.round(w * r);
    img.height = Math.round(h * r);
}
