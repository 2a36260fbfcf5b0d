// Stand-in for the editor's build backend and its tools: records build actions and runs each once, after the
// actions that make its inputs. A C# action runs in-process; a command action runs through /bin/sh -c.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using NiceIO;

namespace Bee.Core
{
    public class CSharpActionContext
    {
        public NPath[] Inputs { get; init; }
        public NPath[] Targets { get; init; }
    }

    public class Backend
    {
        public static Backend Current { get; } = new Backend();

        record BuildAction(string Name, NPath[] Targets, NPath[] Inputs, Action<CSharpActionContext> Run);

        readonly List<BuildAction> m_Actions = new List<BuildAction>();

        public void AddCSharpAction(string name, NPath[] targets, NPath[] inputs, Action<CSharpActionContext> run) =>
            m_Actions.Add(new BuildAction(name, targets, inputs, run));

        public void AddCSharpAction<T>(string name, NPath[] targets, NPath[] inputs, Action<CSharpActionContext, T> run, T data) =>
            AddCSharpAction(name, targets, inputs, context => run(context, data));

        // The values after the arguments are the editor backend's action options; this stand-in has no use for them.
        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string command, string[] arguments, params object[] options) =>
            AddCSharpAction(actionName, targetFiles, inputs, context => RunCommand(actionName, $"{command} {string.Join(" ", arguments)}"));

        static void RunCommand(string actionName, string commandLine)
        {
            var startInfo = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(commandLine);
            using var process = Process.Start(startInfo);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception($"Action '{actionName}' failed with exit code {process.ExitCode}: {commandLine}\n{output}");
        }

        // Runs every action registered so far, each once and after the actions whose targets it takes as inputs.
        public void Run()
        {
            var producers = new Dictionary<string, BuildAction>();
            foreach (var action in m_Actions)
                foreach (var target in action.Targets)
                    producers[target.MakeAbsolute().ToString()] = action;
            var done = new HashSet<BuildAction>();
            void RunAction(BuildAction action)
            {
                if (!done.Add(action))
                    return;
                foreach (var input in action.Inputs)
                    if (producers.TryGetValue(input.MakeAbsolute().ToString(), out var producer))
                        RunAction(producer);
                foreach (var target in action.Targets)
                {
                    Directory.CreateDirectory(target.Parent.ToString());
                    File.Delete(target.ToString());
                }
                action.Run(new CSharpActionContext { Inputs = action.Inputs, Targets = action.Targets });
            }
            try
            {
                foreach (var action in m_Actions.ToArray())
                    RunAction(action);
            }
            finally
            {
                m_Actions.Clear();
            }
        }
    }
}

namespace Bee.Tools
{
    public static class HostPlatform
    {
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static string Exe => IsWindows ? ".exe" : "";

        public static T Pick<T>(T linux, T mac, T windows) =>
            IsWindows ? windows : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? mac : linux;
    }

    public class CopyTool
    {
        public static CopyTool Instance() => new CopyTool();

        public NPath Setup(NPath destination, NPath source) => FilesHelper.SetupCopyFile(destination, source);
    }

    public static class FilesHelper
    {
        public static NPath SetupCopyFile(NPath destination, NPath source)
        {
            Bee.Core.Backend.Current.AddCSharpAction("Copy", new[] { destination }, new[] { source },
                context => File.Copy(source.ToString(), destination.ToString()));
            return destination;
        }
    }
}
