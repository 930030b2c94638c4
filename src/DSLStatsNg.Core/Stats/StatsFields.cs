/*
 * Defines the fixed catalogue of 141 numbered stats fields and two ways to look one up. All lists
 * every field in number order, so a field's number is its 1-based position, and ByNumber indexes
 * into the list directly. ByName goes through a case-insensitive dictionary that is built from All
 * once, when the class is first used. SampleBuilder writes values under these same numbers, using
 * setters that match the types listed here, so renumbering or retyping a field here needs a
 * matching change there. Numbers 29, 35, 38 and 50 are reserved text fields that SampleBuilder
 * leaves unset.
 */
namespace DSLStatsNg.Core.Stats;

/// <summary>
/// Band fields come in runs of four upstream bands, U0–U3, followed by three downstream bands,
/// D1–D3, for each measure: line attenuation, signal attenuation, SNR margin and transmit power.
/// That layout gives the start numbers 51, 55, 58, 62, 65, 69, 72 and 76, which SampleBuilder
/// passes to SetBands. Inserting or removing a band here shifts every later start, including Status
/// at 79. Everything here is static and unchanged after type initialisation. The entries are
/// positional records with init-only members, so every caller shares the same field objects.
/// </summary>
public static class StatsFields
{
    /// <summary>
    /// Count must equal both the number of entries in All and the highest Number, 141. It is a
    /// literal, not derived from the list, so adding a field means raising it by hand; nothing here
    /// checks that the two agree.
    /// </summary>
    public const int Count = 141;

    /// <summary>
    /// Converts the 1-based number to a list index by subtracting one: ByNumber(1) returns Date at
    /// index 0, and ByNumber(141) returns LomUp at index 140. The Number property is never
    /// consulted, so the result is right only while each entry sits at position Number - 1. Zero,
    /// negative numbers or anything above the list's length fall outside the list and throw, unlike
    /// ByName, which returns null for an unknown key. An entry inserted out of order would make
    /// every later number resolve to its neighbour.
    /// </summary>
    public static StatsField ByNumber(int number) => All[number - 1];
    /// <summary>
    /// Matches names ignoring case, so "snrmdown" and "SNRMDOWN" both find field 5. An unknown name
    /// returns null instead of throwing, but a null name makes the dictionary lookup throw
    /// ArgumentNullException.
    /// </summary>
    public static StatsField? ByName(string name) => ByNameLookup.TryGetValue(name, out var field) ? field : null;

