/*
 * Plain data types that hold the WebGL build settings of a build request, with public fields and
 * no logic. The tests set these members by name in the request and give enum values as names, such
 * as compressionFormat "Brotli" or "Disabled".
 */
namespace WebGLPlayerBuildProgram.Data
{
    public enum WebGLExceptionSupport
    {
        None,
        Full,
        FullWithStacktrace
    }

    public enum WebGLDebugSymbolMode
    {
        Full,
        ProfilerWithoutSymbols
    }

    public enum WebGLCompressionFormat
    {
        Disabled,
        Gzip,
        Brotli
    }

    /// <summary>
    /// One key and value for the page template; a test sets WELCOME and expects its value,
    /// unescaped, in index.html.
    /// </summary>
    public class TemplateCustomKey
    {
        public string key;
        public string value;
    }

    public class WebGLPlayerBuildConfig
    {
        public bool useEmbeddedResources;
        public bool useWasm;
        public WebGLExceptionSupport exceptionMode;
        public string modulesDirectory;
        public bool threadsSupport;
        public bool optimizeForSize;
        public WebGLDebugSymbolMode debugSymbolMode;
        public int totalMemory;
        public WebGLCompressionFormat compressionFormat;
        public bool decompressionFallback;
        public bool nameFilesAsHashes;
        public string templatePath;
        public string bundleVersion;
        public int defaultWebScreenWidth;
        public int defaultWebScreenHeight;
        public string splashScreenStyle;
        public string backgroundColor;
        public string backgroundImage;
        public bool useWebGL10;
        public bool useWebGL20;
        public bool dataCaching;
        public TemplateCustomKey[] templateCustomKeys;
    }
}
