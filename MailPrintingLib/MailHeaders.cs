using System;
using System.Globalization;
using System.Xml;

namespace PelriRia.ExchangeUtils.MailPrintingLib
{
    /// <summary>
    /// Headers of a mail, printed above the document.
    /// </summary>
    public class MailHeaders
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// Reads the attributes from, to, subject and date of the element the reader stands on and
        /// leaves the reader there.
        /// </summary>
        public static MailHeaders FromXml(XmlReader xr)
        {
            if (xr == null)
                throw new ArgumentNullException("xr");

            var headers = new MailHeaders
                              {
                                  From = xr.GetAttribute("from"),
                                  To = xr.GetAttribute("to"),
                                  Subject = xr.GetAttribute("subject")
                              };
            var date = xr.GetAttribute("date");
            if (!string.IsNullOrEmpty(date))
                headers.Date = DateTime.Parse(date, CultureInfo.InvariantCulture);
            return headers;
        }
    }
}
