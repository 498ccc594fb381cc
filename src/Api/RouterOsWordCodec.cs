/*
 * Converts between strings and the RouterOS API wire format, where each word is a UTF-8 payload
 * behind a length prefix of one to five bytes and a sentence ends with a zero byte. EncodeSentence
 * builds a whole sentence in memory, and WriteSentenceAsync sends and flushes it.
 * ReadSentenceAsync reads the stream one prefix and one word at a time until the empty word.
 * DecodeLength also works on partially buffered data and reports when more bytes are needed.
 */
using System.Text;

namespace RalteVex.Mikrotik.Api;

/// <summary>
/// RouterOS API wire encoding: each word is its byte length encoded as a variable-width
/// prefix followed by the payload; a zero-length word terminates a sentence.
/// </summary>
internal static class RouterOsWordCodec
{
    /// <summary>
    /// Decoding rejects any length above this 16 MiB bound as malformed.
    /// </summary>
    public const int MaxWordLength = 16 * 1024 * 1024;
    public static readonly Encoding Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    public static byte[] EncodeLength(int length)
    {
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        // Each wider form sets more high marker bits in the first byte: 0xxxxxxx, 10xxxxxx,
        // 110xxxxx, 1110xxxx, and finally 0xF0 followed by four full length bytes.
        if (length < 0x80)
        {
            return [(byte)length];
        }

        if (length < 0x4000)
        {
            // For example, 200 | 0x8000 = 0x80C8, which is written as 0x80 0xC8.
            var value = length | 0x8000;
            return [(byte)(value >> 8), (byte)value];
        }

        if (length < 0x200000)
        {
            var value = length | 0xC00000;
            return [(byte)(value >> 16), (byte)(value >> 8), (byte)value];
        }

        if (length < 0x10000000)
        {
            // Because the marker sets the top bit, the OR is evaluated wider than int, and the
            // cast keeps the low 32 bits for big-endian output.
            var value = (uint)(length | 0xE0000000);
            return [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
        }

        // Lengths of 0x10000000 and above use a bare 0xF0 marker followed by the length in four
        // big-endian bytes.
        return [0xF0, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length];
    }

    /// <summary>
    /// Decodes a length prefix from buffered bytes without consuming partial data.
    /// Returns 0 when more bytes are required; otherwise the number of prefix bytes.
    /// </summary>
    public static int DecodeLength(ReadOnlySpan<byte> data, out int length)
    {
        length = 0;
        if (data.Length == 0)
        {
            return 0;
        }

        var b0 = data[0];
        int prefixSize;
        // The marker bits select the prefix size in the same way EncodeLength writes them, and a
        // first byte of 0xF1 or higher is reserved and rejected.
        if ((b0 & 0x80) == 0)
        {
            prefixSize = 1;
        }
        else if ((b0 & 0xC0) == 0x80)
        {
            prefixSize = 2;
        }
        else if ((b0 & 0xE0) == 0xC0)
        {
            prefixSize = 3;
        }
        else if ((b0 & 0xF0) == 0xE0)
        {
            prefixSize = 4;
        }
        else if (b0 == 0xF0)
        {
            prefixSize = 5;
        }
        else
        {
            throw new FormatException($"Reserved RouterOS API control byte 0x{b0:X2}.");
        }

        // A truncated prefix returns 0 with length 0 and does not consume anything. This is
        // distinct from a complete zero-length word, whose prefix 0x00 returns 1.
        if (data.Length < prefixSize)
        {
            return 0;
        }

        // The marker bits are masked off before the remaining bytes are combined big-endian, so
        // 0x80 0xC8 gives (0x00 << 8) | 0xC8 = 200.
        long value = prefixSize switch
        {
            1 => b0,
            2 => ((b0 & 0x3F) << 8) | data[1],
            3 => ((b0 & 0x1F) << 16) | (data[1] << 8) | data[2],
            4 => ((b0 & 0x0F) << 24) | ((long)data[1] << 16) | ((long)data[2] << 8) | data[3],
            _ => ((long)data[1] << 24) | ((long)data[2] << 16) | ((long)data[3] << 8) | data[4],
        };

        if (value > MaxWordLength)
        {
            throw new FormatException($"RouterOS API word of {value} bytes exceeds the {MaxWordLength} byte limit.");
        }

        length = (int)value;
        return prefixSize;
    }

    public static byte[] EncodeSentence(IEnumerable<string> words)
    {
        using var buffer = new MemoryStream();
        foreach (var word in words)
        {
            // Each word is encoded separately so that its prefix counts UTF-8 bytes rather than
            // characters.
            var bytes = Encoding.GetBytes(word);
            buffer.Write(EncodeLength(bytes.Length));
            buffer.Write(bytes);
        }

        // This single zero byte is the empty word that ends the sentence.
        buffer.WriteByte(0x00);
        return buffer.ToArray();
    }

    public static async Task WriteSentenceAsync(Stream stream, IEnumerable<string> words, CancellationToken cancellationToken)
    {
        var encoded = EncodeSentence(words);
        await stream.WriteAsync(encoded, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<List<string>> ReadSentenceAsync(Stream stream, CancellationToken cancellationToken)
    {
        var words = new List<string>();
        var prefix = new byte[5];

        while (true)
        {
            // One byte is read first to learn the prefix size, then the rest of the prefix, so
            // nothing past the prefix is consumed before the word length is known.
            await stream.ReadExactlyAsync(prefix.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
            var needed = PrefixSize(prefix[0]);
            if (needed > 1)
            {
                await stream.ReadExactlyAsync(prefix.AsMemory(1, needed - 1), cancellationToken).ConfigureAwait(false);
            }

            DecodeLength(prefix.AsSpan(0, needed), out var length);
            // A zero length is the sentence terminator, and the words gathered so far are
            // returned.
            if (length == 0)
            {
                return words;
            }

            var word = new byte[length];
            // ReadExactlyAsync throws if the stream ends partway through the word.
            await stream.ReadExactlyAsync(word, cancellationToken).ConfigureAwait(false);
            words.Add(Encoding.GetString(word));
        }
    }

    /// <summary>
    /// Uses the same marker classification as DecodeLength, so the reader knows how many prefix
    /// bytes to fetch before decoding.
    /// </summary>
    private static int PrefixSize(byte b0)
    {
        if ((b0 & 0x80) == 0)
        {
            return 1;
        }

        if ((b0 & 0xC0) == 0x80)
        {
            return 2;
        }

        if ((b0 & 0xE0) == 0xC0)
        {
            return 3;
        }

        if ((b0 & 0xF0) == 0xE0)
        {
            return 4;
        }

        if (b0 == 0xF0)
        {
            return 5;
        }

        throw new FormatException($"Reserved RouterOS API control byte 0x{b0:X2}.");
    }
}
