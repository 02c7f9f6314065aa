/*
 * Expands @{name} macro references in SQL text into the bodies of registered Macro objects, in
 * repeated passes until no reference remains. Each pass finds every reference with a regex and
 * resolves it against the macro list, preferring a platform-suffixed name. When a '(' follows a
 * reference, a small scanner splits the argument list, skipping whitespace, -- comments, quoted
 * literals and nested parentheses. The argument text is substituted for the macro's parameter
 * names before the body replaces the call. Macros must be registered through AddMacro before
 * GetExpression is called, since every pass reads the list.
 */
namespace Calsafen.ETL.Lib.Database.Macros
{
    using System.Text.RegularExpressions;
    using Definition.Sql;

    public class PlatformAwareSqlMacroProcessor : ISqlMacroProcessor
    {
        /// <summary>
        /// Stays null unless a constructor taking it is used; when set, a reference @{now} first
        /// looks for a macro named "now.&lt;suffix&gt;" and only then for "now".
        /// </summary>
        private readonly string? _platformNativeSuffix;
        /// <summary>
        /// Counts passes, not macros: with the default 5, four passes that replace something
        /// succeed, and a fifth pass that still finds a reference throws even if its output needs
        /// no further pass.
        /// </summary>
        private readonly int _maximumRecurrence;
        /// <summary>
        /// Searched in insertion order with case-insensitive names, so among duplicate names the
        /// first one added wins.
        /// </summary>
        private readonly IList<Macro> _macros;

        /// <summary>
        /// Uses a limit of 5 passes and no platform suffix.
        /// </summary>
        public PlatformAwareSqlMacroProcessor()
            : this(5)
        {
        }

        public PlatformAwareSqlMacroProcessor(string platformNativeSuffix)
            : this(5, platformNativeSuffix)
        {
        }

        public PlatformAwareSqlMacroProcessor(int maximumRecurrence, string platformNativeSuffix)
            : this(maximumRecurrence)
        {
            _platformNativeSuffix = platformNativeSuffix;
        }

        public PlatformAwareSqlMacroProcessor(int maximumRecurrence)
        {
            _macros = [];
            _maximumRecurrence = maximumRecurrence;
        }

        public void AddMacro(Macro macro)
        {
            _macros.Add(macro);
        }

