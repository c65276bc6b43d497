/*
 * Builds a fixed, process-wide lookup from integer time zone codes to TimeZoneInfoCacheItem
 * records and serves them by code. The first read of the static TimeZoneCodes property creates the
 * single instance under a lock. Its private constructor fills a static dictionary with 109
 * entries, whose text fields come from TimeZoneStrings.Get and whose definition ids are parsed
 * into Guid values. After that the dictionary is only read: the int indexer returns the stored
 * item for a known code and null for any other. Callers reach the data only through TimeZoneCodes,
 * because the constructor is private and the dictionary is private to this class.
 */
using ALVORIA.CrmDataProvider.MetaData;
using System;
using System.Collections.Generic;

namespace ALVORIA.CrmDataProvider.MetaData
{
    /// <summary>
    /// Holds one shared set of time zone records. The private constructor leaves TimeZoneCodes as
    /// the only way to get an instance, and the indexer reads the same static dictionary that the
    /// constructor fills.
    /// </summary>
    public class StaticTimeZoneCache
    {
        /// <summary>
        /// Stays null until the first TimeZoneCodes read has run the constructor to its end.
        /// Because the field is volatile, the unlocked read in the getter sees either null or a
        /// reference published after the constructor's writes. That includes every dictionary
        /// entry, so a caller that gets the reference also sees the full table.
        /// </summary>
        private static volatile StaticTimeZoneCache instance;
        /// <summary>
        /// Private lock object, used only by the TimeZoneCodes getter. No outside code can lock on
        /// it and hold up creation of the instance.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Returns the one shared instance and creates it on first use with double-checked locking.
        /// The first call pays for all 109 Add calls, 327 TimeZoneStrings.Get calls and 109 Guid
        /// parses. Later calls only read the volatile field and return it.
        /// </summary>
        public static StaticTimeZoneCache TimeZoneCodes
        {
            get
            {
                // Fast path: once instance is set, readers return without taking the lock at all.
                if (instance == null)
                {
                    // Serializes first creation, so only one thread at a time can reach the
                    // constructor call below.
                    lock (syncRoot)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one waited for the lock. Without this second
                        // check the constructor would run twice. Its second run would call Add
                        // with keys already in the static dictionary, and Add throws
                        // ArgumentException on such keys.
                        if (instance == null)
                            instance = new StaticTimeZoneCache();
                    }
                }

                // Reached only after a constructor call has completed on some thread. If the
                // constructor throws, the exception leaves this getter instead, and instance stays
                // null.
                return instance;
            }
        }

        /// <summary>
        /// Static, so it does not belong to any one instance. It is filled by the instance
        /// constructor, not by a static constructor, so it stays empty until TimeZoneCodes is first
        /// read. Keys are the integer codes, and each stored item repeats its own key in its
        /// timezonecode member.
        /// </summary>
        private static Dictionary<int, TimeZoneInfoCacheItem> _timeZoneCachedDefinitions =
            new Dictionary<int, TimeZoneInfoCacheItem>();

