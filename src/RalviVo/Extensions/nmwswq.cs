        /*
         * Freezes another nmwsmn into a read-only copy: the constructor reads each source member
         * once, and later reads return those stored values. A source that computes wvfsbt on each
         * read, as nmwswr does with DateTime.UtcNow, therefore gives one fixed time here. Two
         * members don't map straight across: this copy's wvfsbu returns a fixed string from
         * nmwsyk.ttjrlk(7285), and the source's wvfsbu moves to mprnpg.
         */
        using System;
        using System.Reflection;
        using RalviVo.Extensions;


        namespace RalviVo.Extensions
        {
            internal class nmwswq : nmwsmn
            {
                public Assembly wvfsbs { get { return _loader; } }
                public DateTime wvfsbt { get { return _time; } }
                public string wvfsbu { get { return _issuer; } }
                public string wvfscd { get { return _key; } }
                /// <summary>
                /// Holds the source's wvfsbu, because this type's own wvfsbu is replaced by a fixed
                /// value in the constructor.
                /// </summary>
                public string mprnpg { get { return _name; } }
                public string wvfscc { get { return _auth; } }
                public string wvfsbv { get { return _handler; } }
                public string wvfsbw { get { return _method; } }
                public string wvfsbx { get { return _license; } }
                public string wvfsby { get { return _endpoint; } }
                public string wvfsbz { get { return _signature; } }
                public string wvfsca { get { return _checksum; } }
                public string wvfscb { get { return _rightval; } }

                private readonly Assembly _loader;
                private readonly DateTime _time;
                private readonly string _issuer;
                private readonly string _key;
                private readonly string _name;
                private readonly string _auth;
                private readonly string _handler;
                private readonly string _method;
                private readonly string _license;
                private readonly string _endpoint;
                private readonly string _signature;
                private readonly string _checksum;
                private readonly string _rightval;

                public nmwswq(nmwsmn source)
                {
                    _loader = source.wvfsbs;
                    _time = source.wvfsbt;
                    // Ignores source.wvfsbu, so any code reading wvfsbu from this copy gets this
                    // fixed string; the source value is kept in _name on the next line.
                    _issuer = nmwsyk.ttjrlk(7285);
                    _name = source.wvfsbu;
                    _handler = source.wvfsbv;
                    _method = source.wvfsbw;
                    _license = source.wvfsbx;
                    _endpoint = source.wvfsby;
                    _signature = source.wvfsbz;
                    _checksum = source.wvfsca;
                    _rightval = source.wvfscb;
                    _auth = source.wvfscc;
                    _key = source.wvfscd;
                }
            }
        }
