/*
 * Desktop mode: makes the page lay out as on a desktop screen by setting the viewport meta tag to
 * a fixed 1280 px width (adding the tag when the page has none). Safe to run again on the same
 * page. The result is not read by the browser.
 */
(function () {
    var doc = document;
    var content = 'width=1280';
    var tag = doc.querySelector('meta[name="viewport"]');
    if (!tag) {
        tag = doc.createElement('meta');
        tag.setAttribute('name', 'viewport');
        (doc.head || doc.documentElement).appendChild(tag);
    }
    if (tag.getAttribute('content') !== content) tag.setAttribute('content', content);
    return JSON.stringify({ viewport: content });
})();
