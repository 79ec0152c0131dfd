        /*
         * Supplies a mutable nmwsmn whose wvfsbs and wvfsbt are computed on every read, from this
         * type's own assembly and the current UTC clock. The other members start from fixed
         * strings returned by nmwsyk.ttjrlk, and all but wvfsbz, wvfsca and wvfscb can be replaced
         * through setters. The constructor takes the issuer and sets the key. nmwswq can wrap an
         * instance to freeze these values. msfpcq is a separate lookup from int codes to int
         * results.
         */
        using System;
        using System.Reflection;
        using RalviVo.Extensions;

        namespace RalviVo.Extensions
        {
            internal class nmwswr : nmwsmn
            {
                public Assembly wvfsbs { get { return typeof(nmwswr).Assembly; } }
                /// <summary>
                /// Not stored, so two reads can give different times; this matters to any caller
                /// that compares an expiry against it more than once.
                /// </summary>
                public DateTime wvfsbt { get { return DateTime.UtcNow; } }
                public string wvfsbu { get { return _issuer; } set { _issuer = value; } }
                public string wvfscd { get { return _key; } set { _key = value; } }
                public string wvfsbv { get { return _handler; } set { _handler = value; } }
                public string wvfsbw { get { return _method; } set { _method = value; } }
                public string wvfsbx { get { return _license; } set { _license = value; } }
                public string wvfsby { get { return _endpoint; } set { _endpoint = value; } }
                public string wvfsbz { get { return _signature; } }
                public string wvfsca { get { return _checksum; } }
                public string wvfscb { get { return _rightval; } }
                public string wvfscc { get { return _auth; } set { _auth = value; } }

                private string _issuer;
                private string _key;
                private string _handler = nmwsyk.ttjrlk(7261);
                private string _method = nmwsyk.ttjrlk(7232);
                private string _license = nmwsyk.ttjrlk(7223);
                private string _endpoint = nmwsyk.ttjrlk(7191);
                private readonly string _signature = nmwsyk.ttjrlk(7168);
                private readonly string _checksum = nmwsyk.ttjrlk(8178);
                private readonly string _rightval = nmwsyk.ttjrlk(8144);
                private string _auth = nmwsyk.ttjrlk(8121);

                public nmwswr(string issuer)
                {
                    wvfsbu = issuer;
                    wvfscd = nmwsyk.ttjrlk(8082);
                }

                internal static int msfpcq(int value)
                {
                    // Returns the paired value for each listed code; for example, 28 gives -8 and
                    // 39 gives 96450. Any code not listed, such as 26 or 0, falls through to -1.
                    switch (value)
                    {
                        case 25: return -6;
                        case 28: return -8;
                        case 29: return -15;
                        case 30: return -5;
                        case 32: return -59;
                        case 33: return -61;
                        case 35: return -63;
                        case 36: return -11;
                        case 37: return -16;
                        case 39: return 96450;
                        case 40: return -14;
                        case 42: return -60;
                        case 52: return -13;
                    }

                    return -1;
                }
            }
        }
