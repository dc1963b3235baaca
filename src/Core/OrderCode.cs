using System.Linq;

namespace SimpleSell.Core;

// "Scan-to-order". Bakes an order (list of {purchasable name hash,
// quantity}) into a short human- and OCR-friendly code and decodes it
// back. Pure + platform-free (no Unity/BepInEx) so it is unit-testable.
static class OrderCode
{
    internal const string Prefix = "ORD";
    internal const int MaxLines = 12;   // v1: at most 12 lines
    internal const int MaxCount = 15;

    // v2 capacity. A code carries at most 32 distinct
    // 12-bit catalog subsets, each with 1..255 copies. The original
    // 12x15 layout remains accepted and unchanged for compatibility.
    internal const int MaxLinesV2 = 32;
    internal const int MaxCountV2 = 255;
    const uint FormatSaltV2 = 0x53530136;
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford

    const uint FormatSalt = 0x53530135;
                                        // Salts the checksum so two structurally valid layouts cannot cross-validate.

    // Lower-cases and keeps only a-z and 0-9; Normalize("") is "".
    internal static string Normalize(string name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in (name ?? "").ToLowerInvariant())
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                sb.Append(ch);
        }
        return sb.ToString();
    }

    static uint Fnv(System.Collections.Generic.IEnumerable<byte> bytes, uint seed)
    {
        // Seed 0 gives plain FNV-1a; a salt gives each format its own checksum family.
        uint h = 2166136261u ^ seed;
        foreach (var b in bytes)
        {
            h ^= b;
            h *= 16777619u;
        }
        return h;
    }

    // 12-bit hash of the normalized catalog name (names-not-ids — save-versatile).
    internal static ushort HashName(string name)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(Normalize(name));
        var h = Fnv(bytes, 0);
        // Folds the 32-bit hash down to 12 bits; MaxLines (12) serves here as the shift and mask
        // width, so changing it changes every name hash.
        return (ushort)(((h ^ (h >> MaxLines) ^ (h >> 24)) & ((1 << MaxLines) - 1)));
    }

    // 10-bit checksum over the whole layout (FNV; word-sum would miss transposition).
    static int Checksum(System.Collections.Generic.List<int> payloadBits)
        => ChecksumBits(payloadBits, FormatSalt, 10);

    static int ChecksumBits(System.Collections.Generic.List<int> payloadBits, uint salt, int width)
    {
        var bytes = new System.Collections.Generic.List<byte>();
        for (int i = 0; i < payloadBits.Count; i += 8)
        {
            int v = 0;
            for (int k = 0; k < 8; k++)
                v = (v << 1) | (i + k < payloadBits.Count ? payloadBits[i + k] : 0);
            bytes.Add((byte)v);
        }
        // Appending the bit count keeps payloads that differ only in trailing zero bits from
        // hashing the same.
        bytes.Add((byte)payloadBits.Count);
        var h = Fnv(bytes, salt);
        // Folds the hash into width bits, e.g. width 10 keeps bits 0-9 mixed with bits 10-19 and
        // 20-29.
        return (int)((h ^ (h >> width) ^ (h >> (width * 2))) & ((1 << width) - 1));
    }

    static void Push(System.Collections.Generic.List<int> bits, int value, int width)
    {
        for (int i = width - 1; i >= 0; i--) bits.Add((value >> i) & 1);
    }

    // 12 lines x (nameHash:12 + count:4) + checksum:10 = 202 bits = 41 chars.
    static int CharCount(int lines) => (16 * lines + 10 + 4) / 5;
    // v2: (nameHash:12 + count:8)*n + checksum:15.
    static int CharCountV2(int lines) => (4 * lines + 3);

    internal struct Line
    {
        internal ushort NameHash;
        internal int Count;
    }

    // rows: nameHash = HashName(normalized name), count 1..255.
    // Returns null when there are no rows or too many for a code.
    internal static string Encode(System.Collections.Generic.IList<Line> lines)
    {
        if (lines == null || lines.Count == 0) return null;

        // 12-bit hashes can collide; merge by hash before encoding so the
        // decoder never sees two rows with the same key.
        var merged = new System.Collections.Generic.List<Line>();
        foreach (var l in lines)
        {
            // Masking to 12 bits first lets a wider hash merge with its truncated twin.
            var at = merged.FindIndex(m => m.NameHash == (l.NameHash & ((1 << MaxLines) - 1)));
            if (at >= 0)
            {
                var existing = merged[at];
                // Merged counts can exceed 255; the range check below then rejects the order
                // instead of wrapping.
                existing.Count += l.Count;
                merged[at] = existing;
            }
            else
            {
                merged.Add(new Line { NameHash = (ushort)(l.NameHash & ((1 << MaxLines) - 1)), Count = l.Count });
            }
        }
        // Counts above 15 or more than 12 rows need v2; beyond 255 or 32 rows nothing fits.
        if (merged.Any(l => l.Count < 1 || l.Count > MaxCountV2) || merged.Count > MaxLinesV2) return null;

        // v1 keeps every previously emitted code byte-for-byte stable.
        bool v1 = merged.Count <= MaxLines
                  && merged.All(l => l.Count <= MaxCount);
        var bits = new System.Collections.Generic.List<int>();
        foreach (var l in merged)
        {
            Push(bits, l.NameHash, MaxLines);
            Push(bits, l.Count, v1 ? 4 : 8);
        }
        if (v1) Push(bits, Checksum(bits), 10);
        else Push(bits, ChecksumBits(bits, FormatSaltV2, 15), 15);

        int chars = v1 ? CharCount(merged.Count) : CharCountV2(merged.Count);
        while (bits.Count < chars * 5) bits.Add(0);

        var sb = new System.Text.StringBuilder(Prefix);
        for (int i = 0; i < chars; i++)
        {
            // Puts a dash before every group of four characters, e.g. ORD-XXXX-XXXX.
            if (i % 4 == 0) sb.Append('-');
            int v = 0;
            for (int k = 0; k < 5; k++) v = (v << 1) | bits[i * 5 + k];
            sb.Append(Alphabet[v]);
        }
        return sb.ToString();
    }

    // True when the text carries the prefix and at least 4 code characters.
    internal static bool LooksLikeCode(string text)
    {
        var code = Strip(text, requirePrefix: true);
        return code != null && code.Length >= 4;
    }

    // Strip prefix/dashes/spaces, upper-case. Lenient when the prefix is
    // missing only if the rest looks like a code (speech recognition drops it).
    static string Strip(string text, bool requirePrefix)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var sb = new System.Text.StringBuilder();
        foreach (var ch in text.ToUpperInvariant()) if (ch != '-' && ch != ' ' && ch != '_') sb.Append(ch);
        var code = sb.ToString();
        // Prefix letters include O, so it is removed before the alphabet check, which would map O
        // to 0.
        if (code.StartsWith(Prefix)) code = code.Substring(Prefix.Length);
        else if (requirePrefix) return null;
        foreach (var ch in code) if (Value(ch) < 0) return null;
        return code;
    }

    static int Value(char ch)
    {
        // Crockford lacks I, L, O and U; the first three map to look-alike digits, while U makes
        // the text invalid.
        if (ch == 'O') ch = '0'; // common OCR / misread alignment
        if (ch == 'I' || ch == 'L') ch = '1';
        return Alphabet.IndexOf(ch);
    }

    // Decode + validate checksum. Tries every structural length so an
    // un-prefixed fragment is still recognized.
    internal static bool TryDecode(string text, out System.Collections.Generic.List<Line> lines, out string error)
    {
        lines = null;
        error = null;
        var code = Strip(text, requirePrefix: false);
        if (code == null || code.Length == 0)
        {
            error = "That isn't an order code (codes look like ORD-XXXX-XXXX).";
            return false;
        }
        var bits = new System.Collections.Generic.List<int>();
        foreach (var ch in code) Push(bits, Value(ch), 5);

        bool sawLength = false;
        // v1 and v2 lengths can coincide, e.g. 41 chars is v1 with 12 rows and v2 never (4n+3
        // gives 39 or 43), but any shared length is tried both ways and the checksum picks.
        for (int n = 1; n <= MaxLines; n++)
        {
            if (CharCount(n) != code.Length) continue;
            sawLength = true;
            if (TryUnpack(bits, n, 4, 10, FormatSalt, out lines)) return true;
        }
        for (int n = 1; n <= MaxLinesV2; n++)
        {
            if (CharCountV2(n) != code.Length) continue;
            sawLength = true;
            if (TryUnpack(bits, n, 8, 15, FormatSaltV2, out lines)) return true;
        }
        lines = null;
        // A length that matched a layout but failed every checksum points to a typo rather than a
        // missing character.
        error = sawLength
            ? $"Order code '{text}' is not valid (checksum failed — typo?)."
            : $"Order code '{text}' has the wrong length — check for a missing or extra character.";
        return false;
    }

    // countBits 4 with sumBits 10 is v1;
    // countBits 8 with sumBits 15 is v2 and adds the reverse guard.
    static bool TryUnpack(System.Collections.Generic.List<int> bits, int lineCount, int countBits, int sumBits, uint salt, out System.Collections.Generic.List<Line> lines)
    {
        lines = null;
        int rowBits = MaxLines + countBits;
        if (bits.Count < rowBits * lineCount + sumBits) return false;
        // Tail bits beyond the real payload must be zero (padding).
        var payload = bits.GetRange(0, rowBits * lineCount);
        int sum = 0;
        // The checksum field sits directly after the rows, read most-significant bit first like
        // Push writes it.
        for (int i = 0; i < sumBits; i++) sum = (sum << 1) | bits[rowBits * lineCount + i];
        for (int i = rowBits * lineCount + sumBits; i < bits.Count; i++)
            if (bits[i] != 0) return false;
        if (ChecksumBits(payload, salt, sumBits) != sum) return false;

        var list = new System.Collections.Generic.List<Line>(lineCount);
        for (int i = 0; i < lineCount; i++)
        {
            int hash = 0, count = 0;
            for (int k = 0; k < MaxLines; k++) hash = (hash << 1) | bits[i * rowBits + k];
            for (int k = MaxLines; k < rowBits; k++) count = (count << 1) | bits[i * rowBits + k];
            // Encode never emits a count below 1, so a zero is treated as a misread.
            if (count == 0) return false; // zero count is never a valid emitted row
            list.Add(new Line { NameHash = (ushort)hash, Count = count });
        }
        // v2 rejects orders that v1 could have carried, so each order has one code.
        if (countBits == 8
            && lineCount <= MaxLines
            && list.All(x => x.Count <= MaxCount)) return false;
        lines = list;
        return true;
    }
}
