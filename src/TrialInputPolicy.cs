/*
 * Fixes the inclusive range of birth dates a trial user may read, 1 to 31 January 1990, and
 * derives everything else from those two bounds. DefaultDate falls midway through the range: the
 * day numbers differ by 30, integer halving gives 15, so the input opens at 16 January 1990. The
 * DateTime overload of IsAllowed drops the time and checks only the date. Both notices format the
 * same bounds, so changing WindowStart or WindowEnd updates every message.
 */
using System;

namespace FortuneKit.Licensing;

/// <summary>
/// 体験版で鑑定できる生年月日の範囲（閲覧専用版・見本用）。
/// </summary>
public static class TrialInputPolicy
{
    /// <summary>体験版の鑑定対象として許可する期間の開始日（この日を含む）。</summary>
    public static readonly DateOnly WindowStart = new(1990, 1, 1);

    /// <summary>体験版の鑑定対象として許可する期間の終了日（この日を含む）。</summary>
    public static readonly DateOnly WindowEnd = new(1990, 1, 31);

    /// <summary>入力欄を開いたときの生年月日の初期値に使う日付。</summary>
    public static DateOnly DefaultDate =>
        WindowStart.AddDays(
            WindowStart.DayNumber == WindowEnd.DayNumber
                ? 0
                : (WindowEnd.DayNumber - WindowStart.DayNumber) / 2);

    /// <summary>その生年月日が、体験版で鑑定できる範囲の内側かどうか。</summary>
    public static bool IsAllowed(DateOnly birthDate) =>
        birthDate >= WindowStart && birthDate <= WindowEnd;

    /// <summary>その生年月日（日時型の値でも可。時刻は参照しない）が、体験版で鑑定
    /// できる範囲の内側かどうか。</summary>
    public static bool IsAllowed(DateTime birthDate) =>
        IsAllowed(DateOnly.FromDateTime(birthDate));

    /// <summary>入力できる生年月日の範囲を伝える案内文章。</summary>
    public static string RangeNotice =>
        $"体験版では、生年月日は {Format(WindowStart)} 〜 {Format(WindowEnd)} の範囲のみ入力できます。";

    /// <summary>範囲外の生年月日で鑑定したときの案内文章。</summary>
    public static string OutOfRangeMessage =>
        $"体験版で鑑定できる生年月日は {Format(WindowStart)} 〜 {Format(WindowEnd)} です。" +
        "この範囲外の生年月日を鑑定するには、製品版のライセンスキーが必要です。";

    /// <summary>体験版であることを伝える案内文章。</summary>
    public const string EditionNotice =
        "体験版：命式と鑑定文の閲覧のみご利用いただけます。" +
        "PDF出力・相性鑑定・顧客管理・保存・AIアシスタントは製品版の機能です。";

    /// <summary>
    /// Builds the Japanese year-month-day form with no zero padding, for example 1990年1月1日.
    /// </summary>
    private static string Format(DateOnly d) => $"{d.Year}年{d.Month}月{d.Day}日";
}
