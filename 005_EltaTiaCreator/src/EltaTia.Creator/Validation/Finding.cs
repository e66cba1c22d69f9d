using System;
using System.Collections.Generic;
using EltaTia.Creator.Documents;

namespace EltaTia.Creator.Validation
{
    /// <summary>
    /// One problem validation found: how bad it is, what it is, and where: the file, the path inside it, and
    /// the card or keyword definition that path lies in.
    /// </summary>
    public sealed class Finding
    {
        public Finding(FindingSeverity severity, string code, string message, FileRef file, string path,
            int cardIndex = -1, string cardId = null, string keywordName = null, string keywordPath = null,
            string messageKey = null, IReadOnlyList<object> messageArgs = null)
        {
            Severity = severity;
            Code = code;
            Message = message;
            File = file;
            Path = path ?? "";
            CardIndex = cardIndex;
            CardId = cardId;
            KeywordName = keywordName;
            KeywordPath = keywordPath;
            MessageKey = messageKey;
            MessageArgs = messageArgs ?? Array.Empty<object>();
        }

        public FindingSeverity Severity { get; }

        /// <summary>What kind of problem it is; findings of one code are grouped.</summary>
        public string Code { get; }

        /// <summary>The message as text, used when there is no <see cref="MessageKey"/>.</summary>
        public string Message { get; }

        /// <summary>The text-table key of the message, with <see cref="MessageArgs"/>; null when only <see cref="Message"/> says it.</summary>
        public string MessageKey { get; }
        public IReadOnlyList<object> MessageArgs { get; }

        public FileRef File { get; }

        /// <summary>The <see cref="JsonPath"/> inside <see cref="File"/>; empty for the whole file.</summary>
        public string Path { get; }

        /// <summary>The card's index in its set, or -1 when the finding is not about a card.</summary>
        public int CardIndex { get; }
        public string CardId { get; }

        /// <summary>The keyword definition the finding lies in, and the path inside the keyword library.</summary>
        public string KeywordName { get; }
        public string KeywordPath { get; }

        public override string ToString() => Severity + " " + File + " " + Path + ": " + Message;
    }

    /// <summary>The findings of one validation run.</summary>
    public sealed class ValidationResult
    {
        public ValidationResult(IReadOnlyList<Finding> findings)
        {
            Findings = findings ?? throw new ArgumentNullException(nameof(findings));
        }

        public IReadOnlyList<Finding> Findings { get; }
    }

    /// <summary>What a validation run checks beyond the fixed checks: its warning rules.</summary>
    public sealed class ValidationContext
    {
        public IList<IWarningRule> WarningRules { get; } = new List<IWarningRule> { new StaleTextRule() };
    }
}
