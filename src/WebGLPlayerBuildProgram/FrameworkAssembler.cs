using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;
using Bee.Tools;
using System.Text;

namespace WebGLPlayerBuildProgram
{
    class FrameworkAssembler
    {
        struct Data
        {
            public bool threadsSupport;
            public string source;
            public string[] jsprePlugins;
        }

        static void Run(CSharpActionContext context, Data data)
        {
            NPath source = data.source;

            var jsprePluginsText = new StringBuilder();

            foreach (var jsprePlugin in data.jsprePlugins)
            {
                var path = jsprePlugin.ToNPath();
                // Plugins are joined with ";\n" so each one ends as a separate statement after its
                // own trailing semicolons are removed.
                jsprePluginsText.Append((jsprePluginsText.Length != 0) ? ";\n" : "").Append(
                    // Replace CRLF with LF, UnityFramework.js.template has codes, "USER_JSPRE_PLACEHOLDER", in UNIX format and it cannot be replaced with CRLF text.
                    path.ReadAllText().Replace("\r\n", "\n")
                    // Trim all whitespace at the beginning and end, we don't want wrongly indented jspre plugins to break the main framework.
                    .Trim()
                    // We trim any trailing semicolon from the plugin, assume the plugin writer can end the plugin code with or without semicolon
                    .TrimEnd(';'));
            }

            // The quoted placeholder is replaced, so the template's string literal becomes the
            // plugin code itself.
            var source_text = source.ReadAllText().Replace("\"USER_JSPRE_PLACEHOLDER\"", jsprePluginsText.ToString());

            // With threads the worker script is appended and runs only where importScripts exists;
            // otherwise the whole source is wrapped in a function taking Module.
            context.Targets[0].WriteAllText(data.threadsSupport ?
                source_text + "\nif (typeof importScripts == \"function\") {\n" + source.Parent.Combine("pthread-main.js").ReadAllText() + "\n}\n"
:
"function unityFramework(Module) {\n" + source_text + "\n}\n"
            );
        }

        public static NPath Setup(
            bool threadsSupport,
            NPath destination,
            NPath source,
            NPath[] jsprePlugins
        )
        {
            // The worker script is listed as a dependency only when threads are on, matching when
            // Run reads it.
            var deps = new List<NPath> { source };
            deps.Add(jsprePlugins);
            if (threadsSupport)
                deps.Add(source.Parent.Combine("pthread-main.js"));

            Backend.Current.AddCSharpAction("FrameworkAssembler", new[] { destination }, deps.ToArray(),
            Run,
            new Data
            {
                threadsSupport = threadsSupport,
                source = source.ToString(),
                jsprePlugins = jsprePlugins.Select(p => p.ToString()).ToArray()
            });
            return destination;
        }
    }
}
