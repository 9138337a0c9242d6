using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CrmWorkflowDependencies.GraphBuilding
{
    /// <summary>
    /// Represents a dictionary collection with list of arguments passed via command line.
    /// </summary>
    class CmdArguments : IEnumerable<string>
    {
        Dictionary<string, string> _arguments;
        /// <summary>
        /// Initializes a new instance of the <see cref="CmdArguments"/> class.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public CmdArguments(string[] args)
        {
            _arguments = new Dictionary<string, string>();

            // The split limit of 3 gives one part for a bare value, two for a bare "-name" (empty
            // prefix plus name) and three for "-name=value" or "-name:value".
            Regex spliter = new Regex(@"^-{1,2}|^/|(?<=^(?:-{1,2}|/)[^=:'\""]*)[=:]",
              RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips at most one leading and one trailing quote, either kind, keeping the text
            // between them.
            Regex remover = new Regex(@"^['\""]?(.*?)['\""]?$",
              RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string param = null;
            string[] parts;

            // Valid parameters forms:
            // {-,/,--}param{ ,=,:}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 /param3:"Test-:-work" 
            //   /param4=happy -param5 '--=nice=--'
            foreach (string txt in args)
            {
                // Look for new parameters (-,/ or --) and a
                // possible enclosed value (=,:)
                parts = spliter.Split(txt, 3);

                switch (parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        // A bare value is attached to the parameter seen just before it, and only
                        // to the first such value; later bare values are dropped.
                        if (param != null)
                        {
                            // Duplicate names keep their first value throughout; later occurrences
                            // are ignored rather than overwriting.
                            if (!_arguments.ContainsKey(param))
                            {
                                _arguments.Add(param,
                                    remover.Replace(parts[0], "$1"));
                            }
                            param = null;
                        }
                        // else Error: no parameter waiting for a value (skipped)
                        break;

                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (param != null)
                        {
                            // A parameter followed directly by another parameter is treated as a
                            // flag and stored as "True".
                            if (!_arguments.ContainsKey(param))
                                _arguments.Add(param, bool.TrueString);
                        }
                        param = parts[1];
                        break;

                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (param != null)
                        {
                            // The same flag value is written here as lowercase "true", unlike the
                            // case above; anyone comparing values must allow for both spellings.
                            if (!_arguments.ContainsKey(param))
                                _arguments.Add(param, "true");
                        }

                        param = parts[1];

                        // Remove possible enclosing characters (",')
                        if (!_arguments.ContainsKey(param))
                        {
                            _arguments.Add(param, remover.Replace(parts[2], "$1"));
                        }

                        // An inline value completes the parameter, so a following bare value is
                        // not attached to it.
                        param = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if (param != null)
            {
                // A trailing parameter with no value becomes a flag.
                if (!_arguments.ContainsKey(param))
                    _arguments.Add(param, "true");
            }
        }

        public string this[string param]
        {
            // Throws KeyNotFoundException for an absent name; check HasParam first.
            get { return (_arguments[param]); }
        }

        public bool HasParam(string name)
        {
            return _arguments.ContainsKey(name);
        }


        /// <summary>
        /// Enumerates parameter names only, so Count() in Program counts distinct names.
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            return _arguments.Keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _arguments.Keys.GetEnumerator();
        }
    }
}
