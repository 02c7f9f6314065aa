/*
 * Rewrites SQL text from an SQLite-style dialect into SQL Server syntax. It tokenizes the text
 * with the TSQL tokenizer and rebuilds it from token texts, keeping whitespace tokens so untouched
 * parts keep their spacing. Convert runs a fixed series of function renames and argument
 * remappings through ReplaceMethod, then turns || chains into concat(...) calls through
 * ReplaceConcat. The class holds no state: each step takes a string, retokenizes it from scratch
 * and returns a new string. Both rewrite passes call themselves on their own output until a pass
 * finds nothing left to change, which is how nested calls and repeated chains get handled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TSQL;
using TSQL.Tokens;

namespace Calsafen.ETL.Lib.Database.Sql.Parser
{
    public static class SqliteToSqlServerSyntaxConverter
    {

        /// <summary>
        /// Each step works on the previous step's output, so the concat pass also sees text already
        /// moved into new calls: ifnull(a||b, c) first becomes ISNULL(a||b,c) and then
        /// ISNULL(concat(a,b),c).
        /// </summary>
        public static string Convert(string sqliteCode)
        {
            var result = sqliteCode;
            
            // Method name replacements
            // ifnull(x, y) and ISNULL(x, y) take their arguments in the same order.
            result = ReplaceMethod(result, "ifnull", "ISNULL", parameters => parameters.ToList());
            // The three-argument overload renames every identifier token with that name, whether
            // or not it is called, and leaves any arguments as written.
            result = ReplaceMethod(result, "execute", "EXEC");
            result = ReplaceMethod(result, "getdate", "sysdatetime");
            // hide and unhide go to the same target and differ only in the leading flag, so
            // hide(x) becomes Valeta.Valeta(1,x). Names are compared as whole identifier tokens,
            // so this pass does not touch unhide.
            result = ReplaceMethod(result, "hide", "Valeta.Valeta", parameters => new[] { "1" }.Concat(parameters).ToList());
            result = ReplaceMethod(result, "unhide", "Valeta.Valeta", parameters => new[] { "0" }.Concat(parameters).ToList());
            // Through PrependParameters, createtype(default) and createtype() both become
            // Valeta.DefineType(NULL,'TYPE',NULL).
            result = ReplaceMethod(result, "createtype", "Valeta.DefineType", parameters => PrependParameters(parameters, "NULL", "'TYPE'"));
            // The leading dump is inserted as bare text, so dump(a, b) becomes
            // Valeta.Command(dump,a,b).
            result = ReplaceMethod(result, "dump", "Valeta.Command", parameters => PrependParameters(parameters, "dump"));
            result = ReplaceMethod(result, "abort", "Valeta.Command", parameters => PrependParameters(parameters, "abort"));
            // emitdump is a separate identifier token, so the dump pass before it leaves it alone.
            result = ReplaceMethod(result, "emitdump", "Valeta.Command", parameters => PrependParameters(parameters, "emit"));

            // String concatenation replacement
            result = ReplaceConcat(result);
            
            return result;
        }

        /// <summary>
        /// Builds the argument list as the leading values followed by the caller's arguments. A
        /// single NULL takes the arguments' place when there are none or when the only argument is
        /// the word default in any casing. Two or more arguments are copied as they are, even if
        /// one of them is default.
        /// </summary>
        private static IList<string> PrependParameters(IList<string> parameters, params string[] leadingParameters)
        {
            var mapped = new List<string>(leadingParameters);
            if (parameters.Count == 1 && string.Equals(parameters[0], "default", StringComparison.OrdinalIgnoreCase))
            {
                mapped.Add("NULL");
            }
            else if (parameters.Count > 0)
            {
                mapped.AddRange(parameters);
            }
            else
            {
                mapped.Add("NULL");
            }

            return mapped;
        }
        
        /// <summary>
        /// Finds each call of originalName and re-emits it as newName with the arguments passed
        /// through parameterMapper. Arguments are the raw token text between top-level commas,
        /// trimmed of surrounding whitespace. The prefix goes before the rebuilt opening
        /// parenthesis, the suffix after the closing one. A call nested in another call's arguments
        /// is copied verbatim in one pass and converted by the recursive pass on the result.
        /// </summary>
        public static string ReplaceMethod(string code, string originalName, string newName, Func<IList<string>, IList<string>> parameterMapper, string prefix=null, string suffix=null)
        {
            // Use Regex to check if there's any relevant text in the code
            var pattern = $@"\b{Regex.Escape(originalName)}\b";
            // A case-insensitive whole-word check skips tokenizing when the name cannot appear; it
            // is one of the two points where the recursion stops.
            if (!Regex.IsMatch(code, pattern, RegexOptions.IgnoreCase))
            {
                return code; // No relevant code, return as is
            }
            
            var tokens = TSQLTokenizer.ParseTokens(code, false, true);
            var result = new StringBuilder();
            int i = 0;
            int parenthesesDepth = 0;
            // Outside a call, tokens are copied straight to the output. Once a call's "(" is seen,
            // tokens are only scanned for depth and argument bounds until the matching ")", where
            // the whole call is written at once.
            bool isProcessingTargetMethod = false;
            var currentParameters = new List<string>();
            int methodStart = -1;
            // Stays false when the name appears only as a bare identifier or in tokens that are
            // not identifiers; the method then returns the untouched input, which also stops the
            // recursion.
            bool foundMethod = false; // Track if we actually found and converted a method call

            while (i < tokens.Count)
            {
                if (!isProcessingTargetMethod)
                {
                    // Look for the target method name (identifier or function)
                    if (tokens[i].Type == TSQLTokenType.Identifier && 
                        string.Equals(tokens[i].Text, originalName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Append the new method name for a call; a bare name stays as written
                        var isCall = tokens.Skip(i + 1).SkipWhile(t => t.IsWhitespace()).FirstOrDefault() is { Type: TSQLTokenType.Character, Text: "(" };
                        // The lookahead skips whitespace before testing for "(", so ifnull (a, b)
                        // still counts as a call; a bare name is written unchanged.
                        result.Append(isCall ? newName : tokens[i].Text);
                        isProcessingTargetMethod = true;
                        currentParameters.Clear();

                        // Keep the whitespace between the method name and what follows
                        var whitespaceCount = tokens.Skip(i + 1).TakeWhile(t => t.IsWhitespace()).Count();
                        var whitespaceText = string.Concat(tokens.Skip(i + 1).TakeWhile(t => t.IsWhitespace()).Select(t => t.Text));
                        result.Append(whitespaceText);

                        // Moves i onto the first token after the name and its whitespace, both of
                        // which are already written.
                        i += whitespaceCount + 1; // Skip whitespace

                        if (i >= tokens.Count)
                        {
                            // Method name at the end of the code, nothing follows
                            break;
                        }
                        
                        // Check if this is actually a method call (has parentheses)
                        if (tokens[i].Type == TSQLTokenType.Character && tokens[i].Text == "(")
                        {
                            // This is a real method call, start processing
                            parenthesesDepth++;
                            // methodStart marks the first token of the current argument, here the
                            // one right after "(". The call's own parenthesis counts as depth 1.
                            i++;
                            foundMethod = true;
                            methodStart = i;
                        }
                        else
                        {
                            // Not a method call, just reset and continue with this token
                            isProcessingTargetMethod = false;
                            // i is not advanced, so the token after the bare name goes through the
                            // outer branch on the next loop.
                            currentParameters.Clear();
                            methodStart = -1;
                        }
                    }
                    else
                    {
                        result.Append(tokens[i].Text);
                        i++;
                    }
                }
                else
                {
                    // Processing inside target method
                    if (tokens[i].Type == TSQLTokenType.Character)
                    {
                        // None of these tokens are written here; the call is later rebuilt from
                        // the collected argument text.
                        switch (tokens[i].Text)
                        {
                            case "(":
                                parenthesesDepth++;
                                break;
                            case ")":
                                parenthesesDepth--;
                                if (parenthesesDepth == 0)
                                {
                                    // End of method, map parameters
                                    if (methodStart >= 0)
                                    {
                                        // The last argument runs from methodStart to just before
                                        // the closing parenthesis. Empty text is dropped, so f()
                                        // yields an empty list and f(a,) yields only a.
                                        var paramString = string.Concat(tokens.Skip(methodStart).Take(i - methodStart)
                                            .SkipWhile(t => t.IsWhitespace()).Reverse().SkipWhile(t => t.IsWhitespace())
                                            .Reverse().Select(t => t.Text));
                                        if (paramString.Length > 0)
                                            currentParameters.Add(paramString);
                                    }

                                    // Apply prefix if present
                                    if (prefix != null)
                                    {
                                        result.Append(prefix);
                                    }

                                    isProcessingTargetMethod = false;
                                    result.Append("(");
                                    // Arguments are joined with a bare comma, so ifnull(a, b)
                                    // comes out as ISNULL(a,b).
                                    result.Append(string.Join(",", parameterMapper(currentParameters)));
                                    result.Append(")");

                                    // Apply suffix if present
                                    if (suffix != null)
                                    {
                                        result.Append(suffix);
                                    }
                                }

                                break;
                            case ",":
                                // Depth 1 means directly inside the call's own parentheses. In
                                // ifnull(f(a,b),c) the comma inside f is at depth 2 and stays part
                                // of the first argument.
                                if (parenthesesDepth <= 1)
                                {
                                    // Parameter separator at method level
                                    if (methodStart >= 0)
                                    {
                                        var paramString = string.Concat(tokens.Skip(methodStart).Take(i - methodStart)
                                            .SkipWhile(t => t.IsWhitespace()).Reverse().SkipWhile(t => t.IsWhitespace())
                                            .Reverse().Select(t => t.Text));
                                        if (paramString.Length > 0)
                                            currentParameters.Add(paramString);
                                    }

                                    // The next argument starts after the comma; an empty argument
                                    // between two commas is dropped like any other empty text.
                                    methodStart = i + 1;
                                }

                                break;
                        }
                    }

                    i++;
                }
            }
            
            // If no method calls were found and converted, return original code
            if (!foundMethod)
            {
                return code;
            }
            
            // Handle unclosed method call
            if (isProcessingTargetMethod)
            {
                // Apply prefix if present
                if (prefix != null)
                {
                    result.Append(prefix);
                }
                
                result.Append("(");
                result.Append(string.Join(",", parameterMapper(currentParameters)));
                result.Append(")");
                
                // Apply suffix if present
                if (suffix != null)
                {
                    result.Append(suffix);
                }
            }
            
            // Recursively process until no more replacements are needed
            return ReplaceMethod(result.ToString(), originalName, newName, parameterMapper, prefix, suffix);
        }
        
        /// <summary>
        /// Renames every identifier token equal to originalName, ignoring case, with no check for a
        /// following parenthesis and no recursion. All other token texts are copied, so the output
        /// differs from the input only in the renamed names.
        /// </summary>
        public static string ReplaceMethod(string code, string originalName, string newName)
        {
            // Use Regex to check if there's any relevant text in the code
            var pattern = $@"\b{Regex.Escape(originalName)}\b";
            if (!Regex.IsMatch(code, pattern, RegexOptions.IgnoreCase))
            {
                return code; // No relevant code, return as is
            }
            
            // First check if there's any relevant text in the code before parsing TSQL
            if (code.IndexOf(originalName, StringComparison.OrdinalIgnoreCase) == -1)
            {
                return code; // No relevant code, return as is
            }
            
            var tokens = TSQLTokenizer.ParseTokens(code, false, true);
            var result = new StringBuilder();
            
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token.Type == TSQLTokenType.Identifier && 
                    string.Equals(token.Text, originalName, StringComparison.OrdinalIgnoreCase))
                {
                    result.Append(newName);
                }
                else
                {
                    result.Append(token.Text);
                }
            }
            
            return result.ToString();
        }
        
        /// <summary>
        /// Rewrites the first || chain into concat(...), then recurses on the new text so later
        /// chains are handled one per call. The left edge comes from walking back from the first
        /// ||, the right edge from walking forward and splitting on further || pairs. Everything
        /// outside those bounds is copied unchanged.
        /// </summary>
        public static string ReplaceConcat(string code)
        {
            // First check if there's any relevant text in the code before parsing TSQL
            if (code.IndexOf("||", StringComparison.OrdinalIgnoreCase) == -1)
            {
                return code; // No relevant code, return as is
            }
            
            var tokens = TSQLTokenizer.ParseTokens(code, false, true);
            
            // GetNextConcatToken tokenizes the same string the same way, so its index lines up
            // with tokens here. It returns -1 when the raw-text check passed but no two adjacent |
            // operator tokens exist.
            var n = GetNextConcatToken(code);
            
            // If no || found, return original code
            if (n < 0)
            {
                return code;
            }
            
            // Find the range of concatenation expression (backward)
            int concatStart = 0;
            int parenthesesDepth = 0;
            int i;
            // Walks left from the first || until it reaches a top-level keyword or operator, an
            // unmatched "(" or a top-level ",". That marks where the left operand starts, so
            // f(x, a||b) and x = a||b only take a.
            for (i = n - 1; i >= 0; i--)
            {
                // If we encounter SQL keywords or operators at parentheses depth 0, stop
                if (parenthesesDepth == 0 && (tokens[i].Type == TSQLTokenType.Keyword || tokens[i].Type == TSQLTokenType.Operator))
                {
                    break;
                }
                
                // concatStart follows the leftmost non-whitespace token passed, so whitespace
                // before the operand stays in the copied prefix.
                if (tokens[i].Type != TSQLTokenType.Whitespace)
                {
                    concatStart = i;
                }
                
                if (tokens[i].Type == TSQLTokenType.Character)
                {
                    switch (tokens[i].Text)
                    {
                        case ")":
                            parenthesesDepth++;
                            break;
                        case "(":
                            // A "(" that closes a ")" seen earlier only lowers the depth. One met
                            // at depth 0 is the unmatched parenthesis the operand sits in.
                            if (parenthesesDepth-- > 0)
                            {
                                break;
                            }

                            // The operand starts after that parenthesis, and setting i to -1 ends
                            // the loop.
                            concatStart = i + 1;
                            i = -1;
                            break;
                        case ",":
                            if (parenthesesDepth <= 0)
                            {
                                concatStart = i + 1;
                                i = -1;
                            }

                            break;
                    }   
                }
            }
            
            // Extract left operand (non-whitespace token sequence)
            var parameters = new List<string>();
            // For SELECT a || b FROM t the walk stops at SELECT, so the left operand is the text
            // from a up to the first pipe, trimmed to a.
            var leftOperand = tokens.Skip(concatStart)
                .Take(n - concatStart)
                .SkipWhile(o => o.IsWhitespace())
                .Reverse()
                .SkipWhile(o => o.IsWhitespace())
                .Reverse();
            parameters.Add(string.Concat(leftOperand.Select(c => c.Text)));
            
            // Find the range of concatenation expression (forward)
            int concatEnd = -1;
            parenthesesDepth = 0;
            // Holds the tokens of the operand being read; it is flushed into parameters at each
            // further || or end marker.
            var currentOperand = new List<TSQLToken>();
            
            // Starts after both pipe tokens of the first ||.
            for (i = n + 2; i < tokens.Count; i++)
            {
                // A keyword at parentheses depth 0 ends the expression
                if (tokens[i].Type == TSQLTokenType.Keyword && parenthesesDepth == 0)
                {
                    // In SELECT a || b FROM t, FROM flushes b and ends the walk, and the tail from
                    // the space before FROM is kept.
                    var rightOperand = currentOperand.SkipWhile(o => o.IsWhitespace()).Reverse().SkipWhile(o => o.IsWhitespace()).Reverse();
                    parameters.Add( string.Concat( rightOperand.Select(o=> o.Text)));
                    currentOperand.Clear();
                    break;
                }
                
                // Handle parentheses balance
                if (parenthesesDepth > 0)
                {
                    // Inside parentheses every token, whitespace included, joins the operand and
                    // moves concatEnd past it, so a||f(x, y) keeps f(x, y) whole.
                    currentOperand.Add(tokens[i]);
                    concatEnd = i + 1;
                    switch (tokens[i].Text)
                    {
                        case "(":
                            parenthesesDepth++;
                            break;
                        case ")":
                            parenthesesDepth--;
                            break;
                    }
                    continue;
                }
                
                // Operators at top level
                if (tokens[i].Type == TSQLTokenType.Operator)
                {
                    // A lone | stays in the operand. Only two adjacent | operators start the next
                    // operand, so a||b||c gives parameters a, b and c.
                    if (tokens[i].Text == "|")
                    {
                        // Check if next one is also |, if so it's another concatenation
                        if (tokens[i + 1].Type == TSQLTokenType.Operator && tokens[i+1].Text == "|")
                        {
                            var rightOperand = currentOperand.SkipWhile(o => o.IsWhitespace()).Reverse().SkipWhile(o => o.IsWhitespace()).Reverse();
                            parameters.Add( string.Concat( rightOperand.Select(o=> o.Text)));
                            currentOperand.Clear();
                            // Skips the second pipe of the pair.
                            i++;
                        }
                        else
                        {
                            currentOperand.Add(tokens[i]);
                        }
                    }
                    else
                    {
                        var rightOperand = currentOperand.SkipWhile(o => o.IsWhitespace()).Reverse().SkipWhile(o => o.IsWhitespace()).Reverse();
                        parameters.Add( string.Concat( rightOperand.Select(o=> o.Text)));
                        currentOperand.Clear();
                        // Any other top-level operator ends the chain; setting i to tokens.Count
                        // exits the loop with concatEnd just past the last non-whitespace token
                        // read.
                        i = tokens.Count;
                    }
                    continue;
                }
                
                // Parentheses start
                if (tokens[i].Text == "(")
                {
                    // The opening parenthesis sends its contents through the nested branch above;
                    // concatEnd only moves once inner tokens are read.
                    currentOperand.Add(tokens[i]);
                    parenthesesDepth++;
                    continue;
                }
                
                // A comma or an unmatched ")" at top level means the || expression is in function
                // arguments
                if (tokens[i].Text == "," || tokens[i].Text == ")")
                {
                    // The comma or parenthesis itself is not consumed, since concatEnd still
                    // points just past the last operand token.
                    var rightOperand = currentOperand.SkipWhile(o => o.IsWhitespace()).Reverse().SkipWhile(o => o.IsWhitespace()).Reverse();
                    parameters.Add( string.Concat( rightOperand.Select(o=> o.Text)));
                    currentOperand.Clear();
                    i = tokens.Count;
                    continue;
                }
                
                currentOperand.Add(tokens[i]);
                
                // Regular parsing
                if (!tokens[i].IsWhitespace())
                {
                    // concatEnd moves only past non-whitespace, so spaces before a terminator stay
                    // in the copied tail.
                    concatEnd = i + 1;
                }
            }
            
            // Reached when the loop ran out of tokens with an operand still open. concatEnd is set
            // to the end, and trailing whitespace is handed back below.
            if (currentOperand.Any())
            {
                var rightOperand = currentOperand.SkipWhile(o => o.IsWhitespace()).Reverse().SkipWhile(o => o.IsWhitespace()).Reverse();
                parameters.Add( string.Concat( rightOperand.Select(o=> o.Text)));
                currentOperand.Clear();
                concatEnd = tokens.Count;
            }
            
            // Build result - use concat method when there's || concatenation
            var resBuilder = new StringBuilder();
            
            // Tokens before concatStart are copied unchanged.
            foreach (var token in tokens.Take(concatStart))
            {
                resBuilder.Append(token.Text);
            }
            
            // Operands are joined with a bare comma, so a || 'x' || b becomes concat(a,'x',b).
            resBuilder.Append("concat(");
            resBuilder.Append(string.Join(",", parameters));
            resBuilder.Append(")");
            
            // Walks concatEnd back over whitespace tokens, so in x = a||b followed by a space the
            // space is kept after the concat call rather than dropped.
            for (; concatEnd > 0 && tokens[concatEnd - 1].IsWhitespace(); concatEnd--);
            
            foreach (var token in tokens.Skip(concatEnd))
            {
                resBuilder.Append(token.Text);
            }
            
            // Recurses for the next chain; once no || pair is left, the raw-text check or
            // GetNextConcatToken returns the text unchanged.
            return ReplaceConcat(resBuilder.ToString());
        }

        /// <summary>
        /// Returns the index of the first of two adjacent | operator tokens found after startIndex,
        /// or -1 if there is none. || is matched as that pair of tokens, not as a single token.
        /// </summary>
        private static int GetNextConcatToken(string code, int startIndex = 0)
        {
            var n = -1;
            var tokens = TSQLTokenizer.ParseTokens(code, false, true);
            // The loop starts one past startIndex because each step compares a token with the one
            // before it.
            for (int i = startIndex + 1; i < tokens.Count; i++)
            {
                if (tokens[i - 1].Type == TSQLTokenType.Operator && tokens[i].Type == TSQLTokenType.Operator &&
                    tokens[i - 1].Text == "|" && tokens[i].Text == "|")
                {
                    n = i-1;
                    break;
                }
            }

            return n;
        }
    }
}
