/*
 * Turns byte chunks into text with one stateful UTF-8 decoder. A multi-byte character split across
 * chunks is completed on the next call, and flush ends the stream. When colour handling is on, the
 * nested fallback replaces single bytes that are not valid UTF-8 with ANSI escape strings built
 * from a 15-entry palette. Other invalid input becomes the replacement character.
 */
using System.Text;

namespace Legend.Native.Services;

/// <summary>
/// Decodes game text as UTF-8. With WinMOO colours enabled, single invalid bytes
/// from its foreground/background colour table become ANSI colour sequences;
/// otherwise they become ordinary UTF-8 replacement text.
/// </summary>
public sealed class GameTextDecoder
{
    private readonly Encoding _encoding;
    private readonly System.Text.Decoder _decoder;

    public GameTextDecoder(bool winMooColors = false)
    {
        _encoding = (Encoding)new UTF8Encoding(false).Clone();
        if (winMooColors)
            _encoding.DecoderFallback = new WizardColorFallback();
        _decoder = _encoding.GetDecoder();
    }

    public string Decode(ReadOnlySpan<byte> bytes, bool flush = false)
    {
        // GetMaxCharCount also allows for the fallback's MaxCharCount. The rented array may be
        // longer than requested, so only count characters are copied out.
        var chars = System.Buffers.ArrayPool<char>.Shared.Rent(_encoding.GetMaxCharCount(bytes.Length));
        try
        {
            var count = _decoder.GetChars(bytes, chars, flush);
            return new string(chars, 0, count);
        }
        finally { System.Buffers.ArrayPool<char>.Shared.Return(chars); }
    }

    private sealed class WizardColorFallback : DecoderFallback
    {
        /// <summary>
        /// The longest replacement, such as ESC[38;2;192;192;192m, is 19 characters, which fits
        /// this limit.
        /// </summary>
        public override int MaxCharCount => 20;
        public override DecoderFallbackBuffer CreateFallbackBuffer() => new ColorBuffer();

        private static readonly (byte R, byte G, byte B)[] Palette =
        [
            (0, 0, 0), (0, 0, 128), (0, 128, 0), (0, 128, 128),
            (128, 0, 0), (128, 0, 128), (128, 128, 0), (192, 192, 192),
            (0, 0, 255), (0, 255, 0), (0, 255, 255), (255, 0, 0),
            (255, 0, 255), (255, 255, 0), (255, 255, 255)
        ];

        private sealed class ColorBuffer : DecoderFallbackBuffer
        {
            private string _replacement = "";
            private int _position;

            public override bool Fallback(byte[] bytesUnknown, int index)
            {
                // A new fallback must not start before the previous replacement has been fully
                // read out.
                if (Remaining != 0)
                    throw new InvalidOperationException("A decoder replacement is still pending.");
                _position = 0;
                _replacement = "�";
                // Invalid sequences longer than one byte keep the plain replacement character.
                if (bytesUnknown.Length != 1) return true;
                var b = bytesUnknown[0];
                if (b is 160 or 161)
                    _replacement = b == 160 ? "\u001b[39m" : "\u001b[49m";
                else if (b is >= 129 and <= 143 or >= 145 and <= 159)
                {
                    // The low four bits pick the entry. Byte 129 gives index 0 (0,0,0) as
                    // foreground, and byte 159 gives index 14 (255,255,255) as background. Byte
                    // 144, whose low bits are 0, is excluded by the range test above.
                    var color = Palette[(b & 15) - 1];
                    _replacement = $"\u001b[{(b < 144 ? 38 : 48)};2;{color.R};{color.G};{color.B}m";
                }
                return true;
            }

            /// <summary>
            /// Returns '\0' once the replacement is used up, as the fallback buffer contract
            /// expects.
            /// </summary>
            public override char GetNextChar() =>
                _position < _replacement.Length ? _replacement[_position++] : '\0';

            public override bool MovePrevious()
            {
                if (_position == 0) return false;
                _position--;
                return true;
            }

            public override int Remaining => _replacement.Length - _position;
            public override void Reset()
            {
                _replacement = ""; _position = 0; base.Reset();
            }
        }
    }
}
