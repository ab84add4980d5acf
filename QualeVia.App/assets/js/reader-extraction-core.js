/*
 * Reader view template. Defines qualeviaReader(settings); ReaderScriptBuilder appends one call of
 * it with {fontSize, lineHeight, paper, background, text, title, secondary, border, accent, dark}.
 * The first call finds the block of the page with the most paragraph text, copies its headings,
 * paragraphs, lists, quotes, code and images into a #qualevia-reader container and hides the rest
 * of the page with a style sheet; later calls only restyle it. Returns a JSON string whose status
 * is "reader" when the view is shown and "empty" when the page has no text to show.
 * Nothing but the function is declared at top level, so the script can run again on the same page.
 */
function qualeviaReader(settings) {
    var s = settings || {};
    var doc = document;
    var skip = 'nav,aside,footer,header,form,script,style,noscript,template,button,select,textarea,svg,iframe,[hidden],[aria-hidden="true"],#qualevia-reader';

    function clean(text) {
        return (text || '').replace(/\s+/g, ' ').trim();
    }

    function textOf(el) {
        return el.innerText !== undefined ? el.innerText : el.textContent;
    }

    function color(value, fallback) {
        return /^#[0-9a-fA-F]{3,8}$/.test(value || '') ? value : fallback;
    }

    function number(value, fallback) {
        var n = Number(value);
        return isFinite(n) && n > 0 ? n : fallback;
    }

    function meta(selector) {
        var el = doc.querySelector(selector);
        return el ? clean(el.getAttribute('content')) : '';
    }

    // The element holding the most paragraph text; each paragraph counts fully for its parent
    // and half for its grandparent.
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

    function findAuthor() {
        var value = meta('meta[name="author"]') || meta('meta[property="article:author"]');
        if (value && !/^https?:/i.test(value)) return value.slice(0, 100);
        var el = doc.querySelector('[itemprop="author"],[rel="author"],.author,.byline');
        return el ? clean(textOf(el)).slice(0, 100) : '';
    }

    // Blocks in document order: {tag, text} or {tag:'img', src}. A block inside another block
    // (a paragraph in a list item) is left to its outer block.
    function extract() {
        var root = findRoot();
        var blocks = [];
        root.querySelectorAll('h2,h3,h4,h5,h6,p,li,blockquote,pre,img').forEach(function (el) {
            if (el.closest(skip)) return;
            var outer = el.parentElement && el.parentElement.closest('p,li,blockquote,pre');
            if (outer && root.contains(outer)) return;
            var tag = el.tagName.toLowerCase();
            if (tag === 'img') {
                var src = el.currentSrc || el.src;
                if (src && (el.naturalWidth || el.width || 0) >= 100) blocks.push({ tag: 'img', src: src });
                return;
            }
            var text = tag === 'pre' ? (el.textContent || '').replace(/\s+$/, '') : clean(textOf(el));
            if (text) blocks.push({ tag: /^h/.test(tag) ? 'h2' : tag === 'li' ? 'p' : tag, text: text });
        });
        if (blocks.length === 0) {
            textOf(root).split(/\n+/).map(clean).filter(Boolean).forEach(function (line) {
                blocks.push({ tag: 'p', text: line });
            });
        }
        var h1 = doc.querySelector('h1');
        return {
            title: meta('meta[property="og:title"]') || (h1 ? clean(textOf(h1)) : '') || clean(doc.title),
            author: findAuthor(),
            blocks: blocks
        };
    }

    function build(article) {
        var view = doc.createElement('div');
        view.id = 'qualevia-reader';
        view.setAttribute('data-scroll-y', String(Math.round(window.scrollY || 0)));
        var heading = doc.createElement('h1');
        heading.textContent = article.title;
        view.appendChild(heading);
        var line = doc.createElement('div');
        line.className = 'qv-meta';
        line.textContent = [article.author, location.hostname].filter(Boolean).join(' · ');
        view.appendChild(line);
        article.blocks.forEach(function (block) {
            var el = doc.createElement(block.tag);
            if (block.tag === 'img') el.src = block.src; else el.textContent = block.text;
            view.appendChild(el);
        });
        return view;
    }

    function css() {
        var bg = color(s.background, '#FFFFFF');
        var text = color(s.text, '#3A3934');
        var title = color(s.title, '#1A1A18');
        var secondary = color(s.secondary, '#7A7870');
        var border = color(s.border, '#EAE7E1');
        var accent = color(s.accent, '#2E6B5C');
        var r = '#qualevia-reader';
        return [
            'html.qualevia-reader body > *:not(#qualevia-reader){display:none !important;}',
            'html.qualevia-reader,html.qualevia-reader body{background:' + bg + ' !important;margin:0 !important;padding:0 !important;overflow:auto !important;color-scheme:' + (s.dark ? 'dark' : 'light') + ';}',
            r + '{display:block;box-sizing:border-box;max-width:720px;margin:0 auto;padding:48px 24px 96px;background:' + bg + ';color:' + text + ';' +
                'font-size:' + number(s.fontSize, 17) + 'px;line-height:' + number(s.lineHeight, 1.7) + ';font-family:"Segoe UI","Microsoft YaHei",sans-serif;text-align:left;}',
            r + ' h1{color:' + title + ';font-size:1.6em;line-height:1.3;margin:0 0 12px;font-weight:700;}',
            r + ' h2{color:' + title + ';font-size:1.2em;line-height:1.4;margin:1.4em 0 .6em;font-weight:700;}',
            r + ' .qv-meta{color:' + secondary + ';font-size:.85em;border-bottom:1px solid ' + border + ';padding-bottom:16px;margin-bottom:24px;}',
            r + ' p,' + r + ' blockquote,' + r + ' pre{margin:0 0 1em;color:inherit;font-size:inherit;line-height:inherit;}',
            r + ' blockquote{padding-left:1em;border-left:3px solid ' + border + ';color:' + secondary + ';}',
            r + ' pre{white-space:pre-wrap;font-family:Consolas,monospace;font-size:.9em;}',
            r + ' img{display:block;max-width:100%;height:auto;margin:0 auto 1em;}',
            r + ' a{color:' + accent + ';}'
        ].join('\n');
    }

    if (!doc.body) return JSON.stringify({ status: 'empty' });
    var view = doc.getElementById('qualevia-reader');
    if (!view) {
        var article = extract();
        if (article.blocks.length === 0) return JSON.stringify({ status: 'empty' });
        view = build(article);
        doc.body.appendChild(view);
        window.scrollTo(0, 0);
    }
    var style = doc.getElementById('qualevia-reader-style');
    if (!style) {
        style = doc.createElement('style');
        style.id = 'qualevia-reader-style';
        (doc.head || doc.documentElement).appendChild(style);
    }
    style.textContent = css();
    doc.documentElement.classList.add('qualevia-reader');
    var heading = view.querySelector('h1');
    return JSON.stringify({ status: 'reader', title: heading ? heading.textContent : '', paper: String(s.paper || '') });
}
