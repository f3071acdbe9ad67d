/* {$eldadex_pluginname}: mailed replies become ticket replies; nothing to do in the pages
   (settings: {$eldadex_pluginpath}callback.ashx?c=getticketconfig, savepop, setenable; a scheduler calls ?c=runpop) */
