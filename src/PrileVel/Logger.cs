/*
 * Filters log messages by severity and by a class tag, then writes each message that passes as one
 * Trace line made of a level marker, an optional thread id, time and tag, and the formatted text.
 * The static settings below are shared by every caller and take effect on the next Write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrileVel {
  
  public static class Logger {

    // Controls the type and detail of messages that are output.
    public enum LogLevel {All, ScopeTrace, Trace, Debug, Info, Warning, Error, Fatal, None};
    /// <summary>
    /// Write looks up the prefix here, so each LogLevel needs an entry.
    /// </summary>
    private static Dictionary<LogLevel, char> LogLevelText = new Dictionary<LogLevel, char>() {
      {LogLevel.All, ' '}, {LogLevel.ScopeTrace, '('}, {LogLevel.Trace, ')'}, {LogLevel.Debug, '*'}, {LogLevel.Info, '-'},
      {LogLevel.Warning, '?'}, {LogLevel.Error, '!'}, {LogLevel.Fatal, '%'}, {LogLevel.None, ' '}};

    public static LogLevel Level = LogLevel.Info;
    public static bool PrintClass = false;
    public static bool PrintThread = false;
    public static bool PrintTime = false;

    private static Regex ShownClasses = new Regex(@"^(?:.*)$", RegexOptions.Compiled);
    /// <summary>
    /// By default only an empty class tag is hidden.
    /// </summary>
    private static Regex HiddenClasses = new Regex(@"^(?:)$", RegexOptions.Compiled);

    /// <summary>
    /// The pattern is wrapped in an anchored group, so "Dev|Net" must match the whole tag: it
    /// passes "Dev" but not "Device".
    /// </summary>
    public static void ShowOnlyClasses(string regex) => ShownClasses = new Regex(@"^(?:" + regex + @")$", RegexOptions.Compiled);
    public static void HideClasses(string regex) => HiddenClasses = new Regex(@"^(?:" + regex + @")$", RegexOptions.Compiled);

    public static void Write(string CLASS, LogLevel level, string message, params object[] args) {
      // Levels compare in enum order, so with Level at Info the ScopeTrace, Trace and Debug
      // messages are dropped.
      if (level >= Level && ShownClasses.IsMatch(CLASS) && !HiddenClasses.IsMatch(CLASS))
        Trace.WriteLine(String.Format("{0}{1}{2}{3} {4}", LogLevelText[level],
        PrintThread ? String.Format(" #{0,-3}", Thread.CurrentThread.ManagedThreadId.ToString("D3")) : "",
        PrintTime ? DateTime.Now.ToString(" HH:mm:ss.fff") : "",
        PrintClass ? String.Format(" {0,6}", CLASS) : "", String.Format(message, args)));
    }
    
  }

}
