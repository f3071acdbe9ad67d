/* {$eldadex_pluginname}: sends visitors of the listed domains to https */
(function () {
    if (location.protocol != 'http:') return;
    var x = new XMLHttpRequest();
    x.open('GET', '{$eldadex_pluginpath}callback.ashx?action=getdomain');
    x.onload = function () {
        var c = JSON.parse(x.responseText);
        if (c.enable_ssl == '1' && (',' + String(c.domains).replace(/\s+/g, ',') + ',').indexOf(',' + location.hostname + ',') > -1)
            location.href = 'https:' + location.href.substring(5);
    };
    x.send();
})();
