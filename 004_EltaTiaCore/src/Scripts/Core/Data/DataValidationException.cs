/*
 * Exception thrown when data loading fails. It holds every violation both as plain message lines
 * and as structured DataError records. Each public constructor builds the missing form from the
 * one it is given, and both pass into one private constructor that composes the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// Data（カード/パック/デッキ/ルール等）の読み込みが必須不足・型不一致で失敗したとき。
    /// 例外方針（共通契約 §14.2）：Data 解析・未知値は起動時例外、実行時は Engine へ例外を投げない。
    /// 「不正」は例外、「合法だが推奨/必須を満たせない」はエラー付き成功（Validate）。
    /// 呼出し側がフィールド単位に捉えられるよう、構造化された <see cref="DataError"/> を併せ持つ。
    /// </summary>
    public sealed class DataValidationException : Exception
    {
        public IReadOnlyList<string> Errors { get; }    // 従来互換のメッセージ行
        public IReadOnlyList<DataError> Details { get; } // 構造化済みの全違反

        /// <summary>
        /// Each message is wrapped as a DataError of kind Cards, so Errors and Details have equal
        /// length.
        /// </summary>
        public DataValidationException(IReadOnlyList<string> errors)
            : this(errors, errors.Select(e => new DataError(
                DataDocumentKind.Cards, 0, -1, "", e, e)).ToList())
        {
        }

        public DataValidationException(IReadOnlyList<DataError> details)
            : this(details.Select(d => d.Text).ToList(), details)
        {
        }

        /// <summary>
        /// The message puts each error on its own line after "- ", e.g. "Data validation failed
        /// with 2 error(s):\n- a\n- b".
        /// </summary>
        private DataValidationException(IReadOnlyList<string> errors,
                                        IReadOnlyList<DataError> details)
            : base($"Data validation failed with {errors.Count} error(s):\n- " + string.Join("\n- ", errors))
        {
            Errors = errors;
            Details = details;
        }
    }
}
