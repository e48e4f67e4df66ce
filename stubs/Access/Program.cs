// Stand-in for the Access app, the program that the installer embeds as its payload and that
// is not part of this repository. It only records how it was started: its arguments, as one
// line, are appended to Access.log beside its own exe.
using System;
using System.IO;

namespace Access {
    internal static class Program {
        private static void Main(string[] args) {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Access.log");
            File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
        }
    }
}
