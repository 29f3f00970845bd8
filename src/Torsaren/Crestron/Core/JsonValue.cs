/*
 * A JSON tree node with a recursive-descent parser and a compact serializer. Each node stores a
 * kind, fixed at construction, and one boxed payload. Typed accessors return defaults (false, 0,
 * null or a shared empty read-only collection) when the kind differs, so chained lookups such as
 * Path do not throw on missing members. Parse walks the text once with a position cursor and
 * rejects trailing content. ToString writes without whitespace, escaping only quotes, backslashes
 * and control characters, so non-ASCII characters pass through unescaped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Torsaren.Crestron.Core
{
    /// <summary>SIMPL-compatible JSON DOM with byte-for-byte non-ASCII string transport.</summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// Shared empties returned by ArrayValue and ObjectValue on other kinds; being read-only, a
        /// caller cannot add to the shared instance.
        /// </summary>
        private static readonly IList<JsonValue> EmptyArray = new List<JsonValue>().AsReadOnly();
        private static readonly IDictionary<string, JsonValue> EmptyObject = new System.Collections.ObjectModel.ReadOnlyDictionary<string, JsonValue>(new Dictionary<string, JsonValue>());
        /// <summary>
        /// Holds a bool, double, string, List or Dictionary matching Kind, or null for the Null
        /// kind.
        /// </summary>
        private readonly object _value;

        private JsonValue(JsonKind kind, object value) { Kind = kind; _value = value; }
        public JsonKind Kind { get; private set; }

        public static JsonValue Null() { return new JsonValue(JsonKind.Null, null); }
        public static JsonValue From(bool value) { return new JsonValue(JsonKind.Boolean, value); }
        public static JsonValue From(double value) { return new JsonValue(JsonKind.Number, value); }
        /// <summary>
        /// Every number is stored as a double; any int converts exactly.
        /// </summary>
        public static JsonValue From(int value) { return From((double)value); }
        /// <summary>
        /// A null string becomes a Null node, so a String-kind node never carries null.
        /// </summary>
        public static JsonValue From(string value) { return value == null ? Null() : new JsonValue(JsonKind.String, value); }
        public static JsonValue Array() { return new JsonValue(JsonKind.Array, new List<JsonValue>()); }
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive: "Name" and "name" are separate members.
        /// </summary>
        public static JsonValue Object() { return new JsonValue(JsonKind.Object, new Dictionary<string, JsonValue>(StringComparer.Ordinal)); }

        public bool BooleanValue { get { return Kind == JsonKind.Boolean && (bool)_value; } }
        public double NumberValue { get { return Kind == JsonKind.Number ? (double)_value : 0; } }
        public string StringValue { get { return Kind == JsonKind.String ? (string)_value : null; } }
        public IList<JsonValue> ArrayValue { get { return Kind == JsonKind.Array ? (IList<JsonValue>)_value : EmptyArray; } }
        public IDictionary<string, JsonValue> ObjectValue { get { return Kind == JsonKind.Object ? (IDictionary<string, JsonValue>)_value : EmptyObject; } }

        public JsonValue Add(JsonValue value)
        {
            if (Kind != JsonKind.Array) throw new InvalidOperationException("JSON value is not an array.");
            ((IList<JsonValue>)_value).Add(value ?? Null());
            return this;
        }

        public JsonValue Set(string name, JsonValue value)
        {
            if (Kind != JsonKind.Object) throw new InvalidOperationException("JSON value is not an object.");
            ((IDictionary<string, JsonValue>)_value)[name] = value ?? Null();
            return this;
        }

        public JsonValue Get(string name)
        {
            JsonValue value;
            // A missing key or a non-object receiver both yield a fresh Null node, never a null
            // reference.
            return Kind == JsonKind.Object && ((IDictionary<string, JsonValue>)_value).TryGetValue(name, out value) ? value : Null();
        }

        public JsonValue Path(params string[] names)
        {
            JsonValue current = this;
            // A missing step yields Null and every later Get on Null returns Null again, e.g.
            // Path("a","b") on {"a":1} gives Null.
            for (int i = 0; i < names.Length; i++) current = current.Get(names[i]);
            return current;
        }

        public string AsString(string fallback)
        {
            if (Kind == JsonKind.String) return StringValue;
            // Uses the invariant culture, so 3.5 always renders as "3.5"; objects, arrays and null
            // fall back.
            if (Kind == JsonKind.Number) return NumberValue.ToString(CultureInfo.InvariantCulture);
            if (Kind == JsonKind.Boolean) return BooleanValue ? "true" : "false";
            return fallback;
        }

        public int AsInt(int fallback)
        {
            // The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2. Strings go through
            // int.TryParse, so "42" gives 42 and "4.0" gives the fallback.
            if (Kind == JsonKind.Number) return (int)NumberValue;
            int parsed;
            return Kind == JsonKind.String && int.TryParse(StringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        public bool AsBoolean(bool fallback)
        {
            if (Kind == JsonKind.Boolean) return BooleanValue;
            bool parsed;
            // bool.TryParse ignores case, so "True" parses, while "1" or "yes" return the
            // fallback.
            return Kind == JsonKind.String && bool.TryParse(StringValue, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Serializes the whole subtree in compact form; this is the inverse of Parse.
        /// </summary>
        public override string ToString() { StringBuilder b = new StringBuilder(); Write(b, this); return b.ToString(); }

        public static JsonValue Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            Parser parser = new Parser(text);
            JsonValue value = parser.ParseValue();
            parser.SkipWhite();
            // Only whitespace may follow the first value; "1 2" throws with position 2.
            if (!parser.AtEnd) throw new FormatException("Unexpected JSON content at position " + parser.Position + ".");
            return value;
        }

        private static void Write(StringBuilder builder, JsonValue value)
        {
            if (value == null || value.Kind == JsonKind.Null) { builder.Append("null"); return; }
            if (value.Kind == JsonKind.Boolean) { builder.Append(value.BooleanValue ? "true" : "false"); return; }
            // The "R" round-trip format makes the text parse back to the same double.
            if (value.Kind == JsonKind.Number) { builder.Append(value.NumberValue.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (value.Kind == JsonKind.String) { WriteString(builder, value.StringValue); return; }
            if (value.Kind == JsonKind.Array)
            {
                builder.Append('[');
                for (int i = 0; i < value.ArrayValue.Count; i++) { if (i > 0) builder.Append(','); Write(builder, value.ArrayValue[i]); }
                builder.Append(']');
                return;
            }
            builder.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, JsonValue> pair in value.ObjectValue)
            {
                if (!first) builder.Append(',');
                first = false;
                WriteString(builder, pair.Key);
                builder.Append(':');
                Write(builder, pair.Value);
            }
            builder.Append('}');
        }

        private static void WriteString(StringBuilder builder, string value)
        {
            builder.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // Only these characters are escaped; '/' and every character from space upward,
                // non-ASCII included, are appended raw.
                if (ch == '"') builder.Append("\\\"");
                else if (ch == '\\') builder.Append("\\\\");
                else if (ch == '\b') builder.Append("\\b");
                else if (ch == '\f') builder.Append("\\f");
                else if (ch == '\n') builder.Append("\\n");
                else if (ch == '\r') builder.Append("\\r");
                else if (ch == '\t') builder.Append("\\t");
                else if (ch < ' ') builder.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                else builder.Append(ch);
            }
            builder.Append('"');
        }

        /// <summary>
        /// A single-use cursor over the text; each Parse call creates its own, so no position state
        /// is shared between calls.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _text;
            private int _position;
            public Parser(string text) { _text = text; }
            public int Position { get { return _position; } }
            public bool AtEnd { get { return _position >= _text.Length; } }

            public void SkipWhite()
            {
                while (!AtEnd && char.IsWhiteSpace(_text[_position])) _position++;
            }

            public JsonValue ParseValue()
            {
                SkipWhite();
                if (AtEnd) throw new FormatException("Unexpected end of JSON.");
                // The first significant character picks the branch; anything unrecognised goes to
                // ParseNumber, so "x" fails there with an invalid-number error.
                char ch = _text[_position];
                if (ch == '{') return ParseObject();
                if (ch == '[') return ParseArray();
                if (ch == '"') return From(ParseString());
                if (ch == 't') { Expect("true"); return From(true); }
                if (ch == 'f') { Expect("false"); return From(false); }
                if (ch == 'n') { Expect("null"); return Null(); }
                return ParseNumber();
            }

            private JsonValue ParseObject()
            {
                // The increment consumes the '{' that ParseValue already checked.
                JsonValue result = Object(); _position++; SkipWhite();
                if (!AtEnd && _text[_position] == '}') { _position++; return result; }
                while (true)
                {
                    SkipWhite();
                    // A trailing comma such as {"a":1,} ends up here and throws, because a key
                    // must follow every ','.
                    if (AtEnd || _text[_position] != '"') throw new FormatException("Expected object key at position " + _position + ".");
                    string name = ParseString(); SkipWhite();
                    // The post-increment consumes the character even when it is wrong, but the
                    // throw discards the parser anyway.
                    if (AtEnd || _text[_position++] != ':') throw new FormatException("Expected ':' after object key.");
                    result.Set(name, ParseValue()); SkipWhite();
                    if (AtEnd) throw new FormatException("Unexpected end of object.");
                    // The separator is consumed before it is checked, so the next loop pass starts
                    // after the ','.
                    char ch = _text[_position++];
                    if (ch == '}') return result;
                    if (ch != ',') throw new FormatException("Expected ',' or '}' in object.");
                }
            }

            private JsonValue ParseArray()
            {
                JsonValue result = Array(); _position++; SkipWhite();
                if (!AtEnd && _text[_position] == ']') { _position++; return result; }
                while (true)
                {
                    // Each element runs through ParseValue, so "[1,]" fails there when ']' reaches
                    // ParseNumber.
                    result.Add(ParseValue()); SkipWhite();
                    if (AtEnd) throw new FormatException("Unexpected end of array.");
                    char ch = _text[_position++];
                    if (ch == ']') return result;
                    if (ch != ',') throw new FormatException("Expected ',' or ']' in array.");
                }
            }

            private string ParseString()
            {
                StringBuilder result = new StringBuilder();
                // Skips the opening quote; callers only enter here on '"'.
                _position++;
                while (!AtEnd)
                {
                    char ch = _text[_position++];
                    if (ch == '"') return result.ToString();
                    // Unescaped characters, including raw non-ASCII, are copied as they stand.
                    if (ch != '\\') { result.Append(ch); continue; }
                    if (AtEnd) throw new FormatException("Incomplete escape sequence.");
                    char escaped = _text[_position++];
                    if (escaped == '"' || escaped == '\\' || escaped == '/') result.Append(escaped);
                    else if (escaped == 'b') result.Append('\b');
                    else if (escaped == 'f') result.Append('\f');
                    else if (escaped == 'n') result.Append('\n');
                    else if (escaped == 'r') result.Append('\r');
                    else if (escaped == 't') result.Append('\t');
                    else if (escaped == 'u')
                    {
                        if (_position + 4 > _text.Length) throw new FormatException("Incomplete unicode escape.");
                        result.Append((char)int.Parse(_text.Substring(_position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        _position += 4;
                    }
                    else throw new FormatException("Invalid escape sequence.");
                }
                throw new FormatException("Unterminated JSON string.");
            }

            private JsonValue ParseNumber()
            {
                // The scan only finds the extent of the token; double.TryParse does the
                // validation. Example: "-12.5e3" spans all seven characters and yields -12500.
                int start = _position;
                if (_text[_position] == '-') _position++;
                while (!AtEnd && char.IsDigit(_text[_position])) _position++;
                if (!AtEnd && _text[_position] == '.') { _position++; while (!AtEnd && char.IsDigit(_text[_position])) _position++; }
                if (!AtEnd && (_text[_position] == 'e' || _text[_position] == 'E'))
                {
                    _position++;
                    if (!AtEnd && (_text[_position] == '+' || _text[_position] == '-')) _position++;
                    while (!AtEnd && char.IsDigit(_text[_position])) _position++;
                }
                double value;
                // An empty or partial token such as "" or "-" fails TryParse and is reported at
                // its start position.
                if (!double.TryParse(_text.Substring(start, _position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    throw new FormatException("Invalid JSON number at position " + start + ".");
                return From(value);
            }

            private void Expect(string expected)
            {
                // The length check keeps the comparison inside the text, so a truncated "tru"
                // throws instead of reading past the end.
                if (_position + expected.Length > _text.Length || string.CompareOrdinal(_text, _position, expected, 0, expected.Length) != 0)
                    throw new FormatException("Expected '" + expected + "' at position " + _position + ".");
                _position += expected.Length;
            }
        }
    }
}
