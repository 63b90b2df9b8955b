/*
 * Parses ASCII Fbx text into an FbxDocument in two layers. Lex cuts the text into words, quoted
 * strings and the punctuation : , { } *, and skips whitespace and ';' comments; Peek and Next keep
 * a short lookahead of those tokens, lexed only on demand. ReadNode reads a name and a colon, then
 * ReadProperties, then an optional braced child list by calling itself; ReadProperty hands bare
 * words to ParseValue and '*' arrays to ReadArray. The text, index, line, column and lookahead
 * fields are one shared cursor that Read resets, so reads on one instance can't overlap. The
 * version is settled after the tree is built, because it may come from a node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FbxFileUtils
{
    /// <summary>
    /// Reads an ASCII Fbx document: "; comment" lines, and nodes written as
    /// <c>Name: property, property, ... { children }</c>, with arrays as <c>*N { a: v,v,v }</c>.
    /// Integers are read as long and reals as double, quoted text as string ("&amp;quot;" as a
    /// quote), and the bare words T/Y and F/N as bool. An array is int[] when all its values are
    /// integers that fit an int, long[] when they are integers, and double[] otherwise. A node with
    /// braces gets a trailing null entry in its Nodes, as a binary node gets for its null record.
    /// The version comes from the "; FBX 7.4.0 project file" line, else from
    /// FBXHeaderExtension/FBXVersion.
    /// Permissive reads what it can; Checked also fails on array counts that don't match and on
    /// unknown bare words; Strict also fails on empty properties and an unknown version.
    /// </summary>
    public class FbxAsciiReader
    {
        /// <summary>
        /// Kinds of token Lex produces. Word covers numbers, bare words such as T or Y, and node
        /// names alike, because the lexer doesn't tell them apart.
        /// </summary>
        private enum TokenType
        {
            Word,
            String,
            Colon,
            Comma,
            OpenBrace,
            CloseBrace,
            Star,
            End
        }

        /// <summary>
        /// One lexed token with the 1-based line and column of its first character, which the error
        /// messages report.
        /// </summary>
        private struct Token
        {
            public TokenType Type;
            public string Text;
            public int Line;
            public int Column;
        }

        /// <summary>
        /// Without the Multiline option, ^ anchors to the start of the whole text. The comment is
        /// therefore found only when it is the first non-whitespace content, since \s* also crosses
        /// line breaks.
        /// </summary>
        private static readonly Regex versionComment = new Regex(@"^\s*;\s*FBX\s+(\d+)\.(\d+)\.(\d+)\s+project file", RegexOptions.IgnoreCase);

        private readonly Stream stream;
        private readonly ErrorLevel errorLevel;
        /// <summary>
        /// The whole decoded input. Lex walks it by index, and ReadVersion scans it again for the
        /// version comment.
        /// </summary>
        private string text;
        /// <summary>
        /// Cursor into text. Line and column follow it through Advance, so each token carries its
        /// position.
        /// </summary>
        private int index;
        private int line;
        private int column;
        /// <summary>
        /// Tokens lexed ahead but not yet consumed. Peek fills it up to the requested offset and
        /// Next removes from its front, so each token is lexed only once.
        /// </summary>
        private readonly List<Token> lookahead = new List<Token>();

        /// <summary>
        /// Creates a new reader
        /// </summary>
        /// <param name="stream">The stream to read from, as UTF-8 unless it has another byte order mark</param>
        /// <param name="errorLevel">How strictly the input is checked</param>
        public FbxAsciiReader(Stream stream, ErrorLevel errorLevel = ErrorLevel.Checked)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            this.stream = stream;
            this.errorLevel = errorLevel;
        }

        /// <summary>
        /// Reads the whole document
        /// </summary>
        /// <returns>The parsed document</returns>
        public FbxDocument Read()
        {
            // The whole stream is read up front. A byte order mark is honoured, and leaveOpen true
            // keeps the caller's stream open after the reader is disposed.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 65536, true))
            {
                text = reader.ReadToEnd();
            }
            // The cursor, position and lookahead are reset before lexing, so nothing from an
            // earlier call carries into this one.
            index = 0;
            line = 1;
            column = 1;
            lookahead.Clear();

            var document = new FbxDocument();
            // Top level nodes are read until the end of input; each ReadNode consumes a whole node
            // together with its children.
            while (Peek(0).Type != TokenType.End)
            {
                // A stray '}' at the top level is skipped only in Permissive mode. Otherwise
                // ReadNode rejects it as a missing node name.
                if (Peek(0).Type == TokenType.CloseBrace && errorLevel == ErrorLevel.Permissive)
                {
                    Next();
                    continue;
                }
                document.Nodes.Add(ReadNode());
            }

            // The version is worked out after parsing, because its fallback reads a node of the
            // finished tree.
            document.Version = ReadVersion(document);
            return document;
        }

        private FbxVersion ReadVersion(FbxDocument document)
        {
            // Stays 0 when neither source gives a version.
            int version = 0;
            var match = versionComment.Match(text);
            if (match.Success)
            {
                // Example: "; FBX 7.4.0 project file" gives 7*1000 + 4*100 + 0*10 = 7400.
                version = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 1000
                    + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 100
                    + int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) * 10;
            }
            else
            {
                // When GetRelative finds nothing, the ?. leaves value null, which fails the
                // pattern below and keeps 0.
                var value = document.GetRelative("FBXHeaderExtension/FBXVersion")?.Value;
                // Only a positive long that fits an int is accepted. ParseValue yields long for
                // integer words, so a double or string property here is ignored.
                if (value is long number && number > 0 && number <= int.MaxValue)
                    version = (int)number;
            }

            // Strict rejects any number outside FbxVersion's defined values, including the 0 of a
            // missing version, and reports it at 1,1 since there is no token. The laxer levels
            // return the undefined number cast to the enum.
            if (errorLevel >= ErrorLevel.Strict && !Enum.IsDefined(typeof(FbxVersion), (FbxVersion)version))
                throw new FbxException(1, 1, $"Unknown version {version}");
            return (FbxVersion)version;
        }

        /// <summary>
        /// Builds the exception instead of throwing it, so callers write "throw Error(...)" and
        /// every such path visibly ends.
        /// </summary>
        private FbxException Error(Token token, string message)
        {
            return new FbxException(token.Line, token.Column, message);
        }

        /// <summary>
        /// Gives each token readable text for error messages. End has empty text, so it gets a name
        /// instead.
        /// </summary>
        private static string Describe(Token token)
        {
            switch (token.Type)
            {
                case TokenType.End:
                    return "end of file";
                case TokenType.String:
                    return "string \"" + token.Text + "\"";
                default:
                    return "'" + token.Text + "'";
            }
        }

        /// <summary>
        /// A node starts with a word directly followed by a colon. This two-token check separates a
        /// child node from a bare-word property, and it is reused for the "a:" inside arrays.
        /// </summary>
        private bool AtNodeStart(int offset)
        {
            return Peek(offset).Type == TokenType.Word && Peek(offset + 1).Type == TokenType.Colon;
        }

        /// <summary>
        /// Expects the next tokens to be the node's name and ':'. Afterwards the cursor sits after
        /// the node's closing brace, or after its last property when it has no braces.
        /// </summary>
        private FbxNode ReadNode()
        {
            var nameToken = Next();
            if (nameToken.Type != TokenType.Word)
                throw Error(nameToken, $"Expected a node name, found {Describe(nameToken)}");
            var colon = Next();
            if (colon.Type != TokenType.Colon)
                throw Error(colon, $"Expected ':' after {nameToken.Text}, found {Describe(colon)}");

            var node = new FbxNode { Name = nameToken.Text };
            ReadProperties(node);

            // Children exist only when '{' follows the properties. The loop reads child nodes
            // until the matching '}'.
            if (Peek(0).Type == TokenType.OpenBrace)
            {
                var open = Next();
                while (true)
                {
                    var token = Peek(0);
                    if (token.Type == TokenType.CloseBrace)
                    {
                        Next();
                        break;
                    }
                    // Reaching the end of input inside braces throws at the '{' position in
                    // Checked and Strict. Permissive keeps the children read so far.
                    if (token.Type == TokenType.End)
                    {
                        if (errorLevel >= ErrorLevel.Checked)
                            throw Error(open, $"Node {node.Name} is not closed");
                        break;
                    }
                    node.Nodes.Add(ReadNode());
                }
                // Closes a braced list the way a null record does in binary files, so both formats
                // look alike; a node written with empty braces gets just this null.
                node.Nodes.Add(null);
            }
            return node;
        }

        /// <summary>
        /// Reads comma-separated properties up to a node start, a brace or the end. For "a, , b", a
        /// is added, its comma consumed, the second comma taken as an empty slot (thrown in Strict,
        /// else skipped), then b added. For "a, {", reading stops after the comma.
        /// </summary>
        private void ReadProperties(FbxNode node)
        {
            if (!StartsProperty())
                return;

            while (true)
            {
                var token = Peek(0);
                if (token.Type == TokenType.Comma)
                {
                    // "Content: , ..." leaves a property out.
                    if (errorLevel >= ErrorLevel.Strict)
                        throw Error(token, $"Empty property in {node.Name}");
                }
                else
                {
                    // ReadProperty consumes exactly one value or a whole array; when no comma
                    // follows, the list is over.
                    node.Properties.Add(ReadProperty(node));
                    if (Peek(0).Type != TokenType.Comma)
                        return;
                }
                // Consumes the comma, whether it follows a property or marks an empty slot.
                Next();
                // A trailing comma ends the list when a node or a brace follows.
                if (!StartsProperty())
                    return;
            }
        }

        /// <summary>
        /// A comma counts as a start so that the loop handles an empty slot. A word counts unless
        /// ':' follows it, which makes it the next child node.
        /// </summary>
        private bool StartsProperty()
        {
            var token = Peek(0);
            switch (token.Type)
            {
                case TokenType.String:
                case TokenType.Star:
                case TokenType.Comma:
                    return true;
                case TokenType.Word:
                    return !AtNodeStart(0);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Strings are returned as lexed, with &amp;quot; already replaced; only words go through
        /// number and bool parsing.
        /// </summary>
        private object ReadProperty(FbxNode node)
        {
            var token = Next();
            switch (token.Type)
            {
                case TokenType.String:
                    return token.Text;
                case TokenType.Star:
                    return ReadArray(node, token);
                case TokenType.Word:
                    return ParseValue(token, node);
                default:
                    throw Error(token, $"Expected a property of {node.Name}, found {Describe(token)}");
            }
        }

        /// <summary>
        /// Integers are tried first, so "42" becomes long 42 rather than a double. "1.5" and "1e3"
        /// fail the long parse, which allows only a leading sign, and become doubles. Only the
        /// exact words T, Y, F and N become bools.
        /// </summary>
        private object ParseValue(Token token, FbxNode node)
        {
            if (long.TryParse(token.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
                return integer;
            if (double.TryParse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
                return real;
            switch (token.Text)
            {
                case "T":
                case "Y":
                    return true;
                case "F":
                case "N":
                    return false;
            }
            // Any other word throws in Checked and Strict; Permissive keeps the raw text as a
            // string property.
            if (errorLevel >= ErrorLevel.Checked)
                throw Error(token, $"Invalid value '{token.Text}' in {node.Name}");
            return token.Text;
        }

        /// <summary>
        /// Reads "N { a: v, ... }" after the star. The values are collected as text and given a
        /// type only once all of them are known.
        /// </summary>
        private object ReadArray(FbxNode node, Token star)
        {
            var countToken = Next();
            // NumberStyles.None accepts digits only, so "-1" or "+3" is not a valid count.
            if (countToken.Type != TokenType.Word
                || !long.TryParse(countToken.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
                throw Error(countToken, $"Expected an array length after '*' in {node.Name}, found {Describe(countToken)}");

            var open = Next();
            if (open.Type != TokenType.OpenBrace)
                throw Error(open, $"Expected '{{' after the array length in {node.Name}, found {Describe(open)}");

            var values = new List<string>();
            var first = Peek(0);
            // "*0 {}" has no "a:" and gives an empty array. Otherwise the word and ':' are skipped
            // without checking that the word is "a".
            if (first.Type != TokenType.CloseBrace)
            {
                if (!AtNodeStart(0))
                    throw Error(first, $"Expected 'a:' in the array of {node.Name}, found {Describe(first)}");
                Next();
                Next();
                // "a: }" with no values is accepted too.
                if (Peek(0).Type != TokenType.CloseBrace)
                {
                    while (true)
                    {
                        var value = Next();
                        // Each value must be a single word, so numbers written as quoted strings
                        // are rejected.
                        if (value.Type != TokenType.Word)
                            throw Error(value, $"Expected a number in the array of {node.Name}, found {Describe(value)}");
                        values.Add(value.Text);
                        if (Peek(0).Type != TokenType.Comma)
                            break;
                        Next();
                    }
                }
            }
            var close = Next();
            if (close.Type != TokenType.CloseBrace)
                throw Error(close, $"Expected '}}' at the end of the array of {node.Name}, found {Describe(close)}");

            // Permissive accepts any count, so "*3 {a: 1,2}" gives two values there.
            if (values.Count != count && errorLevel >= ErrorLevel.Checked)
                throw Error(star, $"Array of {node.Name} holds {values.Count} values, not {count}");

            var longs = new long[values.Count];
            bool integers = true;
            bool ints = true;
            // Stops at the first value that isn't an integer. "1,2,3" gives int[] {1,2,3};
            // "1,3000000000" gives long[] because the second value is beyond int; "1,2.5" stops at
            // 2.5 and falls through to double[].
            for (int i = 0; i < values.Count && integers; i++)
            {
                integers = long.TryParse(values[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out longs[i]);
                ints = ints && longs[i] >= int.MinValue && longs[i] <= int.MaxValue;
            }

            // An empty array ends up here as int[0], since both flags stay true.
            if (integers && ints)
                return Array.ConvertAll(longs, v => (int)v);
            if (integers)
                return longs;

            var doubles = new double[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                // A non-numeric word fails here at every error level, reported at the '*'.
                if (!double.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out doubles[i]))
                    throw Error(star, $"Invalid number '{values[i]}' in the array of {node.Name}");
            }
            return doubles;
        }

        /// <summary>
        /// Lexes lazily. The parser asks for at most offset 1, so at most two tokens are held.
        /// </summary>
        private Token Peek(int offset)
        {
            while (lookahead.Count <= offset)
                lookahead.Add(Lex());
            return lookahead[offset];
        }

        /// <summary>
        /// Calling Next at the end of the text keeps yielding End tokens, because Lex returns End
        /// every time there.
        /// </summary>
        private Token Next()
        {
            var token = Peek(0);
            lookahead.RemoveAt(0);
            return token;
        }

        /// <summary>
        /// The only place index moves, so line and column stay in step with it. A '\n' starts a new
        /// line at column 1; any other char, '\r' included, adds a column.
        /// </summary>
        private void Advance()
        {
            if (text[index] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
            index++;
        }

        /// <summary>
        /// Returns the token starting at index. A word runs until whitespace, one of : , { } " ; *
        /// or the end.
        /// </summary>
        private Token Lex()
        {
            // Whitespace and comments
            while (index < text.Length)
            {
                char c = text[index];
                if (char.IsWhiteSpace(c))
                {
                    Advance();
                }
                else if (c == ';')
                {
                    // A comment runs up to the newline, which the whitespace branch then consumes.
                    // A ';' right after a word ends the word and starts a comment, while a ';'
                    // inside quotes stays part of the string.
                    while (index < text.Length && text[index] != '\n')
                        Advance();
                }
                else
                {
                    break;
                }
            }

            // The position is taken after skipping whitespace and comments, so it points at the
            // token's first character.
            var token = new Token { Line = line, Column = column };
            if (index >= text.Length)
            {
                token.Type = TokenType.End;
                token.Text = "";
                return token;
            }

            char first = text[index];
            switch (first)
            {
                case ':':
                    token.Type = TokenType.Colon;
                    break;
                case ',':
                    token.Type = TokenType.Comma;
                    break;
                case '{':
                    token.Type = TokenType.OpenBrace;
                    break;
                case '}':
                    token.Type = TokenType.CloseBrace;
                    break;
                case '*':
                    token.Type = TokenType.Star;
                    break;
                // Strings have no escape but &quot;, so the next '"' always closes them; they may
                // span lines, which Advance counts.
                case '"':
                    Advance();
                    int stringStart = index;
                    while (index < text.Length && text[index] != '"')
                        Advance();
                    // An unclosed string throws at every error level, at the opening quote's
                    // position.
                    if (index >= text.Length)
                        throw new FbxException(token.Line, token.Column, "Unterminated string");
                    token.Type = TokenType.String;
                    token.Text = text.Substring(stringStart, index - stringStart).Replace("&quot;", "\"");
                    Advance();
                    return token;
                default:
                    // A word is never empty here, because its first char is none of the characters
                    // that end it.
                    int wordStart = index;
                    while (index < text.Length && !char.IsWhiteSpace(text[index]) && ":,{}*\";".IndexOf(text[index]) < 0)
                        Advance();
                    token.Type = TokenType.Word;
                    token.Text = text.Substring(wordStart, index - wordStart);
                    return token;
            }
            // Only the single-character tokens reach this point; their text is the character
            // itself, and one Advance consumes it.
            token.Text = first.ToString();
            Advance();
            return token;
        }
    }
}