    /// <summary>
    /// Entries must stay in ascending Number order with no gaps, because ByNumber reads position.
    /// Names must be unique ignoring case, or building ByNameLookup fails. The repeated attenuation
    /// and attainable-speed readings are therefore named with a 2 suffix, which keeps them distinct
    /// from 88, 89, 9 and 10. Each Type matches the setter that SampleBuilder uses: Text and Bool
    /// fields get strings through Set, and Double fields get SetNumber with 3. Int fields get
    /// SetInt, except the kbps speeds, which get SetNumber with 0.
    /// </summary>
    public static readonly IReadOnlyList<StatsField> All =
    [
        new(1, "Date", "Date of collection", "", StatsFieldType.Date),
        new(2, "Time", "Time of collection", "", StatsFieldType.Time),
        new(3, "ConnectionSpeedDown", "Connection speed downstream", "kbps", StatsFieldType.Int),
        new(4, "ConnectionSpeedUp", "Connection speed upstream", "kbps", StatsFieldType.Int),
        new(5, "SnrmDown", "SNR margin downstream", "dB", StatsFieldType.Double),
        new(6, "SnrmUp", "SNR margin upstream", "dB", StatsFieldType.Double),
        new(7, "PowerDown", "Transmitted power downstream", "dBm", StatsFieldType.Double),
        new(8, "PowerUp", "Transmitted power upstream", "dBm", StatsFieldType.Double),
        new(9, "MaxAttainDown", "Max attainable speed downstream", "kbps", StatsFieldType.Int),
        new(10, "MaxAttainUp", "Max attainable speed upstream", "kbps", StatsFieldType.Int),
        new(11, "TpsTc", "TPS-TC sublayer", "", StatsFieldType.Text),
        new(12, "InpReinB0Down", "INPRein bearer 0 downstream", "", StatsFieldType.Double),
        new(13, "InpReinB0Up", "INPRein bearer 0 upstream", "", StatsFieldType.Double),
        new(14, "InpReinB1Down", "INPRein bearer 1 downstream", "", StatsFieldType.Double),
        new(15, "InpReinB1Up", "INPRein bearer 1 upstream", "", StatsFieldType.Double),
        new(16, "DelayB1Down", "Delay bearer 1 downstream", "ms", StatsFieldType.Double),
        new(17, "DelayB1Up", "Delay bearer 1 upstream", "ms", StatsFieldType.Double),
        new(18, "AvailableSeconds", "Available seconds", "s", StatsFieldType.Int),
        new(19, "GInpStatusDown", "G.INP status downstream", "", StatsFieldType.Bool),
        new(20, "CrcDown", "CRC delta downstream", "", StatsFieldType.Int),
        new(21, "FecDown", "FEC delta downstream", "", StatsFieldType.Int),
        new(22, "HecDown", "HEC delta downstream", "", StatsFieldType.Int),
        new(23, "DslUptimeHours", "DSL uptime", "h", StatsFieldType.Double),
        new(24, "RxQueueB0Down", "RX queue bearer 0 downstream", "", StatsFieldType.Double),
        new(25, "RxQueueB0Up", "RX queue bearer 0 upstream", "", StatsFieldType.Double),
        new(26, "RsCorrDown", "RSCorr delta downstream", "", StatsFieldType.Int),
        new(27, "TxQueueB0Down", "TX queue bearer 0 downstream", "", StatsFieldType.Double),
        new(28, "TxQueueB0Up", "TX queue bearer 0 upstream", "", StatsFieldType.Double),
        new(29, "NotUsed1", "Reserved", "", StatsFieldType.Text),
        new(30, "FramingB0Down", "G.INP framing bearer 0 downstream", "", StatsFieldType.Double),
        new(31, "FramingB0Up", "G.INP framing bearer 0 upstream", "", StatsFieldType.Double),
        new(32, "OhErrDown", "OHFErr delta downstream", "", StatsFieldType.Int),
        new(33, "LookbackB0Down", "G.INP lookback bearer 0 downstream", "", StatsFieldType.Double),
        new(34, "LookbackB0Up", "G.INP lookback bearer 0 upstream", "", StatsFieldType.Double),
        new(35, "NotUsed2", "Reserved", "", StatsFieldType.Text),
        new(36, "RsUncorrDown", "RSUnCorr delta downstream", "", StatsFieldType.Int),
        new(37, "RsUncorrUp", "RSUnCorr delta upstream", "", StatsFieldType.Int),
        new(38, "NotUsed3", "Reserved", "", StatsFieldType.Text),
        new(39, "InterleaveDepthB0Down", "Interleave depth bearer 0 downstream", "", StatsFieldType.Double),
        new(40, "InterleaveDepthB0Up", "Interleave depth bearer 0 upstream", "", StatsFieldType.Double),
        new(41, "EsDown", "Errored seconds downstream", "", StatsFieldType.Int),
        new(42, "EsUp", "Errored seconds upstream", "", StatsFieldType.Int),
        new(43, "SesDown", "Severely errored seconds downstream", "", StatsFieldType.Int),
        new(44, "SesUp", "Severely errored seconds upstream", "", StatsFieldType.Int),
        new(45, "EsDeltaDown", "ES delta downstream", "", StatsFieldType.Int),
        new(46, "EsDeltaUp", "ES delta upstream", "", StatsFieldType.Int),
        new(47, "FecUp", "FEC delta upstream", "", StatsFieldType.Int),
        new(48, "SesDeltaDown", "SES delta downstream", "", StatsFieldType.Int),
        new(49, "SesDeltaUp", "SES delta upstream", "", StatsFieldType.Int),
        new(50, "NotUsed4", "Reserved", "", StatsFieldType.Text),
        new(51, "U0LineAttn", "Line attenuation band U0", "dB", StatsFieldType.Double),
        new(52, "U1LineAttn", "Line attenuation band U1", "dB", StatsFieldType.Double),
        new(53, "U2LineAttn", "Line attenuation band U2", "dB", StatsFieldType.Double),
        new(54, "U3LineAttn", "Line attenuation band U3", "dB", StatsFieldType.Double),
        new(55, "D1LineAttn", "Line attenuation band D1", "dB", StatsFieldType.Double),
        new(56, "D2LineAttn", "Line attenuation band D2", "dB", StatsFieldType.Double),
        new(57, "D3LineAttn", "Line attenuation band D3", "dB", StatsFieldType.Double),
        new(58, "U0SignalAttn", "Signal attenuation band U0", "dB", StatsFieldType.Double),
        new(59, "U1SignalAttn", "Signal attenuation band U1", "dB", StatsFieldType.Double),
        new(60, "U2SignalAttn", "Signal attenuation band U2", "dB", StatsFieldType.Double),
        new(61, "U3SignalAttn", "Signal attenuation band U3", "dB", StatsFieldType.Double),
        new(62, "D1SignalAttn", "Signal attenuation band D1", "dB", StatsFieldType.Double),
        new(63, "D2SignalAttn", "Signal attenuation band D2", "dB", StatsFieldType.Double),
        new(64, "D3SignalAttn", "Signal attenuation band D3", "dB", StatsFieldType.Double),
        new(65, "U0Snrm", "SNR margin band U0", "dB", StatsFieldType.Double),
        new(66, "U1Snrm", "SNR margin band U1", "dB", StatsFieldType.Double),
        new(67, "U2Snrm", "SNR margin band U2", "dB", StatsFieldType.Double),
        new(68, "U3Snrm", "SNR margin band U3", "dB", StatsFieldType.Double),
        new(69, "D1Snrm", "SNR margin band D1", "dB", StatsFieldType.Double),
        new(70, "D2Snrm", "SNR margin band D2", "dB", StatsFieldType.Double),
        new(71, "D3Snrm", "SNR margin band D3", "dB", StatsFieldType.Double),
        new(72, "U0TxPower", "Transmitted power band U0", "dBm", StatsFieldType.Double),
        new(73, "U1TxPower", "Transmitted power band U1", "dBm", StatsFieldType.Double),
        new(74, "U2TxPower", "Transmitted power band U2", "dBm", StatsFieldType.Double),
        new(75, "U3TxPower", "Transmitted power band U3", "dBm", StatsFieldType.Double),
        new(76, "D1TxPower", "Transmitted power band D1", "dBm", StatsFieldType.Double),
        new(77, "D2TxPower", "Transmitted power band D2", "dBm", StatsFieldType.Double),
        new(78, "D3TxPower", "Transmitted power band D3", "dBm", StatsFieldType.Double),
        new(79, "Status", "Showtime when the modem is in sync", "", StatsFieldType.Text),
        new(80, "RetrainReason", "Reason for the latest resync", "", StatsFieldType.Text),
        new(81, "Path", "Path/bearer/channel (always -1)", "", StatsFieldType.Text),
        new(82, "LinkPowerState", "Link power state", "", StatsFieldType.Text),
        new(83, "Profile", "VDSL2 profile (N/A for ADSL)", "", StatsFieldType.Text),
        new(84, "TrellisUp", "Trellis coding upstream", "", StatsFieldType.Text),
        new(85, "TrellisDown", "Trellis coding downstream", "", StatsFieldType.Text),
        new(86, "LineStatus", "Line status", "", StatsFieldType.Text),
        new(87, "TrainingStatus", "Training status (duplicate of status)", "", StatsFieldType.Text),
        new(88, "AttnDown", "Attenuation downstream", "dB", StatsFieldType.Double),
        new(89, "AttnUp", "Attenuation upstream", "dB", StatsFieldType.Double),
        new(90, "B_Down", "B value downstream", "", StatsFieldType.Double),
        new(91, "B_Up", "B value upstream", "", StatsFieldType.Double),
        new(92, "M_Down", "M value downstream", "", StatsFieldType.Double),
        new(93, "M_Up", "M value upstream", "", StatsFieldType.Double),
        new(94, "T_Down", "T value downstream", "", StatsFieldType.Double),
        new(95, "T_Up", "T value upstream", "", StatsFieldType.Double),
        new(96, "R_Down", "R value downstream", "", StatsFieldType.Double),
        new(97, "R_Up", "R value upstream", "", StatsFieldType.Double),
        new(98, "S_Down", "S value downstream", "", StatsFieldType.Double),
        new(99, "S_Up", "S value upstream", "", StatsFieldType.Double),
        new(100, "L_Down", "L value downstream", "", StatsFieldType.Double),
        new(101, "L_Up", "L value upstream", "", StatsFieldType.Double),
        new(102, "RtxTxDown", "rtx_tx delta downstream", "", StatsFieldType.Int),
        new(103, "RtxTxUp", "rtx_tx delta upstream", "", StatsFieldType.Int),
        new(104, "RtxCDown", "rtx_c delta downstream", "", StatsFieldType.Int),
        new(105, "RtxCUp", "rtx_c delta upstream", "", StatsFieldType.Int),
        new(106, "RtxUcDown", "rtx_uc delta downstream", "", StatsFieldType.Int),
        new(107, "RtxUcUp", "rtx_uc delta upstream", "", StatsFieldType.Int),
        new(108, "LeftrsDown", "LEFTRS delta downstream", "", StatsFieldType.Int),
        new(109, "LeftrsUp", "LEFTRS delta upstream", "", StatsFieldType.Int),
        new(110, "MinEftrDown", "minEFTR downstream", "", StatsFieldType.Double),
        new(111, "MinEftrUp", "minEFTR upstream", "", StatsFieldType.Double),
        new(112, "VectoringState", "Vectoring state", "", StatsFieldType.Text),
        new(113, "UasDown", "Unavailable seconds downstream", "", StatsFieldType.Int),
        new(114, "UasUp", "Unavailable seconds upstream", "", StatsFieldType.Int),
        new(115, "InpB0Down", "INP bearer 0 downstream", "", StatsFieldType.Double),
        new(116, "InpB0Up", "INP bearer 0 upstream", "", StatsFieldType.Double),
        new(117, "InpB1Down", "INP bearer 1 downstream", "", StatsFieldType.Double),
        new(118, "InpB1Up", "INP bearer 1 upstream", "", StatsFieldType.Double),
        new(119, "DelayB0Down", "Delay bearer 0 downstream", "ms", StatsFieldType.Double),
        new(120, "DelayB0Up", "Delay bearer 0 upstream", "ms", StatsFieldType.Double),
        new(121, "InterleaveDepthB1Down", "Interleave depth bearer 1 downstream", "", StatsFieldType.Double),
        new(122, "InterleaveDepthB1Up", "Interleave depth bearer 1 upstream", "", StatsFieldType.Double),
        new(123, "BitswapDown", "Bitswaps downstream", "", StatsFieldType.Int),
        new(124, "BitswapUp", "Bitswaps upstream", "", StatsFieldType.Int),
        new(125, "ConnectionMode", "Connection mode", "", StatsFieldType.Text),
        new(126, "BitswapDeltaDown", "Bitswaps delta downstream", "", StatsFieldType.Int),
        new(127, "BitswapDeltaUp", "Bitswaps delta upstream", "", StatsFieldType.Int),
        new(128, "OhErrUp", "OHFErr delta upstream", "", StatsFieldType.Int),
        new(129, "HecUp", "HEC delta upstream", "", StatsFieldType.Int),
        new(130, "AttnDown2", "Attenuation downstream (duplicate)", "dB", StatsFieldType.Double),
        new(131, "AttnUp2", "Attenuation upstream (duplicate)", "dB", StatsFieldType.Double),
        new(132, "SatnDown", "Signal attenuation downstream", "dB", StatsFieldType.Double),
        new(133, "SatnUp", "Signal attenuation upstream", "dB", StatsFieldType.Double),
        new(134, "MaxAttainDown2", "Max attainable downstream (duplicate)", "kbps", StatsFieldType.Int),
        new(135, "MaxAttainUp2", "Max attainable upstream (duplicate)", "kbps", StatsFieldType.Int),
        new(136, "LosDown", "LOS delta downstream", "", StatsFieldType.Int),
        new(137, "LosUp", "LOS delta upstream", "", StatsFieldType.Int),
        new(138, "LofDown", "LOF delta downstream", "", StatsFieldType.Int),
        new(139, "LofUp", "LOF delta upstream", "", StatsFieldType.Int),
        new(140, "LomDown", "LOM delta downstream", "", StatsFieldType.Int),
        new(141, "LomUp", "LOM delta upstream", "", StatsFieldType.Int)
    ];

    /// <summary>
    /// Static fields initialise in textual order, so this must stay below All; placed above it,
    /// ToDictionary would receive a null source. ToDictionary throws on a duplicate key, here
    /// meaning a name repeated in any casing. That failure surfaces as a
    /// TypeInitializationException on the first use of StatsFields, ByNumber included. The
    /// dictionary is built once and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, StatsField> ByNameLookup = All.ToDictionary(
        field => field.Name,
        StringComparer.OrdinalIgnoreCase);
}
