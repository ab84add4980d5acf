/*
 * Leaves the reader view made by reader-extraction-core.js: removes the #qualevia-reader
 * container and its style sheet, shows the page again and scrolls back to where the page was
 * when reader view began. Returns 'exited', or 'not-reader' when the page was not in reader view.
 */
(function () {
    var doc = document;
    var root = doc.documentElement;
    var view = doc.getElementById('qualevia-reader');
    var style = doc.getElementById('qualevia-reader-style');
    if (!view && !style && !root.classList.contains('qualevia-reader')) return 'not-reader';
    var scrollY = view ? Number(view.getAttribute('data-scroll-y')) || 0 : 0;
    if (view) view.remove();
    if (style) style.remove();
    root.classList.remove('qualevia-reader');
    window.scrollTo(0, scrollY);
    return 'exited';
})();
