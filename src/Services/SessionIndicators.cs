/*
 * Turns game text and GMCP messages into hand contents, exit flags, status flags and a roundtime
 * countdown, and raises Changed when one of these is updated. FeedText strips ANSI codes, appends
 * the text to a rolling buffer and rescans it with one combined pattern. Absolute end offsets make
 * sure each message is acted on once. FeedGmcp parses a JSON body for each known module. Both
 * paths feed SetHand, SetExits, StartRoundtime and the server-time anchor. Once GMCP supplies
 * hands or conditions, the matching Wizard-code rows are ignored until Reset.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Legend.Native.Services {
    /// <summary>
    /// Interprets the live Wizard subscription into hands, exits and round-time state.
    /// It is deliberately independent of the UI so its guards remain deterministically testable.
    /// </summary>
    public sealed class SessionIndicators {
        /// <summary>
        /// Time source in seconds. By default it is a monotonic Stopwatch reading, so Remaining and
        /// server-time anchoring don't jump when the wall clock changes.
        /// </summary>
        private readonly Func<double> _clock;
        // ANSI and GMCP messages can share one text frame. The two streams
        // therefore share an ANSI state but use independent signed-offset watermarks.
        private AnsiParser _ansi = new();
        /// <summary>
        /// Holds the stripped text that is rescanned on each call. _bufferStart is the absolute
        /// offset of its first character, and _processedEnd is the absolute end of the last match
        /// that was handled.
        /// </summary>
        private string _buffer = "";
        private long _bufferStart;
        private long _processedEnd;
        /// <summary>
        /// _roundEnd uses the injected clock's units. _serverTime is the game's own time, anchored
        /// to the local clock reading _serverObservedAt.
        /// </summary>
        private double _roundEnd;
        private double _serverTime;
        private double _serverObservedAt;
        private bool _hasServerTime;
        /// <summary>
        /// Set when a GMCP delivery supplies conditions or a hand. From then on the matching
        /// Wizard-code rows are ignored until Reset.
        /// </summary>
        private bool _gmcpConditions;
        private bool _gmcpLeftHand;
        private bool _gmcpRightHand;

        /// <summary>
        /// One alternation covers every kind of text message, and the named groups choose the
        /// branch in FeedText. A fixed-width field matches either its full width or a shorter run
        /// followed by a separator or line break. A row cut off at the buffer end therefore stays
        /// unmatched until more text arrives. The control-prefixed codes are case-sensitive through
        /// (?-i:), while the XML and prose alternatives ignore case.
        /// </summary>
        private static readonly Regex Messages = new(
            @"(?<status>(?-i:\x1cGSP)(?<conditions>[^\x1c\r\n]{30}|[^\x1c\r\n]{0,29}(?=[\x1c\r\n])))|" +
            @"(?<exits>(?-i:\x1cGSj)(?<directions>[^\x1c\r\n]{20}|[^\x1c\r\n]{0,19}(?=[\x1c\r\n])))|" +
            @"(?<xmlhand><(?<side>left|right)\b[^>]*>(?<item>.*?)</\k<side>\s*>)|(?<emptyhand><(?<emptyside>left|right)\b[^>]*/>)|" +
            @"(?<xmltime><(?<timetag>roundTime|prompt)\b[^>]*>)|" +
            @"(?<wizard>(?-i:\x1cGS(?:(?<handcode>[lm])(?<article>[^\x1c\r\n]{15})(?<description>[^\x1c\r\n]{15})(?<noun>[^\x1c\r\n]{15})|" +
            @"(?<timecode>[AQq])(?<stamp>[0-9]{10}))))|" +
            @"(?<round>(?:^|[\r\n])\s*Roundtime:\s*(?<seconds>\d+(?:\.\d+)?)\s*(?:seconds?\b|secs?\b|s\b))|" +
            @"(?<ready>You are (?:now )?able to act again)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

        // Prompt values are server times; roundTime values are expiry times
        // in Unix epoch seconds.
        private static readonly Regex Attributes = new(
            @"\b(value|time)\s*=\s*[""'](?<number>\d+(?:\.\d+)?)[""']", RegexOptions.IgnoreCase,
            TimeSpan.FromMilliseconds(100));

        public SessionIndicators(Func<double>? clock = null) =>
            _clock = clock ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
        public string? LeftHand { get; private set; }
        public string? RightHand { get; private set; }
        /// <summary>
        /// These counts include empty-hand reports. HandStatusDetails uses their sum to decide
        /// whether any hand data has arrived.
        /// </summary>
        public int LeftHandUpdates { get; private set; }
        public int RightHandUpdates { get; private set; }
        public bool WizardRequested { get; private set; }
        public bool WizardAccepted { get; private set; }
        public ExitDirection Exits { get; private set; }
        public bool HasExitData { get; private set; }
        public CharacterStatus Statuses { get; private set; }
        public bool HasStatusData { get; private set; }
        public string HandStatusDetails => $"Wizard updates: {(WizardAccepted ? "accepted by game (GOOD)" : WizardRequested ? "requested; waiting for game confirmation" : "not requested")}\n\n" +
            $"Left-hand updates received: {LeftHandUpdates}\nRight-hand updates received: {RightHandUpdates}\n\n" +
            (LeftHandUpdates + RightHandUpdates == 0
                ? "No hand data has arrived yet. In Connection Manager, set Wizard hand and status updates to On, then reconnect. The game must enable Wizard mode before it sends these updates."
                : "Hand data is arriving. Hand names are kept in full. Resize the Hands panel for more room, or hover over a hand to read its full name.");
        public bool HasRoundtime { get; private set; }
        public double RoundtimeDuration { get; private set; }
        /// <summary>
        /// Example: with _roundEnd at 110 and the clock at 104, Remaining is 6. Once the clock
        /// passes 110 it stays at 0.
        /// </summary>
        public double Remaining => Math.Max(0, _roundEnd - _clock());
        /// <summary>
        /// Example: a duration of 8 with 2 seconds remaining gives 0.25. A zero duration, as set by
        /// the ready message, yields 0 instead of dividing by zero.
        /// </summary>
        public double Fraction => RoundtimeDuration > 0
            ? Math.Clamp(Remaining / RoundtimeDuration, 0, 1) : 0;

        public event Action? Changed;
        /// <summary>
        /// Clears the parser, the buffer, both offsets, the GMCP precedence flags and every
        /// indicator, then raises Changed once. Clearing _hasServerTime is enough to keep the old
        /// anchor from being used again.
        /// </summary>
        public void Reset() {
            _ansi = new AnsiParser();
            _buffer = "";
            _bufferStart = _processedEnd = 0;
            _gmcpConditions = _gmcpLeftHand = _gmcpRightHand = false;
            Exits = ExitDirection.None;
            HasExitData = false;
            Statuses = CharacterStatus.None;
            HasStatusData = false;
            _roundEnd = RoundtimeDuration = 0;
            _hasServerTime = HasRoundtime = false;
            LeftHand = RightHand = null;
            LeftHandUpdates = RightHandUpdates = 0;
            WizardRequested = WizardAccepted = false;
            Changed?.Invoke();
        }

        /// <summary>
        /// Clears any earlier acceptance, so FeedText waits for a new GOOD line.
        /// </summary>
        public void RequestWizardUpdates() {
            WizardRequested = true;
            WizardAccepted = false;
            Changed?.Invoke();
        }

        // Wizard acknowledgement is exact: a GOOD line at the buffer start or
        // after a line break, never a substring.
        public void FeedText(string text) {
            _buffer += string.Concat(_ansi.Parse(text).Select(span => span.Text));
            // The check runs over the whole retained buffer, not just the new chunk. Example:
            // "\nGOOD\r\n" matches, but "NOTGOOD\n" does not, and neither does a trailing GOOD
            // that has no line break yet.
            if (WizardRequested && !WizardAccepted && Regex.IsMatch(
                _buffer, @"(?:^|[\r\n])GOOD[\r\n]", RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100))) {
                WizardAccepted = true;
                Changed?.Invoke();
            }
            // Keeps the last 32768 characters. Advancing _bufferStart by the removed count keeps
            // absolute offsets stable. Example: a 33000-character buffer drops 232, and a match
            // that ended at absolute 1000 now ends at index 768 but still computes to 1000.
            if (_buffer.Length > 32768) {
                int remove = _buffer.Length - 32768;
                _buffer = _buffer[remove..];
                _bufferStart += remove;
            }
            try {
                foreach (Match match in Messages.Matches(_buffer)) {
                    // The whole buffer is rescanned every time. A match whose absolute end is at
                    // or before _processedEnd was handled in an earlier call, so it is skipped.
                    long absolute = _bufferStart + match.Index + match.Length;
                    if (absolute <= _processedEnd) {
                        continue;
                    }
                    _processedEnd = absolute;
                    if (match.Groups["status"].Success) {
                        // GMCP conditions take precedence over Wizard status rows.
                        if (!_gmcpConditions) {
                            // Changed is raised only when the decoded flags differ or there was no
                            // status data before.
                            var updated = CharacterStatuses.FromWizard(match.Groups["conditions"].Value);
                            var changed = !HasStatusData || Statuses != updated;
                            Statuses = updated;
                            HasStatusData = true;
                            if (changed) {
                                Changed?.Invoke();
                            }
                        }
                    } else if (match.Groups["exits"].Success) {
                        var directions = ExitDirection.None;
                        // Each letter from A to K sets the bit given by its distance from A. Other
                        // characters, including padding, are ignored. Example: "AC" gives 1 | 4 =
                        // 5.
                        foreach (char code in match.Groups["directions"].Value) {
                            if (code is >= 'A' and <= 'K') {
                                directions |= (ExitDirection)(1 << (code - 'A'));
                            }
                        }
                        SetExits(directions);
                    } else if (match.Groups["xmlhand"].Success) {
                        // Markup inside the hand tag is removed and entities are decoded. A
                        // self-closing tag reports an empty hand.
                        SetHand(match.Groups["side"].Value, CleanItem(match.Groups["item"].Value));
                    } else if (match.Groups["emptyhand"].Success) {
                        SetHand(match.Groups["emptyside"].Value, "");
                    } else if (match.Groups["xmltime"].Success) {
                        // The first value or time attribute is used. A prompt tag re-anchors
                        // server time, and a roundTime tag is an expiry that is converted against
                        // that anchor.
                        var attribute = Attributes.Match(match.Value);
                        if (attribute.Success && ParseNumber(attribute.Groups["number"].Value,
                                out var value)) {
                            if (match.Groups["timetag"].Value.Equals("prompt",
                                    StringComparison.OrdinalIgnoreCase)) {
                                SetServerTime(value);
                            } else {
                                SetExpiry(value);
                            }
                        }
                    } else if (match.Groups["wizard"].Success) {
                        if (match.Groups["handcode"].Success) {
                            // Each fixed field is trimmed and blank fields are dropped before
                            // joining. Example: padded "a", "small" and "knife" become "a small
                            // knife".
                            var item = string.Join(" ", new[] { "article", "description", "noun" }
                                .Select(field => match.Groups[field].Value.Trim())
                                .Where(field => field.Length > 0));
                            // Code l is the left hand and m is the right. A side already reported
                            // through GMCP keeps its GMCP value.
                            var left = match.Groups["handcode"].Value == "l";
                            var alreadyGmcp = left ? _gmcpLeftHand : _gmcpRightHand;
                            if (!alreadyGmcp) {
                                SetHand(left ? "left" : "right", item);
                            }
                        } else if (ParseNumber(match.Groups["stamp"].Value, out var stamp)) {
                            var timecode = match.Groups["timecode"].Value;
                            // Codes A and q set the server time anchor. Q is an expiry time
                            // converted through SetExpiry.
                            if (timecode is "A" or "q") {
                                SetServerTime(stamp);
                            } else {
                                SetExpiry(stamp);
                            }
                        }
                    } else if (match.Groups["round"].Success && ParseNumber(
                            match.Groups["seconds"].Value, out var seconds)) {
                        // Example: "\nRoundtime: 5 sec" starts a 5-second countdown. An
                        // unparseable number leads to no action.
                        StartRoundtime(seconds);
                    } else if (match.Groups["ready"].Success) {
                        // Starts a zero-length roundtime, which sets HasRoundtime while Remaining
                        // and Fraction stay at 0.
                        StartRoundtime(0);
                    }
                }
            } catch (RegexMatchTimeoutException) {
                // A malformed pathological stream must not wedge the capture path.
                _buffer = "";
                // Zeroing both offsets restarts absolute counting, so later text is matched fresh
                // from offset 0.
                _bufferStart = _processedEnd = 0;
            }
        }

        // Reads GMCP `module payload` deliveries; unknown modules and bad bodies are ignored.
        public void FeedGmcp(string module, string payload) {
            if (string.IsNullOrWhiteSpace(payload)) {
                return;
            }
            try {
                using var document = JsonDocument.Parse(payload);
                var body = document.RootElement;
                // Module names are compared without regard to case. For Char.Hands the keys left
                // and right also serve as the side names.
                if (module.Equals("Char.Hands", StringComparison.OrdinalIgnoreCase)) {
                    ReadHand(body, "left"); ReadHand(body, "right");
                } else if (module.Equals("Char.Vitals", StringComparison.OrdinalIgnoreCase)
                    || module.Equals("Char.Status", StringComparison.OrdinalIgnoreCase)) {
                    // Named conditions are authoritative. The array length is
                    // bounded before the game-supplied array is iterated.
                    if (TryProperty(body, "conditions", out var conditions)
                        && conditions.ValueKind == JsonValueKind.Array
                        && conditions.GetArrayLength() <= 32
                        && conditions.EnumerateArray().All(value => value.ValueKind == JsonValueKind.String)) {
                        // Each name is mapped through FromName and the results are OR-ed together.
                        // An empty array gives None, but GMCP conditions still become
                        // authoritative.
                        var updated = CharacterStatus.None;
                        foreach (var condition in conditions.EnumerateArray()) {
                            updated |= CharacterStatuses.FromName(condition.GetString());
                        }
                        _gmcpConditions = true;
                        Statuses = updated;
                        HasStatusData = true;
                        Changed?.Invoke();
                    }
                    // Char.Vitals.roundtime is a remaining-second value; retain
                    // expiry support, then read both observed hand keys.
                    if (TryProperty(body, "roundtime", out var vitalsRoundtime)) {
                        ReadRoundtime(vitalsRoundtime);
                    }
                    // Both spellings of each hand key are read in order. If both are present, the
                    // later key's value is the one that remains.
                    ReadHand(body, "left_hand", "left"); ReadHand(body, "right_hand", "right");
                    ReadHand(body, "lefthand", "left"); ReadHand(body, "righthand", "right");
                } else if (module.Equals("Char.Roundtime", StringComparison.OrdinalIgnoreCase)) {
                    ReadRoundtime(body);
                } else if (module.Equals("Room.Info", StringComparison.OrdinalIgnoreCase)
                    && TryProperty(body, "exits", out var roomExits)) {
                    ReadExits(roomExits);
                }
            } catch (JsonException) {
                // Foreign game text cannot be interpreted by the indicator layer.
            }
        }

        /// <summary>
        /// Raises Changed even when the flags are unchanged, and marks exit data as present even
        /// for None.
        /// </summary>
        private void SetExits(ExitDirection exits) {
            Exits = exits;
            HasExitData = true;
            Changed?.Invoke();
        }

        // Unrecognized exit names, such as relative exits, add no direction.
        private void ReadExits(JsonElement value) {
            // The object form uses property names and the array form uses only its string items.
            // Any other kind returns without touching the exits. A list with no recognized names
            // still sets the exits to None.
            IEnumerable<string> names;
            if (value.ValueKind == JsonValueKind.Object) {
                names = value.EnumerateObject().Select(property => property.Name);
            } else if (value.ValueKind == JsonValueKind.Array) {
                names = value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString()!);
            } else {
                return;
            }
            var directions = ExitDirection.None;
            foreach (var raw in names) {
                directions |= raw.Trim().ToLowerInvariant() switch {
                    "north" or "n" => ExitDirection.North, "ne" or "northeast" => ExitDirection.Northeast,
                    "east" or "e" => ExitDirection.East, "se" or "southeast" => ExitDirection.Southeast,
                    "south" or "s" => ExitDirection.South, "sw" or "southwest" => ExitDirection.Southwest,
                    "west" or "w" => ExitDirection.West, "nw" or "northwest" => ExitDirection.Northwest,
                    "up" or "u" => ExitDirection.Up, "down" or "d" => ExitDirection.Down,
                    "out" or "o" => ExitDirection.Out, _ => ExitDirection.None
                };
            }
            SetExits(directions);
        }

        // Numeric payloads are remaining seconds; the object form may carry
        // seconds, remaining or an end time, checked in that order.
        private void ReadRoundtime(JsonElement value) {
            // ToString gives a JSON number's raw text and a JSON string's contents, so both 5 and
            // "5" start a 5-second roundtime.
            if (value.ValueKind == JsonValueKind.Object) {
                if (TryProperty(value, "seconds", out var nested)) {
                    ReadRoundtime(nested);
                } else if (TryProperty(value, "remaining", out var remaining)) {
                    ReadRoundtime(remaining);
                } else if (TryProperty(value, "end", out var expiry)
                    && ParseNumber(expiry.ToString(), out var end)) {
                    SetExpiry(end);
                }
            } else if (ParseNumber(value.ToString(), out var seconds)) {
                StartRoundtime(seconds);
            }
        }

        /// <summary>
        /// Null means an empty hand, a string is the item, and an object contributes its string
        /// name. Other kinds are ignored and leave the GMCP flag unset. When no side is given, the
        /// key names the side.
        /// </summary>
        private void ReadHand(JsonElement body, string key, string? side = null) {
            if (!TryProperty(body, key, out var value)) {
                return;
            }
            if (value.ValueKind == JsonValueKind.Null) {
                SetGmcpHand(side ?? key, "");
                return;
            }
            if (value.ValueKind == JsonValueKind.String) {
                SetGmcpHand(side ?? key, value.GetString() ?? "");
                return;
            }
            if (value.ValueKind == JsonValueKind.Object
                && TryProperty(value, "name", out var nameValue)
                && nameValue.ValueKind == JsonValueKind.String) {
                SetGmcpHand(side ?? key, nameValue.GetString() ?? "");
            }
        }

        /// <summary>
        /// Scans linearly for the first property whose name matches without regard to case. A body
        /// that is not an object returns false with a default element.
        /// </summary>
        private static bool TryProperty(JsonElement body, string key, out JsonElement value) {
            if (body.ValueKind == JsonValueKind.Object) {
                foreach (var property in body.EnumerateObject()) {
                    if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) {
                        value = property.Value;
                        return true;
                    }
                }
            }
            value = default;
            return false;
        }

        // The prompt clock is a raw server time anchor, recorded together with
        // the local monotonic clock reading at which it was observed.
        private void SetServerTime(double value) {
            _serverTime = value; _serverObservedAt = _clock(); _hasServerTime = true;
        }

        /// <summary>
        /// Converts an absolute expiry into a duration. The origin is the last server time advanced
        /// by the local time elapsed since it was seen, or the Unix wall clock in seconds if there
        /// is no anchor. Example: server time 1000 seen at local 50, now local 52 and expiry 1010
        /// give 8 seconds.
        /// </summary>
        private void SetExpiry(double value) {
            var origin = _hasServerTime
                ? _serverTime + _clock() - _serverObservedAt
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            StartRoundtime(value - origin);
        }

        // Non-finite and excessive durations are foreign/game errors. Negative
        // values represent a ready timer and normalize to zero.
        private void StartRoundtime(double seconds) {
            // Values that are not finite or exceed 86400 are dropped with no change to state.
            if (!double.IsFinite(seconds) || seconds > 86400) {
                return;
            }
            RoundtimeDuration = Math.Max(0, seconds);
            _roundEnd = _clock() + RoundtimeDuration; HasRoundtime = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Any side other than left counts as right, both for the precedence flag and in SetHand.
        /// </summary>
        private void SetGmcpHand(string side, string value) {
            if (side.Equals("left", StringComparison.OrdinalIgnoreCase)) {
                _gmcpLeftHand = true;
            } else {
                _gmcpRightHand = true;
            }
            SetHand(side, value);
        }

        private void SetHand(string side, string value) {
            // "Empty" and "None", in any case, become an empty string, which HandDisplay shows as
            // Empty and not as not reported.
            value = value.Trim();
            if (value.Equals("Empty", StringComparison.OrdinalIgnoreCase)
                || value.Equals("None", StringComparison.OrdinalIgnoreCase)) {
                value = "";
            }
            if (side.Equals("left", StringComparison.OrdinalIgnoreCase)) {
                LeftHand = value; LeftHandUpdates++;
            } else {
                RightHand = value; RightHandUpdates++;
            }
            Changed?.Invoke();
        }
        // Stable UI text: distinguishes a hand never reported from one
        // confirmed empty.
        public static string HandDisplay(string? value) =>
            value is null ? "Not reported yet" :
            value.Length == 0 ? "Empty" : value;

        /// <summary>
        /// Tags are removed before entities are decoded, so "&amp;lt;" becomes "&lt;" without being
        /// stripped as markup. Example: "&lt;b&gt;sword&lt;/b&gt; &amp;amp; shield" becomes "sword
        /// &amp; shield".
        /// </summary>
        private static string CleanItem(string value) =>
            WebUtility.HtmlDecode(Regex.Replace(value, "<[^>]*>", "", RegexOptions.None,
                TimeSpan.FromMilliseconds(100)));

        /// <summary>
        /// The invariant culture makes "1.5" parse the same way in every locale. NaN and infinity
        /// are rejected.
        /// </summary>
        private static bool ParseNumber(string text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && double.IsFinite(value);
    }
}
