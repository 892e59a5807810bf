// Stand-in for the ink runtime (Ink.Runtime), which no registry here serves: it reads a plain story file of knots
// (=== name ===), lines with tags (# tag, above a line or after it), choices (* text, their content indented below),
// diverts (-> knot, -> END), calls of bound functions (~ f("list", 1), ~ x = f()) and {f(...)} or {variable} in text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ink.Runtime
{
	public class Choice
	{
		public string text;
		public int index;
		internal int target;
	}

	public class VariablesState
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public object this[string name]
		{
			get { return values.TryGetValue(name, out var value) ? value : null; }
			// This stub stores a value under any name, while the ink runtime throws when assigning
			// to a variable the story does not declare.
			set { values[name] = value; }
		}
	}

	public class Story
	{
		class Line
		{
			public int indent;
			public string text;
		}

		readonly List<Line> lines = new List<Line>();
		readonly Dictionary<string, int> knots = new Dictionary<string, int>();
		readonly Dictionary<string, Delegate> functions = new Dictionary<string, Delegate>();
		int pc;

		public List<string> currentTags { get; private set; } = new List<string>();
		public List<Choice> currentChoices { get; private set; } = new List<Choice>();
		public VariablesState variablesState { get; } = new VariablesState();

		/// <summary>
		/// This stub takes plain story text and parses it here, where the ink runtime's Story takes
		/// the story's compiled JSON.
		/// </summary>
		public Story(string source)
		{
			foreach (var raw in source.Replace("\r", "").Split('\n'))
			{
				var text = raw.Trim();
				if (text.Length == 0 || text.StartsWith("//"))
					continue;
				var knot = Regex.Match(text, @"^==+\s*(\w+)\s*=*$");
				if (knot.Success)
					knots[knot.Groups[1].Value] = lines.Count;
				lines.Add(new Line { indent = raw.Length - raw.TrimStart().Length, text = knot.Success ? "===" : text });
			}
		}

		bool AtEnd => pc >= lines.Count || lines[pc].text == "===" || lines[pc].text == "-> END";

		public bool canContinue => !AtEnd && !lines[pc].text.StartsWith("*");

		public void BindExternalFunction(string name, Func<object> function) => functions[name] = function;
		public void BindExternalFunction<T1>(string name, Func<T1, object> function) => functions[name] = function;
		public void BindExternalFunction<T1, T2>(string name, Func<T1, T2, object> function) => functions[name] = function;
		public void BindExternalFunction<T1, T2, T3>(string name, Func<T1, T2, T3, object> function) => functions[name] = function;
		public void BindExternalFunction<T1, T2>(string name, Action<T1, T2> function) => functions[name] = function;

		// Runs up to and through the next line of text and returns it; its tags are then in currentTags.
		public string Continue()
		{
			var tags = new List<string>();
			string output = null;
			while (output == null && !AtEnd)
			{
				var line = lines[pc];
				if (line.text.StartsWith("*"))
				{
					// The end of a chosen choice's content: go on after the whole set of choices.
					var indent = line.indent;
					while (pc < lines.Count && (lines[pc].indent > indent || lines[pc].indent == indent && lines[pc].text.StartsWith("*")))
						pc++;
					continue;
				}
				pc++;
				if (line.text.StartsWith("#"))
					tags.Add(line.text.Substring(1).Trim());
				else if (line.text.StartsWith("~"))
					Execute(line.text.Substring(1).Trim());
				else if (line.text.StartsWith("->"))
					Divert(line.text.Substring(2).Trim());
				else
				{
					var parts = line.text.Split('#');
					tags.AddRange(parts.Skip(1).Select(t => t.Trim()));
					output = Interpolate(parts[0]).Trim() + "\n";
				}
			}
			currentTags = tags;
			FindChoices();
			// With nothing left to run, this stub returns an empty string; the ink runtime throws
			// instead, asking to check canContinue before calling Continue.
			return output ?? "";
		}

		public void ChooseChoiceIndex(int index)
		{
			pc = currentChoices[index].target;
			FindChoices();
		}

		public void ChoosePathString(string path)
		{
			Divert(path);
			FindChoices();
		}

		void Divert(string target)
		{
			pc = target == "END" ? lines.Count : knots.TryGetValue(target, out var start) ? start + 1 : throw new ArgumentException("No knot named " + target);
		}

		void FindChoices()
		{
			currentChoices = new List<Choice>();
			if (AtEnd || !lines[pc].text.StartsWith("*"))
				return;
			var indent = lines[pc].indent;
			for (var i = pc; i < lines.Count && lines[i].indent >= indent && lines[i].text != "==="; i++)
				if (lines[i].indent == indent && lines[i].text.StartsWith("*"))
					currentChoices.Add(new Choice { text = Interpolate(lines[i].text.Substring(1).Trim()), index = currentChoices.Count, target = i + 1 });
		}

		void Execute(string statement)
		{
			var assignment = Regex.Match(statement, @"^(\w+)\s*=\s*(.+)$");
			if (assignment.Success)
				variablesState[assignment.Groups[1].Value] = Evaluate(assignment.Groups[2].Value);
			else
				Evaluate(statement);
		}

		string Interpolate(string text)
		{
			return Regex.Replace(text, @"\{([^}]*)\}", m => Convert.ToString(Evaluate(m.Groups[1].Value), CultureInfo.InvariantCulture));
		}

		// A call of a bound function, a quoted string, a whole number or a variable.
		object Evaluate(string expression)
		{
			expression = expression.Trim();
			var call = Regex.Match(expression, @"^(\w+)\((.*)\)$");
			if (call.Success)
			{
				var function = functions[call.Groups[1].Value];
				var parameters = function.GetType().GetMethod("Invoke").GetParameters();
				var arguments = Regex.Matches(call.Groups[2].Value, "\"[^\"]*\"|[^,\\s][^,]*").Select(a => Evaluate(a.Value)).ToArray();
				return function.DynamicInvoke(arguments.Select((a, i) => Convert.ChangeType(a, parameters[i].ParameterType, CultureInfo.InvariantCulture)).ToArray());
			}
			if (expression.StartsWith("\""))
				return expression.Trim('"');
			return int.TryParse(expression, out var number) ? number : variablesState[expression];
		}
	}
}
