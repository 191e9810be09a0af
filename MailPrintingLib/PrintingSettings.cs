/*
 * Holds one task's print options (margins, copies, pages, printer, orientation, footer) and builds
 * them from the attributes of an XML element. The nested PagesCollection parses a page list such
 * as "1-3,5" into first/last pairs and writes it back in a normalised form; an empty list means
 * every page. FromXml starts from the constructor's defaults and overrides only the attributes
 * that are present. ToString spells out every value, so two settings give the same text only when
 * all their values match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace PelriRia.ExchangeUtils.MailPrintingLib
{
    /// <summary>
    /// Printing settings of a task.
    /// </summary>
    public class PrintingSettings
    {
        #region Nested types
        public enum PrintOrientation
        {
            Portrait,
            Landscape
        }

        /// <summary>
        /// Pages to print: ALL or ranges such as 1-3,5.
        /// </summary>
        public class PagesCollection
        {
            private const string AllPages = "ALL";
            // Each range is first and last page; no range means all pages.
            private readonly List<KeyValuePair<int, int>> m_ranges = new List<KeyValuePair<int, int>>();

            private PagesCollection()
            {
            }

            public bool IsAll
            {
                // An empty list is the only way ALL is represented, because Parse returns before
                // adding any pair for ALL.
                get { return m_ranges.Count == 0; }
            }

            /// <summary>
            /// Throws FormatException on anything but ALL or ascending ranges of pages from 1.
            /// </summary>
            public static PagesCollection Parse(string pages)
            {
                if (pages == null)
                    throw new FormatException("Pages are not set");

                var result = new PagesCollection();
                // The match ignores case and surrounding spaces, so " all " gives an empty
                // collection. An empty string is not ALL; it splits into one empty part, which
                // TryParsePage rejects.
                if (pages.Trim().Equals(AllPages, StringComparison.OrdinalIgnoreCase))
                    return result;

                // Each comma-separated part becomes one pair. An empty part, as in "1,,2", fails,
                // and the whole input is rejected.
                foreach (var part in pages.Split(','))
                {
                    var bounds = part.Split('-');
                    int first, last;
                    // A second dash fails. So does an empty first bound: "-2" splits into "" and
                    // "2", and "" does not parse.
                    if (bounds.Length > 2 || !TryParsePage(bounds[0], out first))
                        throw new FormatException(string.Format("Invalid page range: '{0}'", pages));
                    // A single page is stored as a range of itself, so "5" becomes 5-5.
                    last = first;
                    // A trailing dash ("1-") leaves an empty last bound and fails, and "3-1" fails
                    // on last < first. Only each range's own bounds are compared; the ranges
                    // themselves are kept in the order given.
                    if (bounds.Length == 2 && (!TryParsePage(bounds[1], out last) || last < first))
                        throw new FormatException(string.Format("Invalid page range: '{0}'", pages));
                    result.m_ranges.Add(new KeyValuePair<int, int>(first, last));
                }
                return result;
            }

            private static bool TryParsePage(string text, out int page)
            {
                // NumberStyles.None allows digits only: no sign, separators or inner spaces. Outer
                // spaces are trimmed first. Page 0 is refused, and a number beyond int range fails
                // to parse.
                return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out page) && page > 0;
            }

            public override string ToString()
            {
                if (IsAll)
                    return AllPages;
                // A range whose ends are equal prints as one page, so " 2 , 4-4 " reads back as
                // "2,4". Invariant culture keeps the digits plain.
                return string.Join(",", m_ranges.ConvertAll(r => r.Key == r.Value
                                                                     ? r.Key.ToString(CultureInfo.InvariantCulture)
                                                                     : string.Format(CultureInfo.InvariantCulture, "{0}-{1}", r.Key, r.Value)));
            }
        }
        #endregion Nested types

        #region Constructor
        public PrintingSettings()
        {
            // Defaults are one copy, all pages, an empty printer name and portrait. Margins stay 0
            // and DisableFooter stays false.
            Copies = 1;
            Pages = PagesCollection.Parse("ALL");
            PrinterName = "";
            Orientation = PrintOrientation.Portrait;
        }
        #endregion Constructor

        #region Properties
        public int TopMargin { get; set; }
        public int BottomMargin { get; set; }
        public int LeftMargin { get; set; }
        public int RightMargin { get; set; }
        public int Copies { get; set; }
        public PagesCollection Pages { get; set; }
        /// <summary>
        /// Empty means the container's current printer, else the default destination.
        /// </summary>
        public string PrinterName { get; set; }
        public PrintOrientation Orientation { get; set; }
        public bool DisableFooter { get; set; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Reads the attributes of the PrintingSettings element the reader stands on and leaves the
        /// reader there; an absent attribute keeps its default.
        /// </summary>
        public static PrintingSettings FromXml(XmlReader xr)
        {
            if (xr == null)
                throw new ArgumentNullException("xr");

            // Any bad attribute fails the whole read. A malformed number throws FormatException, a
            // too-large one OverflowException, and a bad pages value throws the FormatException of
            // PagesCollection.Parse.
            var settings = new PrintingSettings();
            string value;
            if ((value = xr.GetAttribute("topMargin")) != null)
                settings.TopMargin = int.Parse(value, CultureInfo.InvariantCulture);
            if ((value = xr.GetAttribute("bottomMargin")) != null)
                settings.BottomMargin = int.Parse(value, CultureInfo.InvariantCulture);
            if ((value = xr.GetAttribute("leftMargin")) != null)
                settings.LeftMargin = int.Parse(value, CultureInfo.InvariantCulture);
            if ((value = xr.GetAttribute("rightMargin")) != null)
                settings.RightMargin = int.Parse(value, CultureInfo.InvariantCulture);
            if ((value = xr.GetAttribute("copies")) != null)
                settings.Copies = int.Parse(value, CultureInfo.InvariantCulture);
            if ((value = xr.GetAttribute("pages")) != null)
                settings.Pages = PagesCollection.Parse(value);
            if ((value = xr.GetAttribute("printerName")) != null)
                settings.PrinterName = value;
            // Enum.Parse is case-sensitive here, so "landscape" throws ArgumentException. A
            // numeric string such as "1" gives Landscape.
            if ((value = xr.GetAttribute("orientation")) != null)
                settings.Orientation = (PrintOrientation)Enum.Parse(typeof(PrintOrientation), value);
            // XmlConvert accepts only true, false, 1 or 0, with surrounding whitespace; anything
            // else throws FormatException.
            if ((value = xr.GetAttribute("disableFooter")) != null)
                settings.DisableFooter = XmlConvert.ToBoolean(value);
            return settings;
        }

        /// <summary>
        /// Lists every value, so that different settings give different task Guids.
        /// </summary>
        public override string ToString()
        {
            // Pages is written through PagesCollection.ToString, so "4-4" and "4" give the same
            // text.
            return string.Format(CultureInfo.InvariantCulture,
                                 "Printer={0};Copies={1};Pages={2};Orientation={3};Margins={4},{5},{6},{7};DisableFooter={8}",
                                 PrinterName, Copies, Pages, Orientation,
                                 TopMargin, BottomMargin, LeftMargin, RightMargin, DisableFooter);
        }
        #endregion Methods
    }
}
