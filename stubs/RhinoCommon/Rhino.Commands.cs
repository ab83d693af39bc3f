// Stand-in for the Rhino host's RhinoCommon API (not served as a package): commands. A command registers
// itself when constructed (the host makes one instance of each command class of a plug-in) and is run
// by name through RhinoApp.RunScript.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public abstract class Command
    {
        static readonly List<Command> s_commands = new List<Command>();

        protected Command()
        {
            lock (s_commands)
            {
                // One instance per command class: a newer instance replaces an older one.
                s_commands.RemoveAll(c => c.GetType() == GetType());
                s_commands.Add(this);
            }
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static Command Find(string englishName)
        {
            lock (s_commands)
                return s_commands.LastOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        }

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}
