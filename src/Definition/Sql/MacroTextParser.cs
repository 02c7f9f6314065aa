/*
 * Reads macro definitions from text, where each one is a header line 'macro name' or 'macro
 * name(p1, p2)' followed by blank or indented lines that form its expression. Macros are yielded
 * lazily, so an EtlSerializationException for a bad header, or for any other non-blank line
 * outside a body, surfaces only when enumeration reaches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calsafen.ETL.Lib.Definition.Sql
{
    /// <summary>
    /// Parses SQL macro definitions from text
    /// </summary>
    public class MacroTextParser
    {
        /// <summary>
        /// Parses macro definitions from text
        /// </summary>
        /// <param name="text">The text containing macro definitions</param>
        /// <returns>An enumerable of parsed macros</returns>
        public IEnumerable<Macro> Parse(string text)
        {
            var macroStartRegex = new Regex(@"^macro\s+(?<name>[a-zA-Z_][0-9a-zA-Z_]*)(\((?<paramList>([a-zA-Z_][0-9a-zA-Z_]*)(\s*,\s*[a-zA-Z_][0-9a-zA-Z_]*)*)\))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Zero-width spaces become ordinary spaces so lines starting with one count as
            // indented; a CRLF ending splits into an extra empty line, which is skipped below.
            var lines = text.Replace('\u200B', ' ').Split(new[] { '\r', '\n' });
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].TrimEnd();
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // match root macro line
                if (line.StartsWith("macro"))
                {
                    var match = macroStartRegex.Match(line);
                    if (!match.Success)
                        throw new Serialization.Exceptions.EtlSerializationException("Invalid macro definition", "Invalid macro definition: '" + line + "'");

                    var macro = new Macro(match.Groups["name"].Value);
                    if (match.Groups["paramList"].Success)
                    {
                        var paramList = match.Groups["paramList"].Value.Split(',');
                        macro.ParamNames = paramList.Select(a => a.Trim()).ToArray();
                    }

                    // Counts the body as the following lines that are blank or start with
                    // whitespace; for 'macro f(a)', '  a + 1', '', 'macro g' the length is 2.
                    var length = lines.Skip(i + 1).TakeWhile(l => string.IsNullOrWhiteSpace(l) || char.IsWhiteSpace(l[0])).Count();
                    macro.Expression = string.Join(Environment.NewLine, lines.Skip(i + 1).Take(length).Where(l => !string.IsNullOrWhiteSpace(l))).Trim();
                    // Skips the body lines so the loop's own increment lands on the next header.
                    i += length;
                    yield return macro;
                }
                else
                {
                    // macro definitions must be top-level
                    throw new Serialization.Exceptions.EtlSerializationException("Invalid macro definition", "Invalid macro definition: '" + line + "'");
                }
            }
        }
    }
}
