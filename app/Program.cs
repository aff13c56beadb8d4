/*
 * Command-line entry that reads -project and -target, loads the project and builds the named
 * target with an MsWordTargetCompiler. It then prints the compiler's log and the output path. The
 * exit code is 0 on success and 1 on bad usage or on any exception. On failure the log is printed
 * too, once a compiler exists.
 */
using System;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultCompilerMsWordKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultBuild
{
    /// <summary>CatapultBuild -project FILE -target NAME: builds a Word target of a project.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string projectFile = null, targetName = null;
            // Arguments are read as flag/value pairs in any order. A trailing flag with no value
            // is ignored, unknown flags are skipped, and a repeated flag keeps its last value:
            // "-target Book -project p -target Web" gives target Web.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-project") projectFile = args[i + 1];
                else if (args[i] == "-target") targetName = args[i + 1];
            }
            if (projectFile == null || targetName == null)
            {
                Console.Error.WriteLine("Usage: CatapultBuild -project FILE -target NAME");
                return 1;
            }

            // Declared outside the try so the catch blocks can still print the log gathered before
            // a failure. It stays null when loading the project or finding the target throws.
            MsWordTargetCompiler compiler = null;
            try
            {
                compiler = CreateCompiler(projectFile, targetName);
                IUrl output = compiler.Compile();
                PrintLog(compiler);
                Console.WriteLine(output.ToFileSystemPath());
                return 0;
            }
            catch (TargetCompilerException e)
            {
                // A TargetCompilerException shows its ErrorID ahead of the message. Every other
                // exception, including the ArgumentException for an unknown target, prints only
                // its message.
                PrintLog(compiler);
                Console.Error.WriteLine("Error {0}: {1}", e.ErrorID, e.Message);
            }
            catch (Exception e)
            {
                PrintLog(compiler);
                Console.Error.WriteLine("Error: {0}", e.Message);
            }
            return 1;
        }

        /// <summary>Loads the project and creates the compiler of its target, as CatapultBuild does.</summary>
        public static MsWordTargetCompiler CreateCompiler(string projectFile, string targetName)
        {
            CatapultProject project = CatapultProject.Load(projectFile);
            CatapultTarget target = project.LookupTarget(targetName);
            // LookupTarget gives null for an unknown name. Throwing here lets Main report it
            // through its general catch.
            if (target == null)
                throw new ArgumentException(String.Format("The project has no target named \"{0}\".", targetName));
            return new MsWordTargetCompiler(project, target);
        }

        static void PrintLog(MsWordTargetCompiler compiler)
        {
            // Null when CreateCompiler threw before a compiler was made, so there is no log to
            // print.
            if (compiler == null) return;
            foreach (string line in compiler.Log)
                Console.WriteLine(line);
        }
    }
}