        /// <summary>
        /// Adds one entry per code with Dictionary.Add, which throws ArgumentException on a
        /// repeated key, so every key in this list has to be distinct. Each entry calls
        /// TimeZoneStrings.Get three times and passes one result to the Guid constructor, which
        /// throws FormatException on text it cannot parse. A throw partway through leaves the
        /// entries added so far in the static dictionary while instance stays null. A later
        /// TimeZoneCodes read then runs this constructor again from the first Add, whose key is
        /// already present, so that read throws ArgumentException.
        /// </summary>
        private StaticTimeZoneCache()
        {
            // Key 256 is one of five entries with retiredorder 1; the others are 30, 13, 251 and
            // 266, and every other entry uses 0. The key passed to Add and the timezonecode in the
            // initializer are the same number. The indexer looks up by key alone, so changing one
            // without the other makes this[code] return an item whose timezonecode differs from
            // the code asked for.
            _timeZoneCachedDefinitions.Add(256, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226599551),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226599607)),
                timezonecode = 256,
                standardname = TimeZoneStrings.Get(1226599660),
                retiredorder = 1,
                daylightname = string.Empty,
            }
            );

            // Like every entry, the item for key 55 sets daylightname to string.Empty. Apart from
            // the code and retiredorder, items differ only in the two Get strings and the parsed
            // Guid.
            _timeZoneCachedDefinitions.Add(55, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226600208),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226600281)),
                timezonecode = 55,
                standardname = TimeZoneStrings.Get(1226600334),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // The object initializer runs after TimeZoneInfoCacheItem's parameterless constructor,
            // and its assignments are evaluated in written order. For key 85, userinterfacename is
            // fetched first, then the Guid text is fetched and parsed, then standardname is
            // fetched.
            _timeZoneCachedDefinitions.Add(85, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226600367),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226600427)),
                timezonecode = 85,
                standardname = TimeZoneStrings.Get(1226599936),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Insertion order has no effect on lookups: key 180 is added fourth, but this[180]
            // finds it by hash like any other key. The list is not sorted, and its keys run from 0
            // up to 300.
            _timeZoneCachedDefinitions.Add(180, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226599976),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226600001)),
                timezonecode = 180,
                standardname = TimeZoneStrings.Get(1226600054),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // this[158] returns this item. The nearby codes 157 and 161 are never added, so the
            // indexer returns null for them, while 159 and 160 are found.
            _timeZoneCachedDefinitions.Add(158, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226600085),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226600123)),
                timezonecode = 158,
                standardname = TimeZoneStrings.Get(1226600144),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 196; 197 is not added, so this[197] returns null rather than throwing, because
            // the indexer checks ContainsKey before reading.
            _timeZoneCachedDefinitions.Add(196, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226600181),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598685)),
                timezonecode = 196,
                standardname = TimeZoneStrings.Get(1226598706),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 29 sits next to key 30, which is added further down with retiredorder 1 while
            // this one has 0. They are separate items with their own Guid and strings.
            _timeZoneCachedDefinitions.Add(29, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598739),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598813)),
                timezonecode = 29,
                standardname = TimeZoneStrings.Get(1226598834),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // For key 165, if the Get result is not GUID text, new Guid throws FormatException
            // here, and the seven entries added before this one stay in the dictionary.
            _timeZoneCachedDefinitions.Add(165, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598893),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598409)),
                timezonecode = 165,
                standardname = TimeZoneStrings.Get(1226598462),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 131. Codes 129, 130, 133, 134 and 135 are also added, so in the run 129 to 135
            // only 132 is absent, and this[132] returns null.
            _timeZoneCachedDefinitions.Add(131, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598466),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598505)),
                timezonecode = 131,
                standardname = TimeZoneStrings.Get(1226598558),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // The standardname for key 92 comes from a different Get argument than its
            // userinterfacename. The two members can therefore hold different text, and nothing
            // here compares them.
            _timeZoneCachedDefinitions.Add(92, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598590),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598615)),
                timezonecode = 92,
                standardname = TimeZoneStrings.Get(1226599180),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Keys 255 and 256 are both present; 255 carries retiredorder 0 and 256, added first,
            // carries 1.
            _timeZoneCachedDefinitions.Add(255, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226599170),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226599220)),
                timezonecode = 255,
                standardname = TimeZoneStrings.Get(1226599273),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // The indexer returns the stored reference itself, so every caller asking for 260 gets
            // the same TimeZoneInfoCacheItem object. Any change made to its members through one
            // caller is seen by all later ones for the life of the process.
            _timeZoneCachedDefinitions.Add(260, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226599305),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226599342)),
                timezonecode = 260,
                standardname = TimeZoneStrings.Get(1226599363),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 83; 84 and 85 are also added while 82 is not, so this[82] returns null and
            // this[83] to this[85] each return an item.
            _timeZoneCachedDefinitions.Add(83, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226599394),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598913)),
                timezonecode = 83,
                standardname = TimeZoneStrings.Get(1226598966),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 279; 280, 281, 284 and 285 follow elsewhere in the list, while 278, 282 and 283
            // are not added.
            _timeZoneCachedDefinitions.Add(279, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598999),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226599025)),
                timezonecode = 279,
                standardname = TimeZoneStrings.Get(1226599078),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 105. Each Guid is parsed once, while the instance is built, and lookups
            // afterwards return the stored value without parsing the text again.
            _timeZoneCachedDefinitions.Add(105, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226599116),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226599158)),
                timezonecode = 105,
                standardname = TimeZoneStrings.Get(1226597675),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 290; 285, 290, 295 and 300 are all added, each with retiredorder 0.
            _timeZoneCachedDefinitions.Add(290, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597711),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597736)),
                timezonecode = 290,
                standardname = TimeZoneStrings.Get(1226597789),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 115; 113 and 120 are added elsewhere, and 114 and 116 are not, so those two
            // codes miss in the indexer.
            _timeZoneCachedDefinitions.Add(115, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597821),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597825)),
                timezonecode = 115,
                standardname = TimeZoneStrings.Get(1226597878),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 130 gets its own three Get arguments, distinct from those of its neighbours 129
            // and 131, so each code's strings and Guid are looked up separately.
            _timeZoneCachedDefinitions.Add(130, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597400),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597428)),
                timezonecode = 130,
                standardname = TimeZoneStrings.Get(1226597481),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 300 is the largest code added, so any larger int, and any code between 301 and
            // int.MaxValue, reaches the null branch of the indexer.
            _timeZoneCachedDefinitions.Add(300, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597489),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597524)),
                timezonecode = 300,
                standardname = TimeZoneStrings.Get(1226597577),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 265 has retiredorder 0, while 266, added much further down, has 1.
            _timeZoneCachedDefinitions.Add(265, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597615),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597622)),
                timezonecode = 265,
                standardname = TimeZoneStrings.Get(1226598187),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 172. In the run 169 to 175 every code is added except 171, so this[171] returns
            // null while its neighbours return items.
            _timeZoneCachedDefinitions.Add(172, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598222),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598225)),
                timezonecode = 172,
                standardname = TimeZoneStrings.Get(1226598278),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 201; 200 and 203 are also added and 202 is not.
            _timeZoneCachedDefinitions.Add(201, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598312),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598338)),
                timezonecode = 201,
                standardname = TimeZoneStrings.Get(1226598391),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 60; 55, 56, 58, 59 and 60 are present and 57 is absent, so this[57] returns
            // null.
            _timeZoneCachedDefinitions.Add(60, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597907),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597940)),
                timezonecode = 60,
                standardname = TimeZoneStrings.Get(1226597993),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 160 closes the run 158, 159, 160; the next code up, 161, is not added.
            _timeZoneCachedDefinitions.Add(160, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598024),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226598063)),
                timezonecode = 160,
                standardname = TimeZoneStrings.Get(1226598084),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 210; 205, 207 and 210 are added, while 206, 208 and 209 are not.
            _timeZoneCachedDefinitions.Add(210, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226598123),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596627)),
                timezonecode = 210,
                standardname = TimeZoneStrings.Get(1226596680),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(129, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226596718),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596726)),
                timezonecode = 129,
                standardname = TimeZoneStrings.Get(1226596779),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 174 takes its standardname from a Get argument outside the sequence used for its
            // other two strings; the call is made with that argument exactly as written.
            _timeZoneCachedDefinitions.Add(174, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226596784),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596838)),
                timezonecode = 174,
                standardname = TimeZoneStrings.Get(1226596379),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 33; 35 is added later in the list, but 34 is not.
            _timeZoneCachedDefinitions.Add(33, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226596386),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596416)),
                timezonecode = 33,
                standardname = TimeZoneStrings.Get(1226596469),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(207, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226596497),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596555)),
                timezonecode = 207,
                standardname = TimeZoneStrings.Get(1226596576),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 6 joins 0 through 5, which are added further down, so codes 0 to 6 all resolve.
            // 7 is the smallest non-negative code that misses, and every negative code misses too.
            _timeZoneCachedDefinitions.Add(6, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597121),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597169)),
                timezonecode = 6,
                standardname = TimeZoneStrings.Get(1226597222),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 100; 95 and 105 are added, and 101 is not.
            _timeZoneCachedDefinitions.Add(100, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597241),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597286)),
                timezonecode = 100,
                standardname = TimeZoneStrings.Get(1226597339),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 45; 47 appears later in the list, 46 does not.
            _timeZoneCachedDefinitions.Add(45, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597366),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596900)),
                timezonecode = 45,
                standardname = TimeZoneStrings.Get(1226596953),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(240, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226596986),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597016)),
                timezonecode = 240,
                standardname = TimeZoneStrings.Get(1226597069),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(170, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226597073),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226597111)),
                timezonecode = 170,
                standardname = TimeZoneStrings.Get(1226595628),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 235; 230 and 240 are also added, and 236 is not.
            _timeZoneCachedDefinitions.Add(235, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595663),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226595687)),
                timezonecode = 235,
                standardname = TimeZoneStrings.Get(1226595740),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(275, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595746),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226595805)),
                timezonecode = 275,
                standardname = TimeZoneStrings.Get(1226595826),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 285. A failure in any of its three Get calls or its Guid parse stops the
            // constructor before its Add runs, so this key is only added once all four steps have
            // succeeded.
            _timeZoneCachedDefinitions.Add(285, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595345),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226595386)),
                timezonecode = 285,
                standardname = TimeZoneStrings.Get(1226595439),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(175, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595446),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226595486)),
                timezonecode = 175,
                standardname = TimeZoneStrings.Get(1226595507),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 35; with 33 and 40 also present, codes 34 and 36 to 39 miss in the indexer.
            _timeZoneCachedDefinitions.Add(35, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595539),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596102)),
                timezonecode = 35,
                standardname = TimeZoneStrings.Get(1226596155),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(270, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226596191),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596208)),
                timezonecode = 270,
                standardname = TimeZoneStrings.Get(1226596261),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 80; 81 and 82 are not added, while 83, 84 and 85 are.
            _timeZoneCachedDefinitions.Add(80, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226596293),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596332)),
                timezonecode = 80,
                standardname = TimeZoneStrings.Get(1226595841),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(135, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595878),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226595914)),
                timezonecode = 135,
                standardname = TimeZoneStrings.Get(1226595967),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(95, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595972),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226596032)),
                timezonecode = 95,
                standardname = TimeZoneStrings.Get(1226596085),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(205, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594578),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594632)),
                timezonecode = 205,
                standardname = TimeZoneStrings.Get(1226594685),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 69 starts a run of 69, 70, 71, 73, 74, 75 and 76; 72 is the one code in that
            // span that is not added.
            _timeZoneCachedDefinitions.Add(69, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594689),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594722)),
                timezonecode = 69,
                standardname = TimeZoneStrings.Get(1226594775),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(227, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594809),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594327)),
                timezonecode = 227,
                standardname = TimeZoneStrings.Get(1226594380),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(281, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594408),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594446)),
                timezonecode = 281,
                standardname = TimeZoneStrings.Get(1226594467),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(70, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594503),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594530)),
                timezonecode = 70,
                standardname = TimeZoneStrings.Get(1226595095),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 12 sits between 10 and 13, which are both added; 11 and 14 are not.
            _timeZoneCachedDefinitions.Add(12, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595128),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226595178)),
                timezonecode = 12,
                standardname = TimeZoneStrings.Get(1226595231),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(120, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226595257),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226595265)),
                timezonecode = 120,
                standardname = TimeZoneStrings.Get(1226595318),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 5, one of the contiguous codes 0 to 6.
            _timeZoneCachedDefinitions.Add(5, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594844),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594874)),
                timezonecode = 5,
                standardname = TimeZoneStrings.Get(1226594927),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(295, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594954),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226595022)),
                timezonecode = 295,
                standardname = TimeZoneStrings.Get(1226595043),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(185, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593545),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593572)),
                timezonecode = 185,
                standardname = TimeZoneStrings.Get(1226593625),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(155, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593659),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593665)),
                timezonecode = 155,
                standardname = TimeZoneStrings.Get(1226593718),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(50, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593752),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593295)),
                timezonecode = 50,
                standardname = TimeZoneStrings.Get(1226593316),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 0 is a real entry, so this[0] returns this item rather than null. Zero, which is
            // also int's default value, is therefore a found code and not a miss.
            _timeZoneCachedDefinitions.Add(0, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593351),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593400)),
                timezonecode = 0,
                standardname = TimeZoneStrings.Get(1226593453),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(159, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593456),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593514)),
                timezonecode = 159,
                standardname = TimeZoneStrings.Get(1226594079),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(76, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594111),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594159)),
                timezonecode = 76,
                standardname = TimeZoneStrings.Get(1226594180),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(134, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594199),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594236)),
                timezonecode = 134,
                standardname = TimeZoneStrings.Get(1226594257),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(225, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226594294),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593822)),
                timezonecode = 225,
                standardname = TimeZoneStrings.Get(1226593843),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 1; like 0 and 2, it returns an item from the indexer.
            _timeZoneCachedDefinitions.Add(1, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593874),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593914)),
                timezonecode = 1,
                standardname = TimeZoneStrings.Get(1226593967),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(84, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593973),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226594014)),
                timezonecode = 84,
                standardname = TimeZoneStrings.Get(1226594035),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(195, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226592535),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592574)),
                timezonecode = 195,
                standardname = TimeZoneStrings.Get(1226592595),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(245, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226592626),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592665)),
                timezonecode = 245,
                standardname = TimeZoneStrings.Get(1226592718),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(47, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226592750),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592756)),
                timezonecode = 47,
                standardname = TimeZoneStrings.Get(1226592297),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 2, added with retiredorder 0 like every code from 0 to 6.
            _timeZoneCachedDefinitions.Add(2, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226592331),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592338)),
                timezonecode = 2,
                standardname = TimeZoneStrings.Get(1226592391),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(230, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226592426),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592434)),
                timezonecode = 230,
                standardname = TimeZoneStrings.Get(1226592487),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(215, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593037),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593059)),
                timezonecode = 215,
                standardname = TimeZoneStrings.Get(1226593112),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 30 has retiredorder 1, like 256, 13, 251 and 266; its neighbours 29 and 25 carry
            // 0.
            _timeZoneCachedDefinitions.Add(30, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593146),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593214)),
                timezonecode = 30,
                standardname = TimeZoneStrings.Get(1226593235),
                retiredorder = 1,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(203, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593272),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592789)),
                timezonecode = 203,
                standardname = TimeZoneStrings.Get(1226592842),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(145, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226592878),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592914)),
                timezonecode = 145,
                standardname = TimeZoneStrings.Get(1226592967),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(133, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226593003),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226593008)),
                timezonecode = 133,
                standardname = TimeZoneStrings.Get(1226591525),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(15, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591563),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226591569)),
                timezonecode = 15,
                standardname = TimeZoneStrings.Get(1226591622),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(173, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591654),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226591692)),
                timezonecode = 173,
                standardname = TimeZoneStrings.Get(1226591713),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 3; codes 0 to 6 are spread across the list in no numeric order, which does not
            // matter for hashed lookup.
            _timeZoneCachedDefinitions.Add(3, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591236),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226591275)),
                timezonecode = 3,
                standardname = TimeZoneStrings.Get(1226591296),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(65, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591332),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226591369)),
                timezonecode = 65,
                standardname = TimeZoneStrings.Get(1226591422),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(110, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591449),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592022)),
                timezonecode = 110,
                standardname = TimeZoneStrings.Get(1226592075),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 13 has retiredorder 1, while its neighbours 12 and 15 both carry 0.
            _timeZoneCachedDefinitions.Add(13, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226592109),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592153)),
                timezonecode = 13,
                standardname = TimeZoneStrings.Get(1226592206),
                retiredorder = 1,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(228, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226592209),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226592243)),
                timezonecode = 228,
                standardname = TimeZoneStrings.Get(1226591784),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(73, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591816),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226591852)),
                timezonecode = 73,
                standardname = TimeZoneStrings.Get(1226591873),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(250, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591907),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226591944)),
                timezonecode = 250,
                standardname = TimeZoneStrings.Get(1226591997),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(75, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590490),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590523)),
                timezonecode = 75,
                standardname = TimeZoneStrings.Get(1226590544),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            _timeZoneCachedDefinitions.Add(284, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590607),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590655)),
                timezonecode = 284,
                standardname = TimeZoneStrings.Get(1226590676),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(125, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590695),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590247)),
                timezonecode = 125,
                standardname = TimeZoneStrings.Get(1226590300),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            _timeZoneCachedDefinitions.Add(140, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590308),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590337)),
                timezonecode = 140,
                standardname = TimeZoneStrings.Get(1226590390),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            _timeZoneCachedDefinitions.Add(40, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590421),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590452)),
                timezonecode = 40,
                standardname = TimeZoneStrings.Get(1226591017),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(113, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591050),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226591076)),
                timezonecode = 113,
                standardname = TimeZoneStrings.Get(1226591129),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            // Key 4, the last of the codes 0 to 6 to be added.
            _timeZoneCachedDefinitions.Add(4, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226591155),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226591206)),
                timezonecode = 4,
                standardname = TimeZoneStrings.Get(1226590747),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            // Key 184 with 185 next to it; 186 is not added.
            _timeZoneCachedDefinitions.Add(184, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590783),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590810)),
                timezonecode = 184,
                standardname = TimeZoneStrings.Get(1226590863),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            _timeZoneCachedDefinitions.Add(151, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590866),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590906)),
                timezonecode = 151,
                standardname = TimeZoneStrings.Get(1226590959),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            _timeZoneCachedDefinitions.Add(280, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590963),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226589478)),
                timezonecode = 280,
                standardname = TimeZoneStrings.Get(1226589531),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 150; 151 is added as well, and 152 is not.
            _timeZoneCachedDefinitions.Add(150, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589559),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226589590)),
                timezonecode = 150,
                standardname = TimeZoneStrings.Get(1226589643),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            _timeZoneCachedDefinitions.Add(220, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589650),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226589689)),
                timezonecode = 220,
                standardname = TimeZoneStrings.Get(1226589230),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            _timeZoneCachedDefinitions.Add(74, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589235),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226589270)),
                timezonecode = 74,
                standardname = TimeZoneStrings.Get(1226589323),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            // Key 251 has retiredorder 1, while 250, added earlier, has 0.
            _timeZoneCachedDefinitions.Add(251, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589356),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226589399)),
                timezonecode = 251,
                standardname = TimeZoneStrings.Get(1226589964),
                retiredorder = 1,
                daylightname = string.Empty,
            }
             );

            // Key 266 has retiredorder 1, while the adjacent 265 has 0; this is the last of the
            // five entries with retiredorder 1.
            _timeZoneCachedDefinitions.Add(266, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589987),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590032)),
                timezonecode = 266,
                standardname = TimeZoneStrings.Get(1226590085),
                retiredorder = 1,
                daylightname = string.Empty,
            }
             );

            _timeZoneCachedDefinitions.Add(200, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226590142),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226590168)),
                timezonecode = 200,
                standardname = TimeZoneStrings.Get(1226589709),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(169, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589743),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226589752)),
                timezonecode = 169,
                standardname = TimeZoneStrings.Get(1226589805),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(190, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589838),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226589880)),
                timezonecode = 190,
                standardname = TimeZoneStrings.Get(1226589933),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 20; 15 and 25 are added, but 16 to 19 are not.
            _timeZoneCachedDefinitions.Add(20, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589939),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588454)),
                timezonecode = 20,
                standardname = TimeZoneStrings.Get(1226588507),
                retiredorder = 0,
                daylightname = string.Empty,
            }
             );

            // Key 10; 10, 12 and 13 are present and 11 is absent.
            _timeZoneCachedDefinitions.Add(10, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226588543),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588561)),
                timezonecode = 10,
                standardname = TimeZoneStrings.Get(1226588614),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 25; 26 to 28 are not added, and 29 and 30 follow.
            _timeZoneCachedDefinitions.Add(25, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226588649),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588170)),
                timezonecode = 25,
                standardname = TimeZoneStrings.Get(1226588223),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 58 is paired with 59 just below; both are separate entries with their own Guid.
            _timeZoneCachedDefinitions.Add(58, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226588252),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588259)),
                timezonecode = 58,
                standardname = TimeZoneStrings.Get(1226588312),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 59; together with 55, 56, 58 and 60 it leaves 57 as the only absent code from 55
            // to 60.
            _timeZoneCachedDefinitions.Add(59, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226588338),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588375)),
                timezonecode = 59,
                standardname = TimeZoneStrings.Get(1226588940),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(141, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226588975),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588980)),
                timezonecode = 141,
                standardname = TimeZoneStrings.Get(1226589033),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(56, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589069),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226589074)),
                timezonecode = 56,
                standardname = TimeZoneStrings.Get(1226589127),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(193, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226589160),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588684)),
                timezonecode = 193,
                standardname = TimeZoneStrings.Get(1226588705),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            _timeZoneCachedDefinitions.Add(71, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226588743),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588781)),
                timezonecode = 71,
                standardname = TimeZoneStrings.Get(1226588802),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );

            // Key 90, the final Add. After it the constructor returns, the getter assigns
            // instance, and the dictionary is not written again.
            _timeZoneCachedDefinitions.Add(90, new TimeZoneInfoCacheItem
            {
                userinterfacename = TimeZoneStrings.Get(1226588839),
                timezonedefinitionid = new Guid(TimeZoneStrings.Get(1226588871)),
                timezonecode = 90,
                standardname = TimeZoneStrings.Get(1226588924),
                retiredorder = 0,
                daylightname = string.Empty,
            }
            );
        }
        /// <summary>
        /// Read-only lookup by code. A hit costs two hash lookups, ContainsKey and then the
        /// dictionary indexer; a miss costs one and returns null instead of throwing
        /// KeyNotFoundException. Example: this[83] returns the item added for 83, and this[82]
        /// returns null. Callers need to test the result for null before using it.
        /// </summary>
        public TimeZoneInfoCacheItem this[int inIndex]
        {
            get
            {
                // Guards the direct dictionary read below, which would throw KeyNotFoundException
                // for a key that was never added.
                if (_timeZoneCachedDefinitions.ContainsKey(inIndex))
                {
                    // Returns the stored reference. The dictionary is not written after the
                    // constructor, so the entry that ContainsKey just found is still there.
                    return _timeZoneCachedDefinitions[inIndex];
                }
                else
                {
                    // Every stored value is a non-null item built in the constructor, so null here
                    // only ever means that the code was not added.
                    return null;
                }
            }
        }
    }
}
