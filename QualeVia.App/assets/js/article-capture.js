/*
 * Captures the current article for the reading list. Returns a JSON string
 * {url, canonicalUrl, title, author, text}, the shape ReadingArticlePolicy.Parse reads; text holds
 * one paragraph per block, blocks separated by a blank line. In reader view the text comes from the
 * #qualevia-reader container; otherwise the block of the page with the most paragraph text is used.
 */
(function () {
    var doc = document;
    var skip = 'nav,aside,footer,header,form,script,style,noscript,template,button,select,textarea,svg,iframe,[hidden],[aria-hidden="true"]';

    function clean(text) {
        return (text || '').replace(/\s+/g, ' ').trim();
    }

    function textOf(el) {
        return el.innerText !== undefined ? el.innerText : el.textContent;
    }

    function meta(selector) {
        var el = doc.querySelector(selector);
        return el ? clean(el.getAttribute('content')) : '';
    }

    // Same choice as the reader view: paragraph text counts fully for its parent and half for
    // its grandparent, and the highest total wins.
    function findRoot() {
        var scores = new Map();
        var best = null;
        var bestScore = 0;
        doc.body.querySelectorAll('p,pre,blockquote').forEach(function (p) {
            if (p.closest(skip)) return;
            var length = clean(textOf(p)).length;
            var parent = p.parentElement;
            var grandparent = parent && parent.parentElement;
            [[parent, length], [grandparent, length / 2]].forEach(function (pair) {
                if (!pair[0] || length === 0) return;
                var score = (scores.get(pair[0]) || 0) + pair[1];
                scores.set(pair[0], score);
                if (score > bestScore) { best = pair[0]; bestScore = score; }
            });
        });
        return best || doc.querySelector('article,main,[role="main"]') || doc.body;
    }

    function paragraphs(root, ignore) {
        var list = [];
        root.querySelectorAll('h2,h3,h4,h5,h6,p,li,blockquote,pre').forEach(function (el) {
            if (ignore && el.closest(ignore)) return;
            var outer = el.parentElement && el.parentElement.closest('p,li,blockquote,pre');
            if (outer && root.contains(outer)) return;
            var text = el.tagName === 'PRE' ? (el.textContent || '').replace(/\s+$/, '') : clean(textOf(el));
            if (text) list.push(text);
        });
        if (list.length === 0) list = textOf(root).split(/\n+/).map(clean).filter(Boolean);
        return list;
    }

    function findAuthor() {
        var value = meta('meta[name="author"]') || meta('meta[property="article:author"]');
        if (value && !/^https?:/i.test(value)) return value.slice(0, 100);
        var el = doc.querySelector('[itemprop="author"],[rel="author"],.author,.byline');
        return el ? clean(textOf(el)).slice(0, 100) : '';
    }

    if (!doc.body) return JSON.stringify({ url: location.href, text: '' });
    var view = doc.getElementById('qualevia-reader');
    var heading = view ? view.querySelector('h1') : doc.querySelector('h1');
    var canonical = doc.querySelector('link[rel="canonical"]');
    return JSON.stringify({
        url: location.href,
        canonicalUrl: (canonical && canonical.href) || meta('meta[property="og:url"]') || location.href,
        title: meta('meta[property="og:title"]') || (heading ? clean(heading.textContent) : '') || clean(doc.title),
        author: findAuthor(),
        text: (view ? paragraphs(view) : paragraphs(findRoot(), skip)).join('\n\n')
    });
})();