        /// <summary>
        /// Starts the pass count at zero; SqlServerSqlMacroProcessor overrides this to post-process
        /// the expanded text.
        /// </summary>
        public virtual string GetExpression(string expression)
        {
            return GetExpression(expression, 0);
        }
        private string GetExpression(string expression, int depth)
        {
            // A reference is @{ followed by a name that starts with a word character or underscore
            // and contains no parenthesis, whitespace or '}'; dots are allowed, so @{fn.x} yields
            // the name "fn.x".
            var matches = Regex.Matches(expression, @"@\{(?<name>[_\w][^()\s}]*)\}", RegexOptions.IgnoreCase);
            // This is the only normal exit: recursion ends when a pass finds no reference.
            if (matches.Count == 0)
            {
                return expression;
            }

            // Matches are replaced from the highest index down so that earlier match positions
            // stay valid while the text grows or shrinks; every match of a pass is replaced, and
            // _maximumRecurrence limits only the passes that expanded macros need.
            foreach (var match in matches.OrderByDescending(m => m.Index))
            {
                var index = match.Index;
                var name = match.Groups["name"].Value;
                var length = match.Length;
                Macro? macro = null;
                if (_platformNativeSuffix is not null)
                {
                    macro = _macros.FirstOrDefault(m => string.Equals(m.Name, name + "." + _platformNativeSuffix, StringComparison.OrdinalIgnoreCase));
                }
                // Falls back to the plain name when no suffixed macro exists or no suffix is
                // configured.
                macro ??= _macros.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
                if (macro is null)
                {
                    throw new InvalidOperationException($"Context '{name}' not found");
                }

                // A reference counts as a call only when '(' directly follows the '}' and at least
                // one character comes after it; otherwise the macro must take no parameters.
                if (index + length + 1 < expression.Length && expression[length + index] == '(')
                {
                    var rest = expression[(match.Index + match.Length)..];
                    // rest starts at the '(', and consumedRest is the text from '(' through its
                    // matching ')', used below to cut out the whole call; "@{max}(a, b) x" gives
                    // arguments "a" and "b" and consumes "(a, b)".
                    var paramExpressions = GetParamsFromExpression(ref rest, 0, out string? consumedRest);
                    if (macro.ParamNames.Length != paramExpressions.Count)
                    {
                        throw new InvalidOperationException($"Macro '{macro.Name}' has {macro.ParamNames.Length} params, but {paramExpressions.Count} passed");
                    }

                    var replaced = macro.Expression;
                    for (var i = 0; i < macro.ParamNames.Length; i++)
                    {
                        var paramName = macro.ParamNames[i];
                        // Parameter names are matched literally and must start and end at a word
                        // boundary, so a parameter "a" rewrites neither "ab" nor "ba".
                        replaced = Regex.Replace(replaced, @"(?<!\w)" + Regex.Escape(paramName) + @"\b", paramExpressions[i]);
                    }
                    // The call is replaced together with its argument list and padded by a space
                    // on each side, which keeps the body from joining adjacent tokens.
                    expression = expression[..match.Index] + " " + replaced + " " + expression[(match.Index + match.Length + consumedRest!.Length)..];
                }
                else
                {
                    if (macro.ParamNames.Any())
                    {
                        throw new InvalidOperationException($"Macro '{name}' has {macro.ParamNames.Length} params, but none passed");
                    }
                    // Without arguments only the reference itself is replaced, with no padding.
                    expression = expression.Remove(index, length).Insert(index, macro.Expression);
                }
            }
            // Every pass that replaced something triggers another pass, since bodies and arguments
            // may themselves contain references.
            depth++;
            if (depth < _maximumRecurrence)
            {
                return GetExpression(expression, depth);
            }
            else
            {
                throw new InvalidOperationException("Too many recurrence.");
            }
        }

        /// <summary>
        /// Splits a parenthesized argument list at top-level commas, so "(a, f(b, c))" returns "a"
        /// and "f(b, c)". The scan begins at index 0 regardless of start, and the caller passes 0.
        /// </summary>
        private static List<string> GetParamsFromExpression(ref string text, int start, out string? consumedText)
        {
            consumedText = null;
            if (start < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Start index must not be negative.");
            }

            if (start >= text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Start index must be within the text.");
            }

            if (text[start] != '(')
            {
                throw new ArgumentException($"Unexpected char at {start}, expected '('", nameof(text));
            }

            var parCounter = 0;
            var previousParamStart = 0;
            var paramExpressions = new List<string>();
            for (var i = 0; i < text.Length; i++)
            {
                // Whitespace and -- comments are skipped before a character is read, but the
                // skipped text stays inside the argument slices.
                i += GetConsumedWhitespace(ref text, i);
                i += GetCommentLength(ref text, i);
                var ch = text[i];
                switch (ch)
                {
                    case '*': continue;
                    case '+': continue;
                    case '(':
                        // The outermost '(' moves the argument start past itself, from 0 to 1.
                        if (parCounter == 0)
                        {
                            previousParamStart++;
                        }
                        parCounter++;
                        break;
                    case ')':
                        parCounter--;
                        if (parCounter == 0)
                        {
                            // An empty list "()" yields no arguments, since the argument start and
                            // the ')' coincide.
                            if (previousParamStart < i)
                            {
                                paramExpressions.Add(text[previousParamStart..i]);
                            }
                            consumedText = text[start..(i + 1)];
                            return paramExpressions;
                        }
                        break;
                    case ',':
                        // Only commas at the outermost level split, so commas inside nested calls
                        // stay in the argument. The next argument starts after the comma and any
                        // whitespace, while the previous one keeps any whitespace before the
                        // comma.
                        if (parCounter <= 1)
                        {
                            paramExpressions.Add(text[previousParamStart..i]);
                            previousParamStart = i + 1 + GetConsumedWhitespace(ref text, i + 1);
                        }
                        break;
                    // Moves i to the closing quote, so commas and parentheses inside literals are
                    // ignored; the loop increment then steps past that quote.
                    case '\'' or '"':
                        var length = GetStringLiteralLength(ref text, i);
                        i += length;
                        break;
                    // Only checks that a ']' exists somewhere later; i moves to the first
                    // significant character after '[', and the bracket contents are still scanned.
                    case '[':
                        var j = i + 1;
                        j += GetConsumedWhitespace(ref text, j);
                        j += GetCommentLength(ref text, j);
                        if (text.IndexOf(']', j) == -1)
                        {
                            throw new ArgumentException("Open bracket is not closed.", nameof(text));
                        }
                        i = j;
                        break;
                }
            }
            return paramExpressions;
        }

