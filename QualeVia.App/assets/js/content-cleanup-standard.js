/*
 * Standard content cleanup, run after each page load: hides cookie and consent banners. It hides
 * the containers of common consent tools, plus fixed or sticky boxes whose id or class names a
 * cookie, consent or GDPR notice. Nothing is clicked, so no choice is made for the user. When a
 * banner was hidden, scrolling locked by it is released. Returns a JSON string such as
 * {"cookieBanners":2}, counting the banners hidden on this page so far.
 */
(function () {
    var doc = document;
    var mark = 'data-qualevia-cleanup';
    var known = [
        '#onetrust-consent-sdk', '#onetrust-banner-sdk', '#CybotCookiebotDialog', '#CybotCookiebotDialogBodyUnderlay',
        '#usercentrics-root', '#didomi-host', '.qc-cmp2-container', '#truste-consent-track', '.fc-consent-root',
        '[id^="sp_message_container_"]', '#cmpbox', '#cmpboxrecall', '.osano-cm-window', '#cookiescript_injected',
        '#cookie-law-info-bar', '#moove_gdpr_cookie_info_bar', '#cookie-notice', '.cc-window', '.cc-banner',
        '#gdpr-cookie-notice', '#cookieConsent', '#cookie-consent', '.cookie-consent', '.cookie-banner', '#cookie-banner'
    ];
    var named = /(^|[-_\s])(cookie|cookies|consent|gdpr)([-_\s]|$)|cookie(banner|notice|consent|bar)/i;

    function hide(el) {
        // A box inside one already hidden is part of the same banner and is not counted again.
        if (!el || el === doc.body || el === doc.documentElement || el.closest('[' + mark + ']')) return;
        el.setAttribute(mark, 'cookie-banner');
        el.style.setProperty('display', 'none', 'important');
    }

    if (!doc.body) return JSON.stringify({ cookieBanners: 0 });
    doc.querySelectorAll(known.join(',')).forEach(hide);
    doc.body.querySelectorAll('div,section,aside,dialog,form').forEach(function (el) {
        var name = (el.id || '') + ' ' + (typeof el.className === 'string' ? el.className : '');
        if (!named.test(name)) return;
        var position = getComputedStyle(el).position;
        if (position === 'fixed' || position === 'sticky') hide(el);
    });

    var count = doc.querySelectorAll('[' + mark + ']').length;
    if (count > 0) {
        [doc.documentElement, doc.body].forEach(function (el) {
            if (getComputedStyle(el).overflowY === 'hidden') el.style.setProperty('overflow', 'auto', 'important');
        });
    }
    return JSON.stringify({ cookieBanners: count });
})();
