using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RennoVio
{
    /// <summary>
    /// Represents one Valve KeyValues node. A leaf node has a string value and
    /// no children; an object node may have children and no string value.
    /// </summary>
    public sealed class VdfNode
    {
        /// <summary>
        /// Keys are matched ignoring case, so "Name" and "name" are the same child. A later
        /// duplicate replaces the earlier one when parsing.
        /// </summary>
        private readonly Dictionary<string, VdfNode> children;

        /// <summary>
        /// Creates an object node. Keys are compared without regard to letter case.
        /// </summary>
        public VdfNode()
        {
            this.children = new Dictionary<string, VdfNode>(StringComparer.OrdinalIgnoreCase);
            this.Value = null;
            this.IsObject = true;
        }

        internal VdfNode(string value, bool isObject)
        {
            this.children = new Dictionary<string, VdfNode>(StringComparer.OrdinalIgnoreCase);
            this.Value = value;
            this.IsObject = isObject;
        }

        /// <summary>
        /// Child nodes keyed by their VDF key, compared ordinal case-insensitively.
        /// </summary>
        public IDictionary<string, VdfNode> Children
        {
            get { return this.children; }
        }

        /// <summary>
        /// The string value for a leaf node. It is null for object nodes.
        /// </summary>
        public string Value
        {
            get;
            internal set;
        }

        /// <summary>
        /// True when this node was parsed as a VDF object rather than a scalar.
        /// </summary>
        public bool IsObject
        {
            get;
            internal set;
        }

        /// <summary>
        /// True when the node owns at least one child.
        /// </summary>
        public bool HasChildren
        {
            get { return this.children.Count > 0; }
        }

        /// <summary>
        /// Returns true when the VDF key exists among this object's children.
        /// </summary>
        public bool ContainsKey(string key)
        {
            return this.children.ContainsKey(key);
        }

        /// <summary>
        /// Returns a child object by key. In VDF, a quoted value such as
        /// "event" "value" is a scalar and is not treated as a child object.
        /// </summary>
        public VdfNode GetObject(string key)
        {
            VdfNode child;
            if (this.children.TryGetValue(key, out child) && child.IsObject)
            {
                return child;
            }

            return null;
        }

        /// <summary>
        /// Returns a child string value by key, or null when the key is absent
        /// or refers to an object instead of a scalar value.
        /// </summary>
        public string GetString(string key)
        {
            VdfNode child;
            if (this.children.TryGetValue(key, out child))
            {
                return child.Value;
            }

            return null;
        }

        /// <summary>
        /// Returns a child string value by key, or an empty string when absent.
        /// </summary>
        public string GetStringOrEmpty(string key)
        {
            return this.GetString(key) ?? string.Empty;
        }
    }

    /// <summary>
    /// Parses a Valve Data File (VDF) document into <see cref="VdfNode"/> values.
    /// </summary>
    public static class VdfParser
    {
        /// <summary>
        /// Upper bound on the size of accepted input, in bytes.
        /// </summary>
        public const int MaxInputBytes = 16 * 1024 * 1024;

        /// <summary>
        /// The second argument makes invalid input throw instead of being replaced with U+FFFD.
        /// Decoding bad bytes therefore fails rather than yielding altered text. The first argument
        /// only stops the encoding from emitting a BOM.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Maximum nesting depth of objects.
        /// </summary>
        public const int MaxDepth = 32;
        /// <summary>
        /// Reads and parses a UTF-8 VDF file from disk.
        /// </summary>
        public static VdfNode ParseFile(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // Reading through a stream with a cumulative check bounds the
            // allocation even if the file grows while it is being read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var buffer = new MemoryStream();
                var chunk = new byte[8192];
                // The running total is checked before each write, so the buffer never holds more
                // than MaxInputBytes. It also stays far below int overflow, since at most one
                // 8192-byte chunk is added past the limit.
                int total = 0;
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    total += read;
                    if (total > MaxInputBytes)
                    {
                        throw new FormatException("VDF input exceeds the maximum size.");
                    }

                    buffer.Write(chunk, 0, read);
                }

                // Parse(byte[]) checks the size again and handles the byte-order mark, so this
                // path applies the same rules as direct byte input.
                return Parse(buffer.ToArray());
            }
        }

        /// <summary>
        /// Decodes UTF-8 VDF bytes; a leading byte-order mark is accepted.
        /// </summary>
        public static VdfNode Parse(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (data.Length > MaxInputBytes)
            {
                throw new FormatException("VDF input exceeds the maximum size.");
            }

            int offset = 0;
            // A UTF-8 byte-order mark is skipped so it does not reach the tokenizer as text.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                offset = 3;
            }

            string text;
            try
            {
                // Any invalid UTF-8 sequence makes this throw; the catch below rethrows it as
                // FormatException.
                text = StrictUtf8.GetString(data, offset, data.Length - offset);
            }
            catch (DecoderFallbackException ex)
            {
                throw new FormatException("VDF input is not valid UTF-8.", ex);
            }

            return Parse(text);
        }

        /// <summary>
        /// Parses Valve KeyValues text. Supported forms are quoted and unquoted
        /// keys and values, nested objects, and line comments.
        /// </summary>
        public static VdfNode Parse(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            // The limit is in UTF-8 bytes, not chars. For example, 6,000,000 chars that each
            // encode to 3 bytes make 18,000,000 bytes and are rejected. A string with an unpaired
            // surrogate makes this count throw.
            if (StrictUtf8.GetByteCount(text) > MaxInputBytes)
            {
                throw new FormatException("VDF input exceeds the maximum size.");
            }

            // Only one leading U+FEFF is removed. For byte input, a second BOM after the one
            // skipped above is decoded to U+FEFF and removed here.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }

            var parser = new Parser(text);
            VdfNode root = new VdfNode();
            // At the top level, entries run to the end of input. A closing brace there is an
            // error.
            parser.ParseEntries(root, 0, false);
            return root;
        }

        private sealed class Parser
        {
            private readonly string text;
            private int position;

            public Parser(string text)
            {
                this.text = text;
                this.position = 0;
            }

            /// <summary>
            /// Each entry is a key token followed by a value token, which is either a word or an
            /// object in braces. expectClose is true inside an object, where input must end with
            /// '}'. At the top level it must not.
            /// </summary>
            public void ParseEntries(VdfNode parent, int depth, bool expectClose)
            {
                while (true)
                {
                    Token keyToken = this.ReadToken();
                    if (keyToken.Kind == TokenKind.End)
                    {
                        if (expectClose)
                        {
                            throw new FormatException("VDF object is missing a closing brace.");
                        }

                        return;
                    }

                    if (keyToken.Kind == TokenKind.CloseBrace)
                    {
                        if (!expectClose)
                        {
                            throw new FormatException("Unexpected closing brace in VDF input.");
                        }

                        return;
                    }

                    // A brace where a key is expected is rejected, so anonymous objects are not
                    // allowed.
                    if (keyToken.Kind == TokenKind.OpenBrace)
                    {
                        throw new FormatException("Unexpected opening brace in VDF input.");
                    }

                    Token valueToken = this.ReadToken();
                    if (valueToken.Kind == TokenKind.End || valueToken.Kind == TokenKind.CloseBrace)
                    {
                        throw new FormatException("VDF key is missing a value.");
                    }

                    VdfNode child;
                    if (valueToken.Kind == TokenKind.OpenBrace)
                    {
                        // Depth is checked before recursing, so recursion is bounded. The root is
                        // depth 0, so objects can nest 32 levels below it; a brace at depth 32
                        // throws.
                        if (depth >= MaxDepth)
                        {
                            throw new FormatException("VDF input exceeds the maximum nesting depth.");
                        }

                        child = new VdfNode();
                        // The recursive call consumes input up to and including the matching
                        // closing brace.
                        this.ParseEntries(child, depth + 1, true);
                    }
                    else
                    {
                        child = new VdfNode(valueToken.Value, false);
                    }

                    // The indexer overwrites, so the last occurrence of a key wins. A repeated
                    // object key replaces the earlier object; the two are not merged.
                    parent.Children[keyToken.Value] = child;
                }
            }

            private Token ReadToken()
            {
                this.SkipWhitespaceAndComments();
                if (this.position >= this.text.Length)
                {
                    return new Token { Kind = TokenKind.End, Value = null };
                }

                char c = this.text[this.position];
                if (c == '{')
                {
                    this.position++;
                    return new Token { Kind = TokenKind.OpenBrace, Value = null };
                }

                if (c == '}')
                {
                    this.position++;
                    return new Token { Kind = TokenKind.CloseBrace, Value = null };
                }

                if (c == '"')
                {
                    return this.ReadQuotedToken();
                }

                return this.ReadUnquotedToken();
            }

            private Token ReadQuotedToken()
            {
                // Skips the opening quote. Inside quotes, braces, whitespace, raw line breaks and
                // "//" are literal text.
                this.position++;
                var builder = new StringBuilder();

                while (this.position < this.text.Length)
                {
                    char c = this.text[this.position++];
                    if (c == '"')
                    {
                        // Rejects a closing quote directly followed by another token, such as
                        // "a""b" or "a"b.
                        this.EnsureTokenBoundary();
                        return new Token { Kind = TokenKind.Word, Value = builder.ToString() };
                    }

                    // Only \", \\, \n, \t and \r are accepted. Any other escape, or a backslash at
                    // the very end of input, throws rather than being kept as-is.
                    if (c == '\\')
                    {
                        if (this.position >= this.text.Length)
                        {
                            throw new FormatException("VDF quoted token ends with an incomplete escape.");
                        }

                        char escaped = this.text[this.position++];
                        switch (escaped)
                        {
                            case '"':
                                builder.Append('"');
                                break;
                            case '\\':
                                builder.Append('\\');
                                break;
                            case 'n':
                                builder.Append('\n');
                                break;
                            case 't':
                                builder.Append('\t');
                                break;
                            case 'r':
                                builder.Append('\r');
                                break;
                            default:
                                throw new FormatException("VDF quoted token contains an unsupported escape.");
                        }

                        continue;
                    }

                    builder.Append(c);
                }

                // End of input reached before the closing quote.
                throw new FormatException("VDF quoted token is not terminated.");
            }

            private Token ReadUnquotedToken()
            {
                int start = this.position;
                while (this.position < this.text.Length)
                {
                    char c = this.text[this.position];
                    // An unquoted token ends at whitespace, a brace or "//". A quote character
                    // does not end it, so abc"def is one token. A single '/' stays in the token,
                    // as in a/b.
                    if (char.IsWhiteSpace(c) || c == '{' || c == '}')
                    {
                        break;
                    }

                    if (c == '/' && this.position + 1 < this.text.Length && this.text[this.position + 1] == '/')
                    {
                        break;
                    }

                    this.position++;
                }

                if (this.position == start)
                {
                    throw new FormatException("Invalid VDF token.");
                }

                return new Token { Kind = TokenKind.Word, Value = this.text.Substring(start, this.position - start) };
            }
            private void EnsureTokenBoundary()
            {
                // End of input counts as a valid boundary after a closing quote.
                if (this.position >= this.text.Length)
                {
                    return;
                }

                // After a closing quote the next token must start on a boundary:
                // whitespace, a brace or a line comment.
                char c = this.text[this.position];
                if (char.IsWhiteSpace(c) || c == '{' || c == '}')
                {
                    return;
                }

                if (c == '/' && this.position + 1 < this.text.Length && this.text[this.position + 1] == '/')
                {
                    return;
                }

                throw new FormatException("Quoted VDF token is not separated from the next token.");
            }
            private void SkipWhitespaceAndComments()
            {
                while (this.position < this.text.Length)
                {
                    char c = this.text[this.position];
                    if (char.IsWhiteSpace(c))
                    {
                        this.position++;
                        continue;
                    }

                    // Only a double slash starts a comment. It runs to the next '\n' or '\r'; that
                    // line break is then skipped as whitespace.
                    if (c == '/' && this.position + 1 < this.text.Length && this.text[this.position + 1] == '/')
                    {
                        this.position += 2;
                        while (this.position < this.text.Length && this.text[this.position] != '\n' && this.text[this.position] != '\r')
                        {
                            this.position++;
                        }

                        continue;
                    }

                    return;
                }
            }
        }

        private enum TokenKind
        {
            End,
            Word,
            OpenBrace,
            CloseBrace
        }

        /// <summary>
        /// Value is set only for Word tokens; it is null for braces and End.
        /// </summary>
        private struct Token
        {
            public TokenKind Kind;
            public string Value;
        }
    }
}
