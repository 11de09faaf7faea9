/*
 * Reads one command per line from standard input and runs it on a PLC built from the single
 * config-file argument, printing each call's result; the logger writes to plc.log. The loop ends
 * on quit or at end of input, and both exit with 0. A wrong argument count, or a null PLC from the
 * factory, exits with 1.
 */
using PRIRATIX.Device.PLC;
using PRIRATIX.Modular.Log;
using System;

namespace PlcConsole
{
    /// <summary>
    /// Builds one PLC from the config file given and runs typed commands on it, one a line.
    /// </summary>
    public static class Program
    {
        private const string Usage = "commands: run | stop | state | read NAME | write NAME VALUE | get NAME | set NAME VALUE | simulate true|false | ui | quit";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono PlcConsole.exe <config.json>");
                return 1;
            }
            Logger logger = new Logger("plc.log");
            PlcBase plc = PlcFactory.CreateInstanceByFile(args[0], logger);
            if (plc == null)
            {
                Console.WriteLine("no PLC for " + args[0] + ": brand and transport not supported");
                return 1;
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The limit of 3 pieces keeps everything after the second word in words[2], so a
                // VALUE may contain spaces. A blank line gives an empty array, which prints the
                // usage text.
                string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0] : "";
                object value;
                // Putting the word count in front of the command checks the name and the number of
                // arguments in one switch. For example, "read Speed" becomes "2read", while "read"
                // alone becomes "1read" and prints the usage.
                switch (words.Length + command)
                {
                    case "1run": Console.WriteLine(plc.Run()); break;
                    case "1stop": Console.WriteLine(plc.Stop()); break;
                    case "1state": Console.WriteLine(plc.State + " " + plc.Timestamp); break;
                    case "2read": Console.WriteLine(plc.ReadPLC(words[1], out value) + " " + value); break;
                    case "3write": Console.WriteLine(plc.WritePLC(words[1], words[2])); break;
                    case "2get": Console.WriteLine(plc.ReadRedis(words[1], out value) + " " + value); break;
                    case "3set": Console.WriteLine(plc.WriteRedis(words[1], words[2])); break;
                    // Only the exact text true turns simulation on; any other word passes false.
                    case "2simulate": Console.WriteLine(plc.SetRunMode(words[1] == "true")); break;
                    case "1ui": plc.OpenUI(); Console.WriteLine("ui"); break;
                    case "1quit": return 0;
                    default: Console.WriteLine(Usage); break;
                }
            }
            return 0;
        }
    }
}
