// Stand-in for the tokenizer of the TSQL.Parser package, which is not served here.
// Written from its callers in src/Database/Sql/Parser: it splits T-SQL/SQLite text into tokens
// (whitespace, comments, identifiers, keywords, literals, operators, single characters) whose
// texts joined give back the input.
using TSQL.Tokens;

namespace TSQL
{
    public static class TSQLTokenizer
    {
        /// <summary>
        /// Only a subset of T-SQL reserved words; TSQL.Parser knows far more, so words such as
        /// MERGE or RETURN come out here as identifiers.
        /// </summary>
        private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "BEGIN", "BETWEEN", "BY", "CASE", "CAST", "CHECK",
            "COLLATE", "COLUMN", "CONSTRAINT", "CONVERT", "CREATE", "CROSS", "DECLARE", "DEFAULT", "DELETE",
            "DESC", "DISTINCT", "DROP", "ELSE", "END", "ESCAPE", "EXCEPT", "EXEC", "EXECUTE", "EXISTS", "FROM",
            "FULL", "GROUP", "HAVING", "IF", "IN", "INDEX", "INNER", "INSERT", "INTERSECT", "INTO", "IS", "JOIN",
            "KEY", "LEFT", "LIKE", "NOT", "NULL", "ON", "OR", "ORDER", "OUTER", "OVER", "PRIMARY", "RIGHT",
            "SELECT", "SET", "TABLE", "THEN", "TOP", "UNION", "UNIQUE", "UPDATE", "VALUES", "VIEW", "WHEN",
            "WHERE", "WITH"
        };

        public static List<TSQLToken> ParseTokens(string definition, bool useQuotedIdentifiers = false, bool includeWhitespace = false)
        {
            var tokens = new List<TSQLToken>();
            int i = 0;
            while (i < definition.Length)
            {
                int start = i;
                char c = definition[i];
                TSQLTokenType type;
                if (char.IsWhiteSpace(c))
                {
                    while (i < definition.Length && char.IsWhiteSpace(definition[i])) i++;
                    type = TSQLTokenType.Whitespace;
                }
                else if (c == '-' && Next(definition, i) == '-')
                {
                    while (i < definition.Length && definition[i] != '\n' && definition[i] != '\r') i++;
                    type = TSQLTokenType.SingleLineComment;
                }
                else if (c == '/' && Next(definition, i) == '*')
                {
                    int end = definition.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? definition.Length : end + 2;
                    type = end < 0 ? TSQLTokenType.IncompleteComment : TSQLTokenType.MultilineComment;
                }
                else if (c == '\'' || c == '"' || c == '[' || c == '`')
                {
                    char close = c == '[' ? ']' : c;
                    i = ReadQuoted(definition, i, close);
                    type = c == '\'' || (c == '"' && !useQuotedIdentifiers)
                        ? TSQLTokenType.StringLiteral
                        : TSQLTokenType.Identifier;
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(Next(definition, i))))
                {
                    while (i < definition.Length && (char.IsLetterOrDigit(definition[i]) || definition[i] == '.')) i++;
                    type = TSQLTokenType.NumericLiteral;
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    i++;
                    while (i < definition.Length && (char.IsLetterOrDigit(definition[i]) || definition[i] is '_' or '@' or '#' or '$')) i++;
                    // An @@ name such as @@ROWCOUNT comes out as Variable here, whereas
                    // TSQL.Parser gives it SystemVariable.
                    type = c == '@' ? TSQLTokenType.Variable
                        : Keywords.Contains(definition[start..i]) ? TSQLTokenType.Keyword
                        : TSQLTokenType.Identifier;
                }
                else
                {
                    i++;
                    type = "+-*/%=<>!|&^~".IndexOf(c) >= 0 ? TSQLTokenType.Operator : TSQLTokenType.Character;
                }

                if (includeWhitespace || type != TSQLTokenType.Whitespace)
                {
                    tokens.Add(new TSQLToken(definition[start..i], type));
                }
            }

            return tokens;
        }

        private static char Next(string text, int i) => i + 1 < text.Length ? text[i + 1] : '\0';

        // Reads a quoted run from its opening character; a doubled closing character stays inside.
        private static int ReadQuoted(string text, int i, char close)
        {
            i++;
            while (i < text.Length)
            {
                if (text[i] == close)
                {
                    if (Next(text, i) != close) return i + 1;
                    i++;
                }

                i++;
            }

            return i;
        }
    }
}

namespace TSQL.Tokens
{
    public enum TSQLTokenType
    {
        Whitespace,
        Character,
        Identifier,
        Keyword,
        Operator,
        Variable,
        StringLiteral,
        NumericLiteral,
        SingleLineComment,
        MultilineComment,
        IncompleteComment
    }

    public class TSQLToken
    {
        public TSQLToken(string text, TSQLTokenType type)
        {
            Text = text;
            Type = type;
        }

        public string Text { get; }

        public TSQLTokenType Type { get; }

        public bool IsWhitespace() => Type == TSQLTokenType.Whitespace;
    }
}
