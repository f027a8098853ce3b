using System;

namespace SyleMex_webservice.Execution
{
    /// <summary>
    /// Format and Args default to null, so callers may leave both out. Record equality compares
    /// Args by array reference, not by its contents.
    /// </summary>
    public record StepDiagnosticDto( // 処理順診断情報DTO
        int Index,  // 同一コードを持つ診断情報のインデックス ※0始まり
        string Severity, // 「診断」または「アラーム」
        string Category, // カテゴリ番号を表す文字列
        string Id, // コード番号を表す文字列
        string Notification, // 通知文 ※言語ごとに用意
        string Detail, // 詳細説明文 ※言語ごとに用意
        int StepIndex, // 処理ステップのインデックス
        int SentenceIndex, // 文番号
        int Count, // 同一コードを持つ診断情報の総数
        int LastStepIndex, // 最後に診断を発見した処理ステップのステップインデックス
        int LastSentenceIndex, // 最後に診断を発見した文の文番号 ※文順序付けの最後の文
        string? Format = null, // Using Format and Args, you can format the string with `string.Format(Format, Args)`.
        string[]? Args = null // about `Format` and `Args`, see `Format` property
        );
}
