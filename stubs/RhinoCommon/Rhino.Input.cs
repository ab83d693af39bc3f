// Stand-in for the Rhino host's RhinoCommon API (not served as a package): command-line prompts. Every
// prompt takes its answer from RhinoInputQueue, which the host program (from standard input) or a
// test fills. No answer left means the user pressed Escape; an empty answer means Enter.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Commands;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, String = 17, Object = 20 }

    /// <summary>Host: the answers typed at the command line, in order.</summary>
    public static class RhinoInputQueue
    {
        /// <summary>Host: answers still to be given, one per prompt (file dialogs take a path).</summary>
        public static ConcurrentQueue<string> Answers { get; } = new ConcurrentQueue<string>();

        /// <summary>Host: read from when <see cref="Answers"/> is empty (e.g. Console.In); a null line is Escape.</summary>
        public static TextReader Fallback { get; set; }

        public static void Enqueue(params string[] answers)
        {
            foreach (var a in answers) Answers.Enqueue(a ?? "");
        }

        /// <summary>Shows the prompt and takes the next answer; false when there is none (Escape).</summary>
        internal static bool Next(string prompt, out string answer)
        {
            RhinoApp.WriteLine((prompt ?? "") + ":");
            if (!Answers.TryDequeue(out answer))
                answer = Fallback?.ReadLine();
            if (answer == null) return false;
            answer = answer.Trim();
            return true;
        }
    }

    public static class RhinoGet
    {
        /// <summary>
        /// Asks for a string. Enter keeps a non-empty current value (Success), or gives Nothing when
        /// <paramref name="acceptNothing"/>, else Cancel; Escape gives Cancel.
        /// </summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            if (!RhinoInputQueue.Next(prompt, out var answer)) return Result.Cancel;
            if (answer.Length > 0) { outputString = answer; return Result.Success; }
            if (!string.IsNullOrEmpty(outputString)) return Result.Success;
            return acceptNothing ? Result.Nothing : Result.Cancel;
        }

        /// <summary>
        /// Asks a yes/no question answered by <paramref name="onPrompt"/>/<paramref name="offPrompt"/>
        /// (or yes/no, true/false). Enter keeps the current value (Success when
        /// <paramref name="acceptNothing"/>, else Cancel); anything else is a Failure.
        /// </summary>
        public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
        {
            if (!RhinoInputQueue.Next($"{prompt} ({offPrompt}/{onPrompt})", out var answer)) return Result.Cancel;
            if (answer.Length == 0) return acceptNothing ? Result.Success : Result.Cancel;
            bool Is(params string[] words) => words.Any(w => string.Equals(answer, w, StringComparison.OrdinalIgnoreCase));
            if (Is(onPrompt, "yes", "y", "true")) { boolValue = true; return Result.Success; }
            if (Is(offPrompt, "no", "n", "false")) { boolValue = false; return Result.Success; }
            return Result.Failure;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName, string value) { Index = index; EnglishName = englishName; Value = value; }
        /// <summary>1-based index, in the order the options were added.</summary>
        internal int Index { get; }
        public string EnglishName { get; }
        internal string Value { get; }
    }

    public abstract class GetBaseClass
    {
        protected string Prompt = "";
        protected readonly List<CommandLineOption> Options = new List<CommandLineOption>();
        protected string DefaultString;
        protected string LastString;
        protected CommandLineOption LastOption;
        protected GetResult LastResult = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => Prompt = prompt ?? "";
        public void SetDefaultString(string defaultValue) => DefaultString = defaultValue;
        public void AcceptString(bool enable) => AcceptsString = enable;
        protected bool AcceptsString;

        public int AddOption(string englishOption) => AddOption(englishOption, null);
        public int AddOption(string englishOption, string englishOptionValue)
        {
            Options.Add(new CommandLineOption(Options.Count + 1, englishOption, englishOptionValue));
            return Options.Count;
        }

        public CommandLineOption Option() => LastResult == GetResult.Option ? LastOption : null;
        public string StringResult() => LastString ?? "";

        /// <summary>The prompt as shown, with the options listed.</summary>
        protected string FullPrompt()
        {
            string s = Prompt;
            if (DefaultString != null) s += $" <{DefaultString}>";
            if (Options.Count > 0) s += " ( " + string.Join(" ", Options.Select(o => o.Value == null ? o.EnglishName : $"{o.EnglishName}={o.Value}")) + " )";
            return s;
        }

        /// <summary>Reads an answer: Escape → Cancel, a matching option → Option, else null (the caller decides).</summary>
        protected GetResult? ReadOptionOrString(out string answer)
        {
            LastString = null; LastOption = null;
            if (!RhinoInputQueue.Next(FullPrompt(), out answer)) return LastResult = GetResult.Cancel;
            var a = answer;
            var match = Options.FirstOrDefault(o => string.Equals(o.EnglishName, a, StringComparison.OrdinalIgnoreCase));
            if (match != null) { LastOption = match; return LastResult = GetResult.Option; }
            return null;
        }
    }

    public class GetString : GetBaseClass
    {
        /// <summary>Enter gives the default string when one is set, else Nothing; any other answer is the string.</summary>
        public GetResult Get()
        {
            var r = ReadOptionOrString(out var answer);
            if (r.HasValue) return r.Value;
            if (answer.Length == 0)
            {
                if (DefaultString == null) return LastResult = GetResult.Nothing;
                answer = DefaultString;
            }
            LastString = answer;
            return LastResult = GetResult.String;
        }

        /// <summary>Like <see cref="Get"/>, but the whole answer is the string (options are not matched).</summary>
        public GetResult GetLiteralString()
        {
            LastOption = null;
            if (!RhinoInputQueue.Next(FullPrompt(), out var answer)) return LastResult = GetResult.Cancel;
            if (answer.Length == 0)
            {
                if (DefaultString == null) return LastResult = GetResult.Nothing;
                answer = DefaultString;
            }
            LastString = answer;
            return LastResult = GetResult.String;
        }
    }

    public class GetOption : GetBaseClass
    {
        /// <summary>An option's name picks it; Enter gives Nothing; other text is a String only when strings are accepted.</summary>
        public GetResult Get()
        {
            var r = ReadOptionOrString(out var answer);
            if (r.HasValue) return r.Value;
            if (answer.Length == 0) return LastResult = GetResult.Nothing;
            if (AcceptsString) { LastString = answer; return LastResult = GetResult.String; }
            return LastResult = GetResult.Cancel;
        }
    }

    public class GetObject : GetBaseClass
    {
        readonly List<Guid> _picked = new List<Guid>();

        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        public int ObjectCount => _picked.Count;
        public DocObjects.ObjRef Object(int index) => new DocObjects.ObjRef(_picked[index]);

        /// <summary>
        /// Picks objects of the active document: the answer lists object ids (separated by spaces or
        /// commas), or "all", or "selected"; Enter takes the objects already selected. Needs at least
        /// <paramref name="minimumNumber"/> objects and at most <paramref name="maximumNumber"/> (0: no limit).
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            var r = ReadOptionOrString(out var answer);
            if (r.HasValue) return r.Value;
            if (doc == null) return LastResult = GetResult.Cancel;

            IEnumerable<Guid> ids;
            if (answer.Length == 0 || answer.Equals("selected", StringComparison.OrdinalIgnoreCase))
                ids = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id);
            else if (answer.Equals("all", StringComparison.OrdinalIgnoreCase))
                ids = doc.Objects.Where(o => o.Visible).Select(o => o.Id);
            else
            {
                var list = new List<Guid>();
                foreach (var word in answer.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    if (Guid.TryParse(word, out var id) && doc.Objects.Find(id) != null) list.Add(id);
                ids = list;
            }
            _picked.AddRange(ids.Distinct());
            if (_picked.Count == 0 && answer.Length == 0) return LastResult = GetResult.Nothing;
            if (_picked.Count < Math.Max(1, minimumNumber) || (maximumNumber > 0 && _picked.Count > maximumNumber))
            {
                _picked.Clear();
                return LastResult = GetResult.Cancel;
            }
            foreach (var id in _picked) doc.Objects.Find(id)?.Select(true);
            return LastResult = GetResult.Object;
        }
    }
}
