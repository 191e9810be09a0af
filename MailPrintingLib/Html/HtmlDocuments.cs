using System;
using System.IO;
using System.Text;
using MimeKit;

namespace PelriRia.ExchangeUtils.MailPrintingLib.Html
{
    /// <summary>
    /// Page layout of an HTML document.
    /// </summary>
    public enum PrintTemplateType
    {
        A4Portrait
    }

    /// <summary>
    /// HTML page, printed as it is.
    /// </summary>
    public class HtmlDocument : IDocument
    {
        /// <param name="html">the page</param>
        /// <param name="templateType">its layout; A4 portrait, the only one, is LibreOffice's default page here</param>
        public HtmlDocument(string html, PrintTemplateType templateType)
        {
            if (html == null)
                throw new ArgumentNullException("html");
            Html = html;
        }

        public string Html { get; private set; }

        public DocumentType DocumentType
        {
            get { return DocumentType.HTML; }
        }
    }

    /// <summary>
    /// Plain text, printed as preformatted text.
    /// </summary>
    public class SimpleTextDocument : IDocument
    {
        public SimpleTextDocument(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            Text = text;
        }

        public string Text { get; private set; }

        public DocumentType DocumentType
        {
            get { return DocumentType.PlainText; }
        }
    }

    /// <summary>
    /// Mail message in RFC 822 form, printed by its HTML body, else its text body.
    /// </summary>
    public class RFC822Document : IDocument
    {
        public RFC822Document(string message)
        {
            if (message == null)
                throw new ArgumentNullException("message");
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(message)))
                Message = MimeMessage.Load(stream);
        }

        public MimeMessage Message { get; private set; }

        public DocumentType DocumentType
        {
            get { return DocumentType.RFC822; }
        }
    }
}
