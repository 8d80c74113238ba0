/*
 * Commands parse, parse_grammar and suffixes for the text parser. Only parse does work; the other
 * two add fixed messages.
 */
using System;
using System.Collections.Generic;
using Jalsanix;

internal class ParserPlugin : DebuggerPlugin
{
    private string[] commands = { "parse", "parse_grammar", "suffixes" };

    public ParserPlugin(Interpreter interpreter)
        : base(interpreter)
    {
        HelpString = "parse - parse a line of text\n" +
                     "parse_grammar - shows the parse grammar\n" +
                     "suffixes - shows the suffixes";
    }

    public override string[] Commands { get { return commands; } }

    public override void Do(int commandIndex, string[] parameters, List<string> output)
    {
        if (commandIndex == 0)
        {
            string line = String.Empty;

            // Rejoins the arguments with a space after each, so "look" and "room" become "look
            // room ".
            for (int i = 0; i < parameters.Length; i++)
            {
                line = line + parameters[i] + " ";
            }

            List<string> words;
            bool syntaxFail;

            Interpreter.Vocabulary.Parse(null, line, out words, out syntaxFail);

            // An empty words list with no syntax failure prints the said-string built from the
            // parse results. A syntax failure prints its own message; otherwise the first entry of
            // words is reported as a failed word.
            if (!syntaxFail && words.Count == 0)
            {
            output.Add(Interpreter.Vocabulary.TryToGetSaidFromParseResults());
            }
            else if (syntaxFail)
            {
                output.Add("Syntax failed.");
            }
            else
            {
                output.Add("Word fail: " + words[0]);
            }
        }
        else if (commandIndex == 1)
        {
            output.Add("Parse grammar is too long.");
        }
        else if (commandIndex == 2)
        {
            output.Add("Not implemented.");
        }
    }
}
