/*
 * Runs the WebGL player build program, using the first argument as a directory where assemblies
 * the runtime cannot find are looked up.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Reflection;
using NiceIO;
using Bee.Core;
using Bee.Tools;

public static class PlayerBuildProgramTypeWrapper
{
  public static void Run (string[] args)
  {
    using (var playerBuildProgram = new WebGLPlayerBuildProgram.WebGLPlayer (args)) {
      playerBuildProgram.RunBuildProgram ();
    }
  }
}

public class Program {
	private static string s_AssemblySearchDir;


	/// <summary>
	/// An already loaded assembly with the same full name is returned first; otherwise the simple
	/// name (the text before the first comma) is tried as .dll, then .exe, in the search directory,
	/// and null lets the load fail.
	/// </summary>
	static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args) {
		var existingAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
		if (existingAssembly != null)
			return existingAssembly;

		var assemblyFile = s_AssemblySearchDir + "/" + args.Name.Split(',')[0];
		var pathWithDll = assemblyFile + ".dll";
		if (File.Exists(pathWithDll))
			return Assembly.LoadFrom(pathWithDll);

		var pathWithExe = assemblyFile + ".exe";
		if (File.Exists(pathWithExe))
			return Assembly.LoadFrom(pathWithExe);

		return null;
	}

	internal static void Main (string[] args)
  {
		s_AssemblySearchDir = args[0];
		// Registered before Run so assemblies the build program needs while running resolve
		// through the handler.
		AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;

    PlayerBuildProgramTypeWrapper.Run (args);
  }
}
