/*
 * Parses arguments of the form name or name=value into a dictionary, and skips arguments that do
 * not match.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PrileVel
{
	public class CommandLine
	{
		public Dictionary<string, string> Arguments = new Dictionary<string, string>();

		static Regex ArgRegex = new Regex(@"^\s*(?<name>[_a-zA-Z\.][_a-zA-Z0-9\.]*)\s*(=\s*(?<value>.*))?$",
										  RegexOptions.Compiled);

		public CommandLine(string[] args)
		{
			foreach (string arg in args)
			{
				Match match = ArgRegex.Match(arg);

				if (match.Success)
				{
					// A bare name stores an empty value, and a repeated name keeps the last value
					// given.
					Arguments[match.Groups["name"].Value] = match.Groups["value"].Value.Trim();
				}
			}
		}
	}
}
