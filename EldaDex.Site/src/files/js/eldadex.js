// Helpers for theme pages, served one by one: /process.aspx?c=loadscript&sn=eldadex&sf=ED_get,ED_esc
//s#ED_get
function ED_get(u,cb){var x=new XMLHttpRequest();x.open('GET',u);x.onload=function(){cb(x.responseText);};x.send();}
//e#ED_get
//s#ED_esc
function ED_esc(s){return String(s==null?'':s).replace(/[&<>"]/g,function(c){return {'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'}[c];});}
//e#ED_esc
//s#ED_q
function ED_q(k){var m=location.search.match(new RegExp('[?&]'+k+'=([^&]*)'));return m?decodeURIComponent(m[1]):'';}
//e#ED_q
