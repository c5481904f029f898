/*
 * Finds a signature's dictionary in the raw file bytes and reads its descriptive entries. The
 * /ByteRange leaves a gap for the /Contents hex string, so the object that holds the byte at the
 * start of the gap is the signature dictionary. The field whose /V refers to that object gives the
 * field name. A small parser reads PDF dictionaries, arrays, names, strings, numbers and
 * references; nothing is found in compressed object streams, and what is not found stays "".
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PdfCentral.Core;

public static class SignatureDictScanner
{
    /// <summary>What the signature dictionary, and the field that refers to it, say.</summary>
    public sealed class Entries
    {
        public string FieldName = "", Filter = "", SubFilter = "", Name = "", Reason = "", Location = "", ContactInfo = "";
        /// <summary>/Prop_Build /App /Name, and its /REx version.</summary>
        public string Producer = "", ProducerVersion = "";
        /// <summary>A /Reference entry names the DocMDP transform.</summary>
        public bool HasDocMdp;
    }

    private sealed record Ref(int Number, int Generation);

    private static readonly Regex ObjHeader = new(@"(\d+)\s+(\d+)\s+obj\b", RegexOptions.RightToLeft | RegexOptions.CultureInvariant);

    public static Entries FindByContents(byte[] fileBytes, int[] byteRange)
    {
        var found = new Entries();
        if (fileBytes == null || byteRange.Length < 3) return found;
        int gap = byteRange[0] + byteRange[1];
        if (gap <= 0 || gap >= fileBytes.Length || fileBytes[gap] != (byte)'<') return found;

        string text = Encoding.Latin1.GetString(fileBytes);
        var header = ObjHeader.Match(text, 0, gap);
        if (!header.Success || new Parser(fileBytes, header.Index + header.Length).Value() is not Dictionary<string, object?> sig)
            return found;

        found.Filter = TextOf(sig, "Filter");
        found.SubFilter = TextOf(sig, "SubFilter");
        found.Name = TextOf(sig, "Name");
        found.Reason = TextOf(sig, "Reason");
        found.Location = TextOf(sig, "Location");
        found.ContactInfo = TextOf(sig, "ContactInfo");
        if (sig.GetValueOrDefault("Prop_Build") is Dictionary<string, object?> build
            && build.GetValueOrDefault("App") is Dictionary<string, object?> app)
        {
            found.Producer = TextOf(app, "Name");
            found.ProducerVersion = TextOf(app, "REx");
        }
        found.HasDocMdp = sig.GetValueOrDefault("Reference") is List<object?> references
            && references.OfType<Dictionary<string, object?>>().Any(r => TextOf(r, "TransformMethod") == "DocMDP");

        // The field refers to the signature as /V N G R; the newest revision's field wins.
        var byValue = new Regex($@"/V\s*{header.Groups[1].Value}\s+{header.Groups[2].Value}\s+R\b", RegexOptions.RightToLeft);
        foreach (Match use in byValue.Matches(text))
        {
            var fieldHeader = ObjHeader.Match(text, 0, use.Index);
            if (fieldHeader.Success
                && new Parser(fileBytes, fieldHeader.Index + fieldHeader.Length).Value() is Dictionary<string, object?> field
                && TextOf(field, "T") is { Length: > 0 } name)
            {
                found.FieldName = name;
                break;
            }
        }
        return found;
    }

    /// <summary>A name or string entry as text; strings with a UTF-16 byte-order mark are decoded as such.</summary>
    private static string TextOf(Dictionary<string, object?> dict, string key) => dict.GetValueOrDefault(key) switch
    {
        string name => name,
        byte[] s when s.Length >= 2 && s[0] == 0xFE && s[1] == 0xFF => Encoding.BigEndianUnicode.GetString(s, 2, s.Length - 2),
        byte[] s => Encoding.Latin1.GetString(s),
        _ => "",
    };

    /// <summary>Reads one PDF object: dictionaries, arrays, names (as string), strings (as bytes),
    /// numbers, references and keywords.</summary>
    private sealed class Parser(byte[] b, int i)
    {
        public object? Value()
        {
            Skip();
            if (i >= b.Length) return null;
            switch ((char)b[i])
            {
                case '<' when i + 1 < b.Length && b[i + 1] == '<':
                    i += 2;
                    var dict = new Dictionary<string, object?>();
                    while (Skip() && b[i] == '/')
                    {
                        string key = (string)Value()!;
                        dict[key] = Value();
                    }
                    i += 2; // >>
                    return dict;
                case '[':
                    i++;
                    var list = new List<object?>();
                    while (Skip() && b[i] != ']') list.Add(Value());
                    i++;
                    return list;
                case '/':
                    int start = ++i;
                    while (i < b.Length && !IsDelimiter(b[i])) i++;
                    return Regex.Replace(Encoding.Latin1.GetString(b, start, i - start), "#([0-9A-Fa-f]{2})",
                        m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
                case '<':
                    int end = Array.IndexOf(b, (byte)'>', i);
                    if (end < 0) end = b.Length;
                    string hex = Regex.Replace(Encoding.Latin1.GetString(b, i + 1, end - i - 1), @"\s", "");
                    i = end + 1;
                    return Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex + "0");
                case '(':
                    return Literal();
                case ']' or '>' or ')' or '{' or '}':
                    i++;
                    return null;
            }
            int tokenStart = i;
            while (i < b.Length && !IsDelimiter(b[i])) i++;
            string token = Encoding.Latin1.GetString(b, tokenStart, i - tokenStart);
            if (!int.TryParse(token, out int number)) return token;
            // "N G R" is a reference; otherwise the number stands alone.
            var reference = Regex.Match(Encoding.Latin1.GetString(b, i, Math.Min(24, b.Length - i)), @"^\s+(\d+)\s+R(?![^\s/<>\[\]()%])");
            if (reference.Success)
            {
                i += reference.Length;
                return new Ref(number, int.Parse(reference.Groups[1].Value));
            }
            return number;
        }

        private byte[] Literal()
        {
            var s = new List<byte>();
            int depth = 0;
            for (i++; i < b.Length; i++)
            {
                byte c = b[i];
                if (c == '(') depth++;
                else if (c == ')' && depth-- == 0) { i++; break; }
                else if (c == '\\' && i + 1 < b.Length)
                {
                    c = b[++i];
                    if (c is >= (byte)'0' and <= (byte)'7')
                    {
                        int value = 0;
                        for (int k = 0; k < 3 && i < b.Length && b[i] is >= (byte)'0' and <= (byte)'7'; k++, i++)
                            value = value * 8 + (b[i] - '0');
                        i--;
                        c = (byte)value;
                    }
                    else if (c is (byte)'\r' or (byte)'\n')
                    {
                        if (c == '\r' && i + 1 < b.Length && b[i + 1] == '\n') i++;
                        continue;
                    }
                    else c = c switch { (byte)'n' => 10, (byte)'r' => 13, (byte)'t' => 9, (byte)'b' => 8, (byte)'f' => 12, _ => c };
                }
                s.Add(c);
            }
            return s.ToArray();
        }

        /// <summary>Skips white space and comments; false at the end of the bytes.</summary>
        private bool Skip()
        {
            while (i < b.Length)
            {
                if (b[i] == '%') { while (i < b.Length && b[i] != '\n' && b[i] != '\r') i++; }
                else if (b[i] is 0 or 9 or 10 or 12 or 13 or 32) i++;
                else return true;
            }
            return false;
        }

        private static bool IsDelimiter(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32
            or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'(' or (byte)')' or (byte)'%';
    }
}