        private static int GetConsumedWhitespace(ref string text, int start)
        {
            if (start < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Start index must not be negative.");
            }

            if (start >= text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Start index must be within the text.");
            }

            // Counts the run of whitespace that starts at start, giving 0 when that character is
            // not whitespace.
            return text.Skip(start).TakeWhile(char.IsWhiteSpace).Count();
        }

        private static int GetCommentLength(ref string text, int start)
        {
            if (start < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Start index must not be negative.");
            }

            if (start >= text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Start index must be within the text.");
            }

            // Two or fewer remaining characters count as no comment, so a bare "--" at the very
            // end is not skipped.
            if (start + 2 >= text.Length)
            {
                return 0;
            }

            if (text[start] != '-' || text[start + 1] != '-')
            {
                return 0;
            }

            var consumedChars = text.Skip(start + 2).TakeWhile(c => c != '\r' && c != '\n').Count();

            // The line breaks that follow the comment are included: "-- x\r\nb" at 0 gives 2 + 2 +
            // 2 = 6, which lands on 'b'.
            var consumedLineBreaks = text.Skip(start + 2 + consumedChars).TakeWhile(c => c == '\r' || c == '\n').Count();
            return 2 + consumedChars + consumedLineBreaks;
        }

        private static int GetStringLiteralLength(ref string text, int start)
        {
            if (start < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Start index must not be negative.");
            }

            if (start >= text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Start index must be within the text.");
            }
            // Returns the offset from the opening quote to its closing quote, so start plus the
            // result is the closing quote's index.
            var stringDelimitChar = text[start];
            if (stringDelimitChar != '\'' && stringDelimitChar != '\"')
            {
                throw new FormatException($"Unexpected char at {start}: {text[start]}");
            }

            for (var i = start; i < text.Length; i++)
            {
                var length = GetCommentLength(ref text, i);
                i += length;
                if (i == text.Length)
                {
                    break;
                }

                if (text[i] == stringDelimitChar)
                {
                    if (i + 1 == text.Length)
                    {
                        throw new ArgumentException($"Open string literal is not closed with {stringDelimitChar}");
                    }

                    var foundCharIndex = text.IndexOf(stringDelimitChar, i + 1);
                    if (foundCharIndex == -1)
                    {
                        throw new ArgumentException($"Open string literal is not closed with {stringDelimitChar}");
                    }

                    // A doubled delimiter is an escaped quote, so the scan resumes at the second
                    // quote and searches again: 'a''b' from 0 finds index 2, sees another quote at
                    // 3, then finds 5 and returns 5.
                    if (foundCharIndex + 1 < text.Length && text[foundCharIndex + 1] == stringDelimitChar)
                    {
                        i = foundCharIndex;
                        continue;
                    }

                    return foundCharIndex - start;
                }
            }

            return text.Length;
        }
    }
}
