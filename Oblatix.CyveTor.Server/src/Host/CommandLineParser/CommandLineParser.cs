/*
 * Splits a process argument array into a leading command word and a dictionary of recognised
 * options. Parse checks each argument after the first against the fixed Parameters table, ignoring
 * case. Options marked HasValue take the following argument as their value; the others get an
 * empty string. The command and the dictionary are returned together in a CommandLineParserResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Host.CommandLineParser
{
    public class CommandLineParameter
    {
        public string Name { get; }

        public bool HasValue { get; }

        public CommandLineParameter(string name, bool hasValue)
        {
            Name = name;
            HasValue = hasValue;
        }
    }

    public class CommandLineParser
    {
        private static readonly CommandLineParameter[] Parameters =
        {
            UsernameParam,
            PasswordParam,
            WaitParam,
            ConsoleOutputParam,
            NoAdminParam,
            PortParam,
            MsiUpgradeParam,
            PublicUrlParam,
        };

        /// <summary>
        /// Each of these properties returns a new instance on every read, so options are matched by
        /// Name and never by reference.
        /// </summary>
        public static CommandLineParameter NoAdminParam => new CommandLineParameter("-noadmin", false);
        public static CommandLineParameter UsernameParam => new CommandLineParameter("-u", true);
        public static CommandLineParameter PasswordParam => new CommandLineParameter("-p", true);
        public static CommandLineParameter WaitParam => new CommandLineParameter("-wait", false);
        public static CommandLineParameter ConsoleOutputParam => new CommandLineParameter("-f", true);
        public static CommandLineParameter PortParam => new CommandLineParameter("-port", true);
        public static CommandLineParameter MsiUpgradeParam => new CommandLineParameter("-msiupgrade", false);
        public static CommandLineParameter PublicUrlParam => new CommandLineParameter("-publicurl", false);

        public static CommandLineParserResult Parse(string[] args)
        {
            // With no arguments there is no command, so null is returned rather than an empty
            // result, and callers must check for it.
            if (args.Length < 1)
                return null;

            var command = args[0];
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var index = 1;
            while (index < args.Length)
            {
                // Arguments that match no known name are skipped. Example: ["service", "-U",
                // "bob", "-wait", "x"] yields command "service" and {"-u": "bob", "-wait": ""},
                // and "x" is ignored.
                var parameter = Parameters.FirstOrDefault(x => x.Name.Equals(args[index], StringComparison.OrdinalIgnoreCase));
                if (parameter != null)
                {
                    string parameterValue = null;
                    if (parameter.HasValue)
                    {
                        // The pre-increment moves onto the value, so the index++ at the end of the
                        // loop steps past it. A value option at the very end keeps a null value
                        // and is not stored. The next argument is taken as the value even if it is
                        // another option name.
                        if (args.Length > ++index)
                            parameterValue = args[index];
                    }
                    else
                    {
                        parameterValue = string.Empty;
                    }

                    // When an option is repeated, the first value seen is kept. Keys are stored in
                    // lower case.
                    if (parameterValue != null && !parameters.ContainsKey(parameter.Name.ToLower()))
                        parameters.Add(parameter.Name.ToLower(), parameterValue);
                }
                index++;
            }

            return new CommandLineParserResult(command, parameters);
        }
    }

    public class CommandLineParserResult
    {
        public string Command { get; }

        public Dictionary<string, string> Parameters { get; }

        public CommandLineParserResult(string command, Dictionary<string, string> parameters)
        {
            Command = command;
            Parameters = parameters;
        }
    }
}
