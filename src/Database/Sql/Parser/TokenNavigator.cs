/*
 * Moves one shared cursor through a T-SQL token list, either skipping whitespace and comment
 * tokens or collecting the tokens of a call's arguments. Every public method reads and moves the
 * same m_currentPosition, so where one call leaves the cursor is where the next begins. The skip
 * and read methods also return the tokens they passed, and callers can use or ignore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TSQL.Tokens;

namespace Calsafen.ETL.Lib.Database.Sql.Parser;

public class TokenNavigator 
{
    private readonly IList<TSQLToken> m_tokens;

    /// <summary>
    /// Starts at the first token; neither the setter nor CurrentToken checks bounds.
    /// </summary>
    private int m_currentPosition = 0;

    public TokenNavigator(IList<TSQLToken> tokens)
    {
        m_tokens = tokens;
    }

    public int CurrentPosition
    {
        get { return m_currentPosition; }
        set { m_currentPosition = value; }
    }

    public TSQLToken CurrentToken
    {
        // Indexes the list directly, so it throws when the cursor is past the end or negative.
        get { return m_tokens[CurrentPosition]; }
    }

    /// <summary>
    /// Stops on the first token that is not whitespace or a comment and leaves the cursor there.
    /// For example, with whitespace at 0, a comment at 1 and an identifier at 2, starting at 0
    /// leaves the cursor on 2 and returns those two skipped tokens.
    /// </summary>
    public IEnumerable<TSQLToken> SkipWhitespaces()
    {
        var start = CurrentPosition;

        while (CurrentPosition < m_tokens.Count)
        {
            switch (m_tokens[CurrentPosition].Type)
            {
                case TSQLTokenType.Whitespace when CurrentPosition < m_tokens.Count:
                case TSQLTokenType.SingleLineComment when CurrentPosition < m_tokens.Count:
                case TSQLTokenType.MultilineComment when CurrentPosition < m_tokens.Count:
                case TSQLTokenType.IncompleteComment when CurrentPosition < m_tokens.Count:
                    CurrentPosition++;
                    break;
                default:
                    {
                        return m_tokens.Skip(start).Take(CurrentPosition - start);
                    }
            }
        }

        // When only trivia remains, the cursor ends at Count and every token from the start is
        // returned.
        return m_tokens.Skip(start);
    }

    /// <summary>
    /// The cursor must be inside the list on entry. Unlike the forward skip, the result includes
    /// the non-trivia token it stops on. Starting at 5 with whitespace at 3 and 4 and an identifier
    /// at 2, the cursor lands on 2 and tokens 2 to 4 are returned.
    /// </summary>
    public IEnumerable<TSQLToken> SkipBackwardWhitespaces()
    {
        var start = CurrentPosition;

        while (CurrentPosition >= 0)
        {
            switch (m_tokens[CurrentPosition].Type)
            {
                case TSQLTokenType.Whitespace when CurrentPosition >= 0:
                case TSQLTokenType.SingleLineComment when CurrentPosition >= 0:
                case TSQLTokenType.MultilineComment when CurrentPosition >= 0:
                case TSQLTokenType.IncompleteComment when CurrentPosition >= 0:
                    CurrentPosition--;
                    break;
                default:
                    {
                        return m_tokens.Skip(CurrentPosition).Take(start - CurrentPosition);
                    }
            }
        }

        // With only trivia back to the beginning, the cursor ends at -1.
        return m_tokens.Take(start);
    }

    /// <summary>
    /// Does nothing unless the current token is an identifier. Otherwise it moves past the
    /// identifier and any trivia, then past one matching character token and more trivia.
    /// </summary>
    public void SkipToFirstMethodParameter()
    {
        if (CurrentToken.Type == TSQLTokenType.Identifier)
        {
            CurrentPosition++;

            SkipWhitespaces();

            if (CurrentPosition < m_tokens.Count 
                && CurrentToken.Type == TSQLTokenType.Character 
                && CurrentToken.Text == Dump.CxDB("mcjg", 772447531))
            {
                CurrentPosition++;
                SkipWhitespaces();
            }
        }
    }

    /// <summary>
    /// The first argument is the depth of nested openers. The token that ends the read is not
    /// consumed, so the cursor is left on it.
    /// </summary>
    public IEnumerable<TSQLToken> ReadNextParameter()
    {
        var braceLevel = 0;

        var start = CurrentPosition;

        while (CurrentPosition < m_tokens.Count)
        {
            if (m_tokens[CurrentPosition].Type == TSQLTokenType.Whitespace
                || m_tokens[CurrentPosition].Type == TSQLTokenType.SingleLineComment
                || m_tokens[CurrentPosition].Type == TSQLTokenType.MultilineComment
                || m_tokens[CurrentPosition].Type == TSQLTokenType.IncompleteComment)
            {
                CurrentPosition++;
                continue;
            }

            // Tokens other than characters belong to the parameter whatever their depth.
            if (m_tokens[CurrentPosition].Type != TSQLTokenType.Character)
            {
                CurrentPosition++;
                continue;
            }

            if (m_tokens[CurrentPosition].Text == Dump.CxDB("#/*)", -808226777))
            {
                braceLevel++;
            }
            else if (m_tokens[CurrentPosition].Text == Dump.CxDB("!\"#'", -1931203424))
            {
                braceLevel--;
                // A closing token that drops the level below zero ends the parameter without
                // being consumed. This lets the bracket that closes the enclosing call stop the
                // read, while a nested call's closing bracket stays in the parameter.
                if (braceLevel < 0)
                {
                    break;
                }
            }
            else if (m_tokens[CurrentPosition].Text == Dump.CxDB("$%&\u0019", 2079876774) && braceLevel <= 0)
            {
                break;
            }

            CurrentPosition++;
        }

        // Leading and trailing whitespace tokens are trimmed, but the cursor has already moved
        // past them.
        return m_tokens.Skip(start).Take(CurrentPosition - start).SkipWhile(t => t.IsWhitespace()).Reverse().SkipWhile(t => t.IsWhitespace()).Reverse();
    }

    /// <summary>
    /// Walks back a token at a time, skipping trivia, and looks at the token before the cursor.
    /// </summary>
    public IEnumerable<TSQLToken> SkipBackwardTo(params string[] skipSequences)
    {
        var count = 1;

        var start = this.CurrentPosition;

        while (CurrentPosition >= 0)
        {
            // This check is case-sensitive, while the check on the previous token ignores case.
            if (m_tokens[CurrentPosition].Type == TSQLTokenType.Character && skipSequences.Any(a => string.Equals(a, m_tokens[CurrentPosition].Text)))
            {
                count++;

                CurrentPosition--;
                break;
            }

            // Reaching index 0 without a match ends the walk, with the cursor left at 0.
            if (CurrentPosition - 1 < 0)
            {
                break;
            }

            if (m_tokens[CurrentPosition - 1].Type == TSQLTokenType.Character)
            {
                if (m_tokens[CurrentPosition - 1].Text == Dump.CxDB(")*+,", -759713663))
                {
                    if (count < 1)
                    {
                        CurrentPosition--;
                        return m_tokens.Skip(this.CurrentPosition).Take(start - CurrentPosition);
                    }
                }
                else if (skipSequences.Any(a => string.Equals(a, m_tokens[CurrentPosition - 1].Text, StringComparison.OrdinalIgnoreCase)))
                {
                    count--;
                    if (count < 1)
                    {
                        CurrentPosition--;
                        return m_tokens.Skip(this.CurrentPosition).Take(start - CurrentPosition);
                    }
                }
            }

            CurrentPosition--;

            this.SkipBackwardWhitespaces();
        }

        // Returned when no match ends the walk; it holds every token before the starting position.
        return m_tokens.Take(start);
    }

}
