/*
 * Reads the startup arguments into CommandLine, uses the Log.* options to configure the PrileVel
 * Logger, and optionally exports one language table. Startup applies the logger options first,
 * then writes every argument at Debug level, then handles Lang.Export. Exit flushes Trace so that
 * text buffered by a Log.File listener is written out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PrileVel;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;
using System.Threading;

namespace Megatester {
    public partial class App : Application {

        /// <summary>
        /// Set once in Application_Startup and null before that event runs.
        /// </summary>
        public CommandLine CommandLine;

        private void Application_Startup(object sender, StartupEventArgs e) {

            CommandLine = new CommandLine(e.Args);

            //
            // Logger
            //

            if (CommandLine.Arguments.ContainsKey("Log.Level") && Enum.TryParse(CommandLine.Arguments["Log.Level"], out Logger.LogLevel level)) {

                // Reached only when the value names a LogLevel member, so an unknown value leaves
                // the level unchanged; Enum.TryParse here is case-sensitive and also accepts
                // numeric strings such as "2".
                Logger.Level = level;
            }

            if (CommandLine.Arguments.ContainsKey("Log.File")) {

                // File.CreateText truncates an existing file, so each run starts a fresh log; the
                // writer stays open for the process and is flushed in Application_Exit.
                TextWriterTraceListener file = new TextWriterTraceListener(File.CreateText(CommandLine.Arguments["Log.File"]));
                Trace.Listeners.Add(file);
            }

            if (CommandLine.Arguments.ContainsKey("Log.ShowOnlyClasses")) {

                Logger.ShowOnlyClasses(CommandLine.Arguments["Log.ShowOnlyClasses"]);
            }

            if (CommandLine.Arguments.ContainsKey("Log.HideClasses")) {

                Logger.HideClasses(CommandLine.Arguments["Log.HideClasses"]);
            }

            if (CommandLine.Arguments.ContainsKey("Log.Print")) {

                string print = CommandLine.Arguments["Log.Print"];

                // These are substring tests, so a value such as "Class,Time" turns on both flags;
                // this code only ever sets flags to true.
                if (print.Contains("Class")) { Logger.PrintClass = true; }
                if (print.Contains("Thread")) { Logger.PrintThread = true; }
                if (print.Contains("Time")) { Logger.PrintTime = true; };
            }

            // Runs after the Log.* settings above, so they are already applied when each argument
            // is written.
            foreach (KeyValuePair<string, string> pair in CommandLine.Arguments) {

                PrileVel.Logger.Write("APP", PrileVel.Logger.LogLevel.Debug, "Arg {0} = {1}", pair.Key, pair.Value);
            }

            //
            // Make language database
            //

            if (CommandLine.Arguments.ContainsKey("Lang.Export")) {

                string lang = CommandLine.Arguments["Lang.Export"];

                Lang probe = Lang.Get();

                // Export happens only when the requested name exactly matches a listed language,
                // otherwise nothing is written; the output path is relative, so the file lands in
                // the current working directory.
                foreach (string probe_lang in probe.Languages) {

                    if (probe_lang == lang) {

                        probe.Current = lang;
                        probe.Export("Megatester.lng");
                    }
                }
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e) {

            Trace.Flush();
        }
    }
}
