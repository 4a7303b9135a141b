// Stand-in for the UCS terminal's COM library UCS_MALib.UCS_MA, which cannot be had here. Only the members the UCS
// driver of Melmebex calls. Load binds the object to the terminal whose folder it names (Terminal holds its state);
// eftp_do takes a command "ESC1;p=CMD;p=" + terminal id (8 digits) + operation code + parameters, or "" to read on:
// it returns "" with the next line of the answer in the response, and "complete" when the answer is read out.
// The first "" on a new handle is the login: its line names the terminal. Errors are "EVENT;E=NN" lines.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UCS_MALib
{
    public class UCS_MA
    {
        private const string CommandPrefix = "ESC1;p=CMD;p=";
        private static int lastHandle;
        private readonly Dictionary<string, Queue<string>> sessions = new Dictionary<string, Queue<string>>();
        private Terminal terminal;

        /// <summary>Загрузка библиотеки из папки терминала: "" - успешно, иначе текст ошибки</summary>
        public string Load(string binPath)
        {
            var settings = Path.Combine(binPath, "software.ini");
            if (!File.Exists(settings))
                return "software.ini not found";
            terminal = Terminal.At(Path.GetFullPath(binPath));
            terminal.ReadSettings(File.ReadAllLines(settings));
            return "";
        }

        public string eftp_create(string logPath)
        {
            var handle = Interlocked.Increment(ref lastHandle).ToString();
            sessions[handle] = null;
            return handle;
        }

        public string eftp_do(string handle, string cmd, ref string response)
        {
            if (terminal == null || !sessions.TryGetValue(handle ?? "", out var lines))
            {
                response = "EVENT;E=01Неверный дескриптор";
                return "";
            }
            if (cmd != "")
                lines = sessions[handle] = new Queue<string>(Execute(cmd));
            else if (lines == null)
                lines = sessions[handle] = new Queue<string>(terminal.Login());
            if (lines.Count == 0)
            {
                response = "";
                return "complete";
            }
            response = lines.Dequeue();
            return "";
        }

        public void eftp_destroy(string handle)
        {
            if (handle != null)
                sessions.Remove(handle);
        }

        public void Free()
        {
            terminal = null;
            sessions.Clear();
        }

        private IEnumerable<string> Execute(string cmd)
        {
            if (!cmd.StartsWith(CommandPrefix) || cmd.Length < CommandPrefix.Length + 9)
                return new[] { "EVENT;E=04Неверная команда" };
            var terminalId = cmd.Substring(CommandPrefix.Length, 8);
            return terminal.Execute(terminalId, cmd[CommandPrefix.Length + 8], cmd.Substring(CommandPrefix.Length + 9));
        }
    }
}
