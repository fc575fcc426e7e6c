/*
 * Turns the raw command-line arguments into flags and values that describe how the server was
 * started. The constructor keeps the raw array and a quoted copy, then parses them once. It sets
 * at most one command flag, for the first known key matching the parsed command, and reads that
 * command's own parameters. Finally it reads the wait and console output options for any parsed
 * result.
 */
using Oblatix.CyveTor.Server.Host.CommandLineParser;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server
{
    public class ServerStartupArguments
    {
        private const string KeyInitDb = "initdb";
        private const string KeyInstall = "install";
        private const string KeyUninstall = "uninstall";
        private const string KeyStart = "start";
        private const string KeyStop = "stop";
        private const string KeyAddAdmin = "addadmin";
        private const string KeyTestMode = "testmode";
        private const string KeyService = "service";
        private const string KeySetup = "setup";

        public bool InitDb { get; private set; }
        public bool NoAdmin { get; private set; }
        public bool Service { get; private set; }
        public bool Setup { get; private set; }
        public string? Port { get; private set; }
        public bool Install { get; private set; }
        public bool Uninstall { get; private set; }
        public bool Start { get; private set; }
        public bool MsiUpgrade { get; private set; }
        public bool PublicUrl { get; private set; }
        public bool Stop { get; private set; }
        public bool Wait { get; private set; }
        public bool AddAdmin { get; private set; }
        public bool TestMode { get; private set; }
        public string? Username { get; private set; }
        public string? Password { get; private set; }
        public string? ConsoleOutputFormat { get; private set; }
        public string? Arguments { get; private set; }
        public string[]? CommandLineArguments { get; private set; }

        /// <summary>
        /// True in every case except install, uninstall, start and stop, including initdb, setup,
        /// service, addadmin, testmode and an unmatched or missing command.
        /// </summary>
        public bool ConsoleHost => !Install && !Uninstall && !Start && !Stop;

        public ServerStartupArguments(string[] args)
        {
            CommandLineArguments = args;
            // Each argument is wrapped in double quotes and joined with spaces, so initdb and a b
            // become "initdb" "a b".
            Arguments = string.Join(" ", args.Select(a => "\"" + a + "\"").ToArray());

            // A null result leaves every flag false and every string property except the raw
            // copies null, which makes ConsoleHost true.
            var parserResult = CommandLineParser.Parse(args);

            // The else-if chain stops at the first key that matches the parsed command under
            // EqualsIgnoringCase.
            if (ContainsCommand(KeyInitDb, parserResult))
            {
                this.InitDb = true;
                // The null-forgiving operator holds because ContainsCommand returns false for a
                // null result, so this branch only runs with a parsed result.
                this.NoAdmin = parserResult!.Parameters.ContainsKey(CommandLineParser.NoAdminParam.Name);
            }
            else if (ContainsCommand(KeyService, parserResult))
            {
                this.Service = true;
            }
            else if (ContainsCommand(KeySetup, parserResult))
            {
                this.Setup = true;
                // Port stays null when absent, while MsiUpgrade and PublicUrl are true whenever
                // their parameter is present, whatever its value.
                this.Port = parserResult!.Parameters.GetValueOrDefault(CommandLineParser.PortParam.Name);
                this.MsiUpgrade = parserResult.Parameters.ContainsKey(CommandLineParser.MsiUpgradeParam.Name);
                this.PublicUrl = parserResult.Parameters.ContainsKey(CommandLineParser.PublicUrlParam.Name);
            }
            else if (ContainsCommand(KeyInstall, parserResult))
            {
                this.Install = true;
            }
            else if (ContainsCommand(KeyUninstall, parserResult))
            {
                this.Uninstall = true;
            }
            else if (ContainsCommand(KeyStart, parserResult))
            {
                this.Start = true;
            }
            else if (ContainsCommand(KeyStop, parserResult))
            {
                this.Stop = true;
            }
            else if (ContainsCommand(KeyAddAdmin, parserResult))
            {
                this.AddAdmin = true;
                this.Username = parserResult!.Parameters.GetValueOrDefault(CommandLineParser.UsernameParam.Name);
                this.Password = parserResult.Parameters.GetValueOrDefault(CommandLineParser.PasswordParam.Name);
            }
            else if (ContainsCommand(KeyTestMode, parserResult))
            {
                TestMode = true;
            }
            
            // Wait and ConsoleOutputFormat are read for any parsed result, even one whose command
            // matched no key.
            if (parserResult != null)
            {
                this.Wait = parserResult.Parameters.ContainsKey(CommandLineParser.WaitParam.Name);
                ConsoleOutputFormat = parserResult.Parameters.GetValueOrDefault(CommandLineParser.ConsoleOutputParam.Name);
            }

        }

        private bool ContainsCommand(string key, CommandLineParserResult? parserResult)
        {
            if(parserResult == null)
                return false;
            return parserResult.Command.EqualsIgnoringCase(key);
        }
    }
}
