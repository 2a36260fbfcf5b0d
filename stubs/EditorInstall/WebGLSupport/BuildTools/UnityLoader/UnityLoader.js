// Stand-in for the editor's loader template: hands the page the build's file names and settings.
// {{{ COMPANY_NAME }}} {{{ PRODUCT_NAME }}} {{{ PRODUCT_VERSION }}} for {{{ UNITY_VERSION }}}
    var buildFiles = {
      loader: "{{{ LOADER_FILENAME }}}",
      data: "{{{ DATA_FILENAME }}}",
      framework: "{{{ FRAMEWORK_FILENAME }}}",
      code: "{{{ CODE_FILENAME }}}",
      memory: "{{{ MEMORY_FILENAME }}}",
      symbols: "{{{ SYMBOLS_FILENAME }}}",
      background: "{{{ BACKGROUND_FILENAME }}}"
    };

    var buildSettings = {
      width: {{{ WIDTH }}}, height: {{{ HEIGHT }}}, totalMemory: {{{ TOTAL_MEMORY }}},
      splashScreenStyle: "{{{ SPLASH_SCREEN_STYLE }}}", backgroundColor: "{{{ BACKGROUND_COLOR }}}",
      useWasm: {{{ USE_WASM }}}, useThreads: {{{ USE_THREADS }}}, webgl1: {{{ USE_WEBGL_1_0 }}}, webgl2: {{{ USE_WEBGL_2_0 }}},
      dataCaching: {{{ USE_DATA_CACHING }}}, decompressionFallback: "{{{ DECOMPRESSION_FALLBACK }}}",
      development: {{{ DEVELOPMENT_PLAYER }}}
    };
