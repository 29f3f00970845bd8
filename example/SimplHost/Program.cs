/*
 * Reads commands from standard input until it ends and hands each line to Run, which picks a
 * bridge by an optional digit prefix and then either sleeps or calls the public bridge method
 * whose name and argument count match the words. Bridge creates each bridge on first use and binds
 * every callback to a handler that prints it. The callback handler and Print share the Output
 * lock, and the handler also keeps LastLines so that a repeated, identical report for the same row
 * prints only once. All bridges are disposed when input ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using IxveVio;

namespace SimplHost
{
    /// <summary>
    /// Does the SIMPL+ program's part on a desktop: creates bridges, prints their callbacks and
    /// calls their public methods from lines read on standard input.
    /// </summary>
    public static class Program
    {
        private static readonly object Output = new object();
        /// <summary>
        /// Keyed by the digit prefix 1 to 9; an entry is made on first use and stays until input
        /// ends.
        /// </summary>
        private static readonly Dictionary<int, TorsarenRuntimeBridge> Bridges = new Dictionary<int, TorsarenRuntimeBridge>();
        /// <summary>
        /// Holds the last printed text for each callback row key; it is read and written only under
        /// the Output lock.
        /// </summary>
        private static readonly Dictionary<string, string> LastLines = new Dictionary<string, string>();
        /// <summary>
        /// Parameter names that identify a row; only the leading run of such parameters forms the
        /// dedupe key in Bridge.
        /// </summary>
        private static readonly string[] RowParameters = { "kind", "index", "slot", "channel" };

        public static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Run(line.Trim());
                }
                catch (Exception exception)
                {
                    // MethodInfo.Invoke wraps whatever the called method throws in a
                    // TargetInvocationException, and unwrapping it prints that method's own
                    // message. Parse failures, such as ushort.Parse on 70000, are caught here too,
                    // so one bad line never ends the loop.
                    Exception inner = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
                    Print("error: " + line.Trim() + ": " + inner.Message);
                }
            }
            // Reached only at end of input; no bridge is disposed any earlier.
            foreach (TorsarenRuntimeBridge bridge in Bridges.Values)
            {
                bridge.Dispose();
            }
        }

        private static void Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                return;
            }
            int number = 1;
            // Only a single digit from 1 to 9 followed by a colon selects a bridge: "3: Start"
            // goes to bridge 3, while "0:" or "12:" stays in the line and is read as part of the
            // method name.
            if (line.Length > 1 && line[1] == ':' && line[0] >= '1' && line[0] <= '9')
            {
                number = line[0] - '0';
                line = line.Substring(2).Trim();
            }
            List<string> words = Split(line);
            if (words.Count == 0)
            {
                return;
            }
            if (words[0] == "wait" && words.Count == 2)
            {
                // The number of seconds may be fractional and always uses a dot, whatever the
                // locale: "wait 0.5" sleeps 500 ms.
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                return;
            }
            TorsarenRuntimeBridge target = Bridge(number);
            // IsSpecialName drops property and event accessors such as get_X. Matching uses only
            // the name and the argument count, so of two overloads with the same count, the one
            // GetMethods lists first is called.
            MethodInfo method = typeof(TorsarenRuntimeBridge).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == words[0] && !m.IsSpecialName && m.GetParameters().Length == words.Count - 1);
            if (method == null)
            {
                throw new ArgumentException("no public method " + words[0] + " taking " + (words.Count - 1) + " arguments");
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // Only ushort parameters are parsed; every other parameter receives the raw word
                // as a string.
                values[i] = parameters[i].ParameterType == typeof(ushort)
                    ? (object)ushort.Parse(words[i + 1], CultureInfo.InvariantCulture)
                    : words[i + 1];
            }
            object result = method.Invoke(target, values);
            if (method.ReturnType != typeof(void))
            {
                // The result is wrapped in an array so the same Join that formats callback values
                // also formats it.
                Print("[" + number + "] " + method.Name + " = " + CallbackBinder.Join(new[] { result }));
            }
        }

        private static TorsarenRuntimeBridge Bridge(int number)
        {
            TorsarenRuntimeBridge bridge;
            if (!Bridges.TryGetValue(number, out bridge))
            {
                bridge = new TorsarenRuntimeBridge();
                // The handler runs for every callback the bridge raises; it captures number so
                // each printed line names its bridge.
                CallbackBinder.BindAll(bridge, delegate(string callback, ParameterInfo[] parameters, object[] values)
                {
                    string text = "[" + number + "] " + callback + " " + CallbackBinder.Join(values);
                    int rows = 0;
                    // Counts only the leading run of row parameters: for (index, slot, value) rows
                    // is 2, and for (value, index) it is 0, so the key then holds just the bridge
                    // number and callback name.
                    while (rows < parameters.Length && RowParameters.Contains(parameters[rows].Name))
                    {
                        rows++;
                    }
                    string key = number + " " + callback + " " + CallbackBinder.Join(values.Take(rows));
                    // One lock covers the dedupe check, the LastLines update and the write, so two
                    // identical reports for one key cannot both pass the check.
                    lock (Output)
                    {
                        // OperationCallback and DataCallback always print. Any other callback is
                        // dropped when its text equals the last text printed for the same key: a
                        // value for index 3 reported twice unchanged shows once, while a changed
                        // value or another index prints.
                        if (callback != "OperationCallback" && callback != "DataCallback")
                        {
                            string last;
                            if (LastLines.TryGetValue(key, out last) && last == text)
                            {
                                return;
                            }
                            LastLines[key] = text;
                        }
                        Console.WriteLine(text);
                    }
                });
                Bridges[number] = bridge;
            }
            return bridge;
        }

        /// <summary>
        /// Splits on spaces. A word that starts with a double quote runs to the closing quote and
        /// may hold spaces; inside it "" stands for one quote, so "" alone is an empty string. A
        /// quote inside an unquoted word (such as {"id":1}) is kept as it is.
        /// </summary>
        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (line[i] == ' ' || line[i] == '\t')
                {
                    i++;
                    continue;
                }
                StringBuilder word = new StringBuilder();
                if (line[i] != '"')
                {
                    while (i < line.Length && line[i] != ' ' && line[i] != '\t')
                    {
                        word.Append(line[i++]);
                    }
                    words.Add(word.ToString());
                    continue;
                }
                // An opening quote reads up to the matching closing quote; text right after the
                // closing quote, as in "ab"cd, starts a new word.
                i++;
                while (true)
                {
                    if (i >= line.Length)
                    {
                        throw new ArgumentException("unclosed quote");
                    }
                    // A doubled quote inside a quoted word becomes one literal quote, so "say
                    // ""hi""" yields the word say "hi".
                    if (line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        word.Append('"');
                        i += 2;
                    }
                    else if (line[i] == '"')
                    {
                        i++;
                        break;
                    }
                    else
                    {
                        word.Append(line[i++]);
                    }
                }
                words.Add(word.ToString());
            }
            return words;
        }

        private static void Print(string text)
        {
            // Shares the Output lock with the callback handler so that result and error lines
            // never interleave with callback lines.
            lock (Output)
            {
                Console.WriteLine(text);
            }
        }
    }
}
