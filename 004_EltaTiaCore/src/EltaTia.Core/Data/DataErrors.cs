/*
 * Collects load problems in two parallel forms: a flat message string, and a DataError record with
 * the document kind, the document and card indices, the path and keyword details taken from a
 * DataContext.
 */
using System.Collections.Generic;

namespace EltaTia.Core.Data
{
    internal sealed class DataErrorSink
    {
        public List<string> Texts { get; } = new List<string>();
        public List<DataError> Details { get; } = new List<DataError>();
        /// <summary>
        /// Add always grows Texts and Details together, so their counts match and Count can read
        /// either list.
        /// </summary>
        public int Count { get { return Texts.Count; } }

        public void Add(DataContext ctx, string message, string subPath = null)
        {
            // The text joins the context text and the message with ": ", and subPath is passed to
            // both PathWith and KeywordPathWith.
            string text = ctx.Text + ": " + message;
            Texts.Add(text);
            Details.Add(new DataError(ctx.Kind, ctx.DocumentIndex, ctx.CardIndex,
                ctx.PathWith(subPath), message, text, ctx.KeywordName, ctx.KeywordPathWith(subPath)));
        }
    }

    public sealed class DataError
    {
        public DataDocumentKind Kind { get; }
        public int DocumentIndex { get; }
        public int CardIndex { get; }
        public string Path { get; }
        public string Message { get; }
        public string Text { get; }
        public string KeywordName { get; }
        public string KeywordPath { get; }

        public DataError(DataDocumentKind kind, int documentIndex, int cardIndex, string path, string message, string text,
                         string keywordName = null, string keywordPath = null)
        {
            Kind = kind;
            DocumentIndex = documentIndex;
            CardIndex = cardIndex;
            // A null path becomes empty, so Path is never null; the other strings stay as given.
            Path = path ?? "";
            Message = message;
            Text = text;
            KeywordName = keywordName;
            KeywordPath = keywordPath;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
