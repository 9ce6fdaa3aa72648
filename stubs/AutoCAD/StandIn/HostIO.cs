// Stand-in for the CAD host: the channel between the host stand-in program (or a test) and the
// host API stand-in. The real host reads prompts from its command line and writes messages to it;
// here both go through these two delegates.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.StandIn
{
    public static class HostIO
    {
        private static readonly Queue<string> Pending = new Queue<string>();

        /// <summary>Reads the next input line (a prompt answer); null at end of input.</summary>
        public static Func<string?> ReadLine { get; set; } = () => null;

        /// <summary>Writes text to the command line (editor messages).</summary>
        public static Action<string> Write { get; set; } = text => Console.Write(text);

        /// <summary>Queues lines ahead of the input (SendStringToExecute, tests).</summary>
        public static void Enqueue(string line) { lock (Pending) Pending.Enqueue(line); }

        public static string? NextLine()
        {
            lock (Pending) if (Pending.Count > 0) return Pending.Dequeue();
            return ReadLine();
        }

        public static bool HasQueued { get { lock (Pending) return Pending.Count > 0; } }

        public static void Reset(IEnumerable<string>? lines = null)
        {
            lock (Pending)
            {
                Pending.Clear();
                if (lines != null) foreach (var line in lines) Pending.Enqueue(line);
            }
            ReadLine = () => null;
        }
    }
}
