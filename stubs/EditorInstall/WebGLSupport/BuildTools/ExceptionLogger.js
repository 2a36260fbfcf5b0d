// Stand-in: linked when exceptions are disabled, to log what would have been thrown.
Module.printErr = Module.printErr || function (text) { console.error(text); };
