/*
 * Converts JSON text into dictionaries, lists and primitive values and back. Deserialize runs the
 * nested Parser, which walks the string once with a single cursor and throws FormatException on
 * any error it detects; Deserialize turns that into null. DeserializeASync parses everything at
 * once, then spreads only the per-object transform over frames, ordering objects children first so
 * a transformed child is stored in its parent before the parent is transformed. Serialize goes
 * through the recursive Write, where an indent of -1 means compact output, with NextItem and
 * EndItems placing commas, line breaks and tabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// JSON text to and from plain values: an object is a Dictionary&lt;string, object&gt;, an array
    /// a List&lt;object&gt;, an integer a long (a double past the long range), any other number a
    /// double, then string, bool and null.
    /// </summary>
    public static class JSON
    {
        /// <summary>
        /// Same values as Serializer.AsyncMethod, which is cast to this one.
        /// </summary>
        public enum AsyncMethod
        {
            Cycles = 0,
            TaskRegulator = 1,
        }

        /// <summary>
        /// Null, empty or malformed text (trailing text included) gives null, so callers test the
        /// result with "as" or "is".
        /// </summary>
        public static object Deserialize(string json)
        {
            // The JSON literal "null" also gives null, so a null result does not by itself mean
            // the text was malformed.
            if (string.IsNullOrEmpty(json))
                return null;
            var parser = new Parser(json);
            try
            {
                object value = parser.ParseValue();
                // AtEnd skips trailing whitespace first, so "{} " is accepted while "{} x" gives
                // null.
                return parser.AtEnd ? value : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses like Deserialize, then gives every object to stepTransform, deepest first, which
        /// may replace it in its parent. Yields to the frame loop every asyncParam objects (Cycles)
        /// or once asyncParam milliseconds are spent (TaskRegulator); completion gets the progress
        /// from 0 to 1, result the final value.
        /// </summary>
        public static IEnumerator DeserializeASync(string json, AsyncMethod asyncMethod, int asyncParam, Action<object> result, Func<object, object> stepTransform = null, Action<float> completion = null)
        {
            // Malformed text gives a null root and no steps, so the loop is skipped and result
            // receives null.
            object root = Deserialize(json);
            // Each entry records where a dictionary sits: its parent container and its key, a
            // string in a dictionary or an int index in a list; the root has a null parent.
            var steps = new List<(object parent, object key, Dictionary<string, object> node)>();
            CollectObjects(root, null, null, steps);
            // asyncParam goes from milliseconds to seconds here, e.g. 16 becomes 0.016.
            Performance.TaskRegulator regulator = asyncMethod == AsyncMethod.TaskRegulator ? new Performance.TaskRegulator(asyncParam / 1000f, true, false) : null;
            for (int n = 0; n < steps.Count; n++)
            {
                var (parent, key, node) = steps[n];
                // Earlier steps have already written any transformed children into this node, so
                // stepTransform sees them.
                object value = stepTransform != null ? stepTransform(node) : node;
                if (parent is Dictionary<string, object> dic)
                    dic[(string)key] = value;
                else if (parent is List<object> list)
                    list[(int)key] = value;
                else
                    root = value;
                // With 4 steps the progress runs 0.25, 0.5, 0.75, 1; it is never called when there
                // are no objects, so there is no division by zero.
                completion?.Invoke((n + 1f) / steps.Count);
                // Math.Max keeps the modulo valid for zero or negative asyncParam; with 3 it
                // yields after the 3rd, 6th and 9th object, possibly right after the last one,
                // before result runs.
                if (regulator != null ? regulator.ShouldYield() : (n + 1) % Math.Max(1, asyncParam) == 0)
                {
                    yield return null;
                    regulator?.Restart();
                }
            }
            // Runs only if the enumerator is iterated to its end; abandoning it earlier skips both
            // Destroy and result.
            regulator?.Destroy();
            result?.Invoke(root);
        }

        /// <summary>
        /// Only dictionaries are added, so lists are walked for what they contain but never reach
        /// stepTransform.
        /// </summary>
        static void CollectObjects(object value, object parent, object key, List<(object, object, Dictionary<string, object>)> steps)
        {
            if (value is Dictionary<string, object> dic)
            {
                foreach (var pair in new List<KeyValuePair<string, object>>(dic))
                    CollectObjects(pair.Value, dic, pair.Key, steps);
                // Added after its children: {"a":{"b":{}}} gives the innermost object, then
                // {"b":…}, then the root.
                steps.Add((parent, key, dic));
            }
            else if (value is List<object> list)
            {
                // The index is boxed as the key and cast back to int when the transformed value is
                // stored.
                for (int i = 0; i < list.Count; i++)
                    CollectObjects(list[i], list, i, steps);
            }
        }

        /// <summary>
        /// Dictionaries and lists of any type are written as objects and arrays, enums by name,
        /// NaN and infinities as null, anything else unknown as its ToString() text.
        /// </summary>
        public static string Serialize(object obj, bool bPrettyPrint = false)
        {
            var sb = new StringBuilder();
            // An indent of 0 starts pretty printing at the top level; -1 keeps everything on one
            // line.
            Write(sb, obj, bPrettyPrint ? 0 : -1);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object value, int indent)
        {
            switch (value)
            {
                case null: sb.Append("null"); break;
                // Strings are matched before the IEnumerable case, which would otherwise write
                // them as arrays of characters.
                case string s: WriteString(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                // "R" with the invariant culture always uses '.' as the decimal separator and
                // round-trips the value.
                case float f: sb.Append(float.IsFinite(f) ? f.ToString("R", CultureInfo.InvariantCulture) : "null"); break;
                case double d: sb.Append(double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "null"); break;
                case Enum e: WriteString(sb, e.ToString()); break;
                // Written as bare numbers; parsed back, an integer up to the long range returns as
                // long and a larger ulong as double.
                case int _: case long _: case short _: case byte _: case sbyte _: case uint _: case ulong _: case ushort _: case decimal _:
                    sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
                    break;
                // Tested before IEnumerable, since a dictionary is also enumerable and would
                // otherwise come out as an array.
                case IDictionary dic:
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry entry in dic)
                    {
                        NextItem(sb, ref first, indent);
                        // Keys become strings, so two keys with the same text produce a repeated
                        // JSON key, and parsing keeps the last one.
                        WriteString(sb, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        sb.Append(indent >= 0 ? ": " : ":");
                        Write(sb, entry.Value, indent >= 0 ? indent + 1 : -1);
                    }
                    EndItems(sb, first, indent, '}');
                    break;
                case IEnumerable list:
                    sb.Append('[');
                    first = true;
                    foreach (object item in list)
                    {
                        NextItem(sb, ref first, indent);
                        Write(sb, item, indent >= 0 ? indent + 1 : -1);
                    }
                    EndItems(sb, first, indent, ']');
                    break;
                // A char or any other type comes back from Deserialize as a string.
                default: WriteString(sb, value.ToString()); break;
            }
        }

        /// <summary>
        /// Pretty output at indent 0 comes out as "{\n\t\"a\": 1,\n\t\"b\": 2\n}".
        /// </summary>
        static void NextItem(StringBuilder sb, ref bool first, int indent)
        {
            if (!first)
                sb.Append(',');
            first = false;
            if (indent >= 0)
                sb.Append('\n').Append('\t', indent + 1);
        }

        static void EndItems(StringBuilder sb, bool empty, int indent, char close)
        {
            // Empty containers stay on one line as {} or [].
            if (indent >= 0 && !empty)
                sb.Append('\n').Append('\t', indent);
            sb.Append(close);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Recursive descent over the text; any error throws FormatException.
        /// </summary>
        sealed class Parser
        {
            readonly string _json;
            /// <summary>
            /// Each Parse method starts on a value's first character and leaves _pos just past that
            /// value.
            /// </summary>
            int _pos;

            public Parser(string json) { _json = json; }

            /// <summary>
            /// Reading AtEnd skips whitespace, and Peek goes through it, so whitespace is allowed
            /// between every token.
            /// </summary>
            public bool AtEnd { get { SkipWhite(); return _pos >= _json.Length; } }

            void SkipWhite()
            {
                // Also skips U+FEFF, the byte order mark, wherever whitespace may appear.
                while (_pos < _json.Length && (char.IsWhiteSpace(_json[_pos]) || _json[_pos] == '\uFEFF'))
                    _pos++;
            }

            char Peek()
            {
                if (AtEnd)
                    throw new FormatException("JSON: unexpected end");
                return _json[_pos];
            }

            void Expect(char c)
            {
                if (Peek() != c)
                    throw new FormatException("JSON: '" + c + "' expected at " + _pos);
                _pos++;
            }

            public object ParseValue()
            {
                // Any other first character goes to ParseNumber, which throws when no number can
                // be read there.
                switch (Peek())
                {
                    case '{': return ParseObject();
                    case '[': return ParseArray();
                    case '"': return ParseString();
                    case 't': return ParseWord("true", true);
                    case 'f': return ParseWord("false", false);
                    case 'n': return ParseWord("null", null);
                    default: return ParseNumber();
                }
            }

            Dictionary<string, object> ParseObject()
            {
                var dic = new Dictionary<string, object>();
                Expect('{');
                if (Peek() == '}')
                {
                    _pos++;
                    return dic;
                }
                while (true)
                {
                    // After a comma a key must follow, so {"a":1,} fails here.
                    if (Peek() != '"')
                        throw new FormatException("JSON: key expected at " + _pos);
                    string key = ParseString();
                    Expect(':');
                    // A repeated key keeps its last value.
                    dic[key] = ParseValue();
                    if (Peek() == '}')
                    {
                        _pos++;
                        return dic;
                    }
                    Expect(',');
                }
            }

            List<object> ParseArray()
            {
                var list = new List<object>();
                Expect('[');
                if (Peek() == ']')
                {
                    _pos++;
                    return list;
                }
                while (true)
                {
                    list.Add(ParseValue());
                    // In [1,] the value after the comma starts with ']', so ParseNumber reads no
                    // text and throws.
                    if (Peek() == ']')
                    {
                        _pos++;
                        return list;
                    }
                    Expect(',');
                }
            }

            string ParseString()
            {
                var sb = new StringBuilder();
                // Skips the opening quote the caller has checked; characters inside the string are
                // read as they are, whitespace included.
                _pos++;
                while (true)
                {
                    if (_pos >= _json.Length)
                        throw new FormatException("JSON: unterminated string");
                    char c = _json[_pos++];
                    if (c == '"')
                        return sb.ToString();
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    // A backslash at the very end gives '\0', which reaches the default case and
                    // throws.
                    c = _pos < _json.Length ? _json[_pos++] : '\0';
                    switch (c)
                    {
                        case '"': case '\\': case '/': sb.Append(c); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Exactly four hex digits are read; a surrogate pair arrives as two
                            // escapes, each appended as its own char.
                            if (_pos + 4 > _json.Length || !ushort.TryParse(_json.Substring(_pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort code))
                                throw new FormatException("JSON: bad \\u escape at " + _pos);
                            sb.Append((char)code);
                            _pos += 4;
                            break;
                        default: throw new FormatException("JSON: bad escape at " + _pos);
                    }
                }
            }

            object ParseWord(string word, object value)
            {
                // Only the word itself is compared, so "trueX" returns true here and the X fails
                // later at AtEnd or at the next Expect.
                if (string.CompareOrdinal(_json, _pos, word, 0, word.Length) != 0)
                    throw new FormatException("JSON: unexpected text at " + _pos);
                _pos += word.Length;
                return value;
            }

            object ParseNumber()
            {
                int start = _pos;
                // Grabs any run of these characters without checking their order; the TryParse
                // calls below decide whether it is a number, so "1-2" throws.
                while (_pos < _json.Length && "+-0123456789.eE".IndexOf(_json[_pos]) >= 0)
                    _pos++;
                string text = _json.Substring(start, _pos - start);
                // "12" gives long 12, "1.0" double 1, "+5" long 5, and "99999999999999999999"
                // overflows long and becomes the double 1E+20.
                if (text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
                    return l;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    return d;
                throw new FormatException("JSON: unexpected text at " + start);
            }
        }
    }
}
