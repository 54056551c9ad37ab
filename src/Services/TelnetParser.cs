/*
 * Splits a raw telnet byte stream into plain text bytes, option negotiations (IAC
 * WILL/WONT/DO/DONT plus option) and completed subnegotiations (IAC SB option ... IAC SE). It is a
 * byte-by-byte state machine whose state and subnegotiation buffer persist between Process calls,
 * so a sequence cut across two network reads is finished on the next call. A doubled IAC becomes a
 * literal 255 both in text and inside subnegotiation data.
 */
using System.Collections.Generic;

namespace Legend.Native.Services;

public sealed class TelnetParser
{
    public const byte Iac = 255, Will = 251, Wont = 252, Do = 253, Dont = 254, Sb = 250, Se = 240;
    public const byte Gmcp = 201, NegotiateAboutWindowSize = 31, TerminalType = 24;
    internal const int MaximumSubnegotiationBytes = 1024 * 1024;
    private enum ParseState
    {
        Data,
        Iac,
        Option,
        SubOption,
        SubData,
        SubIac
    }

    private ParseState _state;
    private byte _command;
    private byte _subOption;
    private bool _discardSubnegotiation;
    private readonly List<byte> _subData = [];

    internal int BufferedSubnegotiationBytes => _subData.Count;

    /// <summary>
    /// Once the buffer already holds the maximum, it is cleared and the discard flag is set, so the
    /// remaining bytes up to IAC SE are dropped and that subnegotiation is never reported. The flag
    /// is cleared again when the next SB begins.
    /// </summary>
    private void AddSubByte(byte value)
    {
        if (_discardSubnegotiation) return;
        if (_subData.Count >= MaximumSubnegotiationBytes)
        {
            _subData.Clear();
            _discardSubnegotiation = true;
            return;
        }
        _subData.Add(value);
    }

    public TelnetFrame Process(ReadOnlySpan<byte> bytes)
    {
        // Each call returns a fresh frame that holds only what completed in this span. Partial
        // sequences wait in the parser's fields.
        var frame = new TelnetFrame();
        foreach (var value in bytes)
        {
            switch (_state)
            {
                case ParseState.Data:
                    if (value == Iac) _state = ParseState.Iac;
                    else frame.Text.Add(value);
                    break;

                // The bytes 251 to 254 are the four negotiation verbs and need one more byte for
                // the option. SB starts a subnegotiation, and any other command byte after IAC is
                // dropped.
                case ParseState.Iac:
                    if (value == Iac) { frame.Text.Add(Iac); _state = ParseState.Data; }
                    else if (value is >= Will and <= Dont) { _command = value; _state = ParseState.Option; }
                    else if (value == Sb) _state = ParseState.SubOption;
                    else _state = ParseState.Data;
                    break;

                case ParseState.Option:
                    frame.Negotiations.Add(new(_command, value));
                    _state = ParseState.Data;
                    break;

                // The first byte after SB names the option. Clearing the buffer and the discard
                // flag here starts each subnegotiation empty, even if an earlier one never ended.
                case ParseState.SubOption:
                    _subOption = value;
                    _subData.Clear();
                    _discardSubnegotiation = false;
                    _state = ParseState.SubData;
                    break;

                case ParseState.SubData:
                    if (value == Iac) _state = ParseState.SubIac;
                    else AddSubByte(value);
                    break;

                // After IAC inside a subnegotiation, SE completes it, and IAC adds one literal
                // 255. Any other byte is discarded and collection carries on.
                case ParseState.SubIac:
                    if (value == Se)
                    {
                        // The spread copies the buffer into a new array, because the list is
                        // cleared and reused for the next subnegotiation.
                        if (!_discardSubnegotiation) frame.Subnegotiations.Add(new(_subOption, [.. _subData]));
                        _subData.Clear();
                        _state = ParseState.Data;
                    }
                    else if (value == Iac)
                    {
                        AddSubByte(Iac);
                        _state = ParseState.SubData;
                    }
                    else _state = ParseState.SubData;
                    break;
            }
        }
        return frame;
    }
}
