        /*
         * Parses a dash-separated key into named parts and answers questions about it. The
         * constructor normalises the key through mslwhu and checks its prefix and segment count in
         * mslwht. It then maps segments from the front and from the back, so a longer key only
         * widens the middle part; the last segment becomes the expiry through mslwhv and ToDate.
         * Instance flags compare the type and scope segments with fixed strings, and atvyrm
         * combines the parts with pref's time into a nmwsxm. The static atvyr* helpers repeat the
         * normalise-and-split on a raw key without the prefix check, returning false, 0 or null
         * for empty or short keys.
         */
        using System;
        using System.Linq;
        using System.Globalization;
        using System.Text.RegularExpressions;
        using IronSoftware.Exceptions;
        using RalviVo.Extensions;

        namespace RalviVo.Extensions
        {
            internal class nmwsws
            {
                public string twuqqn { get { return _key; } }
                public nmwsmn twuqqo { get { return _pref; } }
                public string twuqqp { get { return _signature; } }
                public string twuqqq { get { return _referer; } }
                public string twuqqr { get { return _checksum; } }
                public string twuqqs { get { return _license; } }
                public string twuqqt { get { return _content; } }
                public string twuqqu { get { return _number; } }
                public string twuqqv { get { return _issuer; } }
                public string twuqqw { get { return _edition; } }
                public DateTime twuqqx { get { return _expiry; } }
                /// <summary>
                /// True when the number segment, third from the end, starts with mjvfou ignoring
                /// case; twuqqz and twuqra test mjvfos and mjvfot the same way.
                /// </summary>
                public bool twuqqy { get => twuqqu.StartsWith(mjvfou, StringComparison.InvariantCultureIgnoreCase); }
                public bool twuqqz { get => twuqqu.StartsWith(mjvfos, StringComparison.InvariantCultureIgnoreCase); }
                public bool twuqra { get => twuqqu.StartsWith(mjvfot, StringComparison.InvariantCultureIgnoreCase); }
                /// <summary>
                /// Scope flags test the issuer segment, second from the end, through nmwswu.nnxvjm;
                /// twuqrc also accepts _string1, so a key matching twuqrb always matches twuqrc.
                /// </summary>
                public bool twuqrb { get => nmwswu.nnxvjm(twuqqv, _string2, StringComparison.InvariantCultureIgnoreCase); }
                public bool twuqrc { get => nmwswu.nnxvjm(twuqqv, _string2, StringComparison.InvariantCultureIgnoreCase) || nmwswu.nnxvjm(twuqqv, _string1, StringComparison.InvariantCultureIgnoreCase); }
                public bool twuqrd { get => nmwswu.nnxvjm(twuqqv, _string4, StringComparison.InvariantCultureIgnoreCase); }
                public bool twuqre { get => nmwswu.nnxvjm(twuqqv, _string3, StringComparison.InvariantCultureIgnoreCase); }
                /// <summary>
                /// Gives 0 when the number segment doesn't start with mjvfos, and -1 from GetSeats
                /// when it does but the issuer segment doesn't match the seat pattern.
                /// </summary>
                public int twuqrf { get { return twuqqz ? GetSeats(twuqqv) : 0; } }
                public bool twuqrg { get => !twuqrc && !twuqqy; }
                public bool twuqrh { get => !twuqrc && !twuqrd && !twuqqy; }
                /// <summary>
                /// True for a scope matching _string2 or _string1 whatever the type; otherwise true
                /// only when the type starts with neither mjvfou nor mjvfos.
                /// </summary>
                public bool twuqri { get => twuqrc || (!twuqqy && !twuqqz); }
                public bool twuqrj { get => !twuqqy && !twuqrb && !twuqrd; }

                private readonly string _key;
                private readonly nmwsmn _pref;
                private readonly string _signature;
                private readonly string _referer;
                private readonly string _checksum;
                private readonly string _license;
                private readonly string _content;
                private readonly string _number;
                private readonly string _issuer;
                private readonly string _edition;
                private readonly DateTime _expiry;

                private static readonly string _string2 = nmwsyk.ttjrlk(6837);
                private static readonly string _string1 = nmwsyk.ttjrlk(6795);
                private static readonly string _string4 = nmwsyk.ttjrlk(6778);
                private static readonly string _string3 = nmwsyk.ttjrlk(6747);
                public static readonly string mjvfos = nmwsyk.ttjrlk(6705);
                public static readonly string mjvfot = nmwsyk.ttjrlk(6685);
                public static readonly string mjvfou = nmwsyk.ttjrlk(6673);

                public nmwsws(string key, nmwsmn pref)
                {
                    // Logs the message before throwing LicensingException; atvyrd turns this into
                    // a null result.
                    if (key == null || key == "")
                    {
                        string message = nmwsyk.ttjrlk(8063);
                        IronSoftware.Logger.Log(message, ConsoleColor.DarkYellow);
                        throw new LicensingException(message);
                    }

                    // mslwht throws unless the normalised key passes the prefix check and has at
                    // least 9 segments, which keeps every index below in range.
                    var formatted = mslwht(key, pref);
                    var segments = formatted.Split('-');
                    _key = key;
                    _pref = pref;
                    _signature = segments[0];
                    _referer = segments[1];
                    _checksum = segments[2];
                    // Joins the middle segments, skipping the first three and the last four, then
                    // reverses the whole string character by character; with 9 segments this takes
                    // indexes 3 and 4, and with 10 it takes 3, 4 and 5.
                    _license = new string(string.Join(nmwsyk.ttjrlk(7992), segments.Skip(3).Take(segments.Length - 7)).Reverse().ToArray());
                    _content = segments[segments.Length - 4];
                    _number = segments[segments.Length - 3];
                    _issuer = segments[segments.Length - 2];
                    _edition = segments[segments.Length - 1];
                    // Must follow the _edition assignment because twuqqw reads it; a last segment
                    // that ToDate can't parse makes the constructor throw.
                    _expiry = ToDate(twuqqw);
                }

                /// <summary>
                /// Wraps the constructor for callers that want null instead of an exception: any
                /// failure, including LicensingException for bad keys, is logged with its message
                /// and returns null.
                /// </summary>
                public static nmwsws atvyrd(string key, nmwsmn pref)
                {
                    try
                    {
                        return new nmwsws(key, pref);
                    }
                    catch (Exception e)
                    {
                        IronSoftware.Logger.Log(nmwsyk.ttjrlk(7936) + e.Message + nmwsyk.ttjrlk(7837), ConsoleColor.DarkYellow);
                        return null;
                    }
                }

                /// <summary>
                /// Normalises and splits a raw key but skips the prefix check in mslwht, so a key
                /// the constructor would reject can still get an answer here.
                /// </summary>
                public static bool atvyre(string key)
                {
                    if (key == null || key == "")
                    {
                        return false;
                    }

                    key = mslwhu(key);
                    var segments = key.Split('-');
                    if (segments.Length < 9)
                    {
                        return false;
                    }

                    // Indexes from the end match the constructor: length-3 is the type that twuqqu
                    // reads, length-2 is the scope that twuqqv reads, and length-1 is the date.
                    var type = segments[segments.Length - 3];
                    return type.StartsWith(mjvfos, StringComparison.InvariantCultureIgnoreCase);
                }

                public static bool atvyrf(string key)
                {
                    if (key == null || key == "")
                    {
                        return false;
                    }

                    key = mslwhu(key);
                    var segments = key.Split('-');
                    if (segments.Length < 9)
                    {
                        return false;
                    }

                    var scope = segments[segments.Length - 2];
                    return nmwswu.nnxvjm(scope, _string2, StringComparison.InvariantCultureIgnoreCase) || nmwswu.nnxvjm(scope, _string1, StringComparison.InvariantCultureIgnoreCase);
                }

                /// <summary>
                /// Matches twuqrj except that it also returns false when the scope matches
                /// _string3.
                /// </summary>
                public static bool atvyrg(string key)
                {
                    if (key == null || key == "")
                    {
                        return false;
                    }

                    key = mslwhu(key);
                    var segments = key.Split('-');
                    if (segments.Length < 9)
                    {
                        return false;
                    }

                    var type = segments[segments.Length - 3];
                    var scope = segments[segments.Length - 2];
                    return !nmwswu.nnxvjm(scope, _string2, StringComparison.InvariantCultureIgnoreCase) &&
                           !nmwswu.nnxvjm(scope, _string4, StringComparison.InvariantCultureIgnoreCase) &&
                           !nmwswu.nnxvjm(scope, _string3, StringComparison.InvariantCultureIgnoreCase) &&
                           !type.StartsWith(mjvfou, StringComparison.InvariantCultureIgnoreCase);
                }

                public static bool atvyrh(string key)
                {
                    if (key == null || key == "")
                    {
                        return false;
                    }

                    key = mslwhu(key);
                    var segments = key.Split('-');
                    if (segments.Length < 9)
                    {
                        return false;
                    }

                    var type = segments[segments.Length - 3];
                    var scope = segments[segments.Length - 2];
                    return type.StartsWith(mjvfou, StringComparison.InvariantCultureIgnoreCase) && !nmwswu.nnxvjm(scope, _string3, StringComparison.InvariantCultureIgnoreCase);
                }

                /// <summary>
                /// Tries the prefixes in the order mjvfou, mjvfos, mjvfot, so the first match
                /// decides; a type matching none returns null, the same as an empty or short key.
                /// </summary>
                public static string atvyri(string key)
                {
                    if (key == null || key == "")
                    {
                        return null;
                    }

                    key = mslwhu(key);
                    var segments = key.Split('-');
                    if (segments.Length < 9)
                    {
                        return null;
                    }

                    var type = segments[segments.Length - 3];
                    var scope = segments[segments.Length - 2];
                    if (type.StartsWith(mjvfou, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return !nmwswu.nnxvjm(scope, _string3, StringComparison.InvariantCultureIgnoreCase) ? nmwsyk.ttjrlk(7790) : nmwsyk.ttjrlk(7780);
                    }
                    else if (type.StartsWith(mjvfos, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return nmwsyk.ttjrlk(7764);
                    }
                    else if (type.StartsWith(mjvfot, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Within mjvfot, a scope matching _string2 wins over _string4, and any
                        // other scope gets the last string.
                        return nmwswu.nnxvjm(scope, _string2, StringComparison.InvariantCultureIgnoreCase) ? nmwsyk.ttjrlk(7721) : (nmwswu.nnxvjm(scope, _string4, StringComparison.InvariantCultureIgnoreCase) ? nmwsyk.ttjrlk(7698) : nmwsyk.ttjrlk(7693));
                    }

                    return null;
                }

                public static bool atvyrj(string key)
                {
                    if (key == null || key == "")
                    {
                        return false;
                    }

                    key = mslwhu(key);
                    var segments = key.Split('-');
                    if (segments.Length < 9)
                    {
                        return false;
                    }

                    var scope = segments[segments.Length - 2];
                    return nmwswu.nnxvjm(scope, _string3, StringComparison.InvariantCultureIgnoreCase);
                }

                /// <summary>
                /// Unlike twuqrf, this doesn't require the type to start with mjvfos; it gives 0
                /// for empty or short keys and -1 when the scope doesn't match the seat pattern.
                /// </summary>
                public static int atvyrk(string key)
                {
                    if (key == null || key == "")
                    {
                        return 0;
                    }

                    key = mslwhu(key);
                    var segments = key.Split('-');
                    if (segments.Length < 9)
                    {
                        return 0;
                    }

                    var scope = segments[segments.Length - 2];
                    return GetSeats(scope);
                }

                /// <summary>
                /// Returns null for empty or short keys, but unlike the other static helpers it can
                /// still throw LicensingException when the last segment isn't a date that ToDate
                /// accepts.
                /// </summary>
                public static DateTime? atvyrl(string key)
                {
                    if (key == null || key == "")
                    {
                        return null;
                    }

                    key = mslwhu(key);
                    var segments = key.Split('-');
                    if (segments.Length < 9)
                    {
                        return null;
                    }

                    var value = segments[segments.Length - 1];
                    return ToDate(value);
                }

                /// <summary>
                /// kgcnah formats the expiry with one fixed pattern under the invariant culture.
                /// Because &amp;&amp; stops early, twuqqo.wvfsbt is read only when the type doesn't
                /// start with mjvfos, and pref must then be non-null. With nmwswr that time is the
                /// current UTC; with nmwswq it is the time fixed when the copy was made.
                /// </summary>
                public nmwsxm atvyrm()
                {
                    return new nmwsxm
                    {
                        kgcnae = twuqqp,
                        kgcnaf = twuqqq,
                        kgcnag = twuqqv,
                        kgcnah = twuqqx.ToString(nmwsyk.ttjrlk(6571), CultureInfo.InvariantCulture),
                        kgcnai = !twuqqz && twuqqx < twuqqo.wvfsbt,
                    };
                }

                /// <summary>
                /// No match gives -1; a first capture group that isn't a valid int makes int.Parse
                /// throw.
                /// </summary>
                private static int GetSeats(string scope)
                {
                    var pattern = nmwsyk.ttjrlk(6539);
                    var match = Regex.Match(scope, pattern, RegexOptions.CultureInvariant);
                    if (!match.Success)
                    {
                        return -1;
                    }

                    return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                }

                private string mslwht(string key, nmwsmn pref)
                {
                    var original = key;
                    key = mslwhu(key);
                    // With a null pref, the expected header is the key's own first segment,
                    // upper-cased and trimmed; otherwise it is pref.wvfsbu, upper-cased, trimmed
                    // and with one fixed substring replaced.
                    var header = pref == null ? key.Split('-').First().ToUpperInvariant().Trim() : pref.wvfsbu.ToUpperInvariant().Trim().Replace(nmwsyk.ttjrlk(6518), nmwsyk.ttjrlk(6486));
                    if (!key.StartsWith(header, StringComparison.InvariantCultureIgnoreCase) &&
                        !key.StartsWith(nmwsyk.ttjrlk(6451), StringComparison.InvariantCultureIgnoreCase))
                    {
                        string message = nmwsyk.ttjrlk(6447);
                        IronSoftware.Logger.Log(message, ConsoleColor.DarkYellow);
                        throw new LicensingException(message);
                    }

                    if (key.Split('-').Count() < 9)
                    {
                        IronSoftware.Logger.Log(nmwsyk.ttjrlk(6407), ConsoleColor.DarkYellow);
                        // Puts pref's wvfsbu in the message, which is empty when pref is null,
                        // together with the raw key as given rather than its normalised form.
                        throw new LicensingException(nmwsyk.ttjrlk(6337) + pref?.wvfsbu + nmwsyk.ttjrlk(6313) + original + nmwsyk.ttjrlk(6274));
                    }

                    return key;
                }

                /// <summary>
                /// Removes every match of one fixed pattern, then passes the result through
                /// nmwswu.nnxvjj; each parser here calls this before splitting on '-', so changing
                /// it changes how segments are counted everywhere.
                /// </summary>
                private static string mslwhu(string key)
                {
                    var result = Regex.Replace(key, nmwsyk.ttjrlk(7051), "");
                    result = nmwswu.nnxvjj(result, nmwsyk.ttjrlk(7055), nmwsyk.ttjrlk(7002));
                    return result;
                }

                /// <summary>
                /// Keeps the last three dot-separated pieces in their original order; for "a.b.c.d"
                /// it keeps b, c and d, and fewer than three pieces are all kept.
                /// </summary>
                private static string mslwhv(string date)
                {
                    var cuts = date.Split('.');
                    return string.Join(nmwsyk.ttjrlk(6996), cuts.Reverse().Take(3).Reverse().ToArray());
                }

                /// <summary>
                /// Any failure, from mslwhv or from ParseExact with its single exact format, is
                /// logged and rethrown as LicensingException carrying the original message and the
                /// raw date.
                /// </summary>
                private static DateTime ToDate(string date)
                {
                    try
                    {
                        var value = mslwhv(date);
                        var time = DateTime.ParseExact(value, nmwsyk.ttjrlk(6981), CultureInfo.InvariantCulture);
                        return time;
                    }
                    catch (Exception e)
                    {
                        var message = nmwsyk.ttjrlk(6944) + e.Message + nmwsyk.ttjrlk(6908) + date + nmwsyk.ttjrlk(6846);
                        IronSoftware.Logger.Log(message, ConsoleColor.DarkYellow);
                        throw new LicensingException(message);
                    }
                }
            }
        }
